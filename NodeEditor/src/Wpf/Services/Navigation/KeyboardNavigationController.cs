/*
 * Turns held arrow and plus/minus keys into accelerating pan and zoom of a viewport. Key events on
 * the input element only record which keys are down, and the first press gives a starting speed. A
 * CompositionTarget.Rendering handler runs each frame while the element is loaded. It moves the
 * pan and zoom velocities toward their targets and hands each frame's displacement to the supplied
 * callbacks. All key state and velocity is cleared when focus leaves the element or when it
 * unloads. Pan state is also cleared whenever canPan returns false, and zoom state whenever
 * canZoom does.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace NodeEditor.Wpf.Services.Navigation;

internal sealed class KeyboardNavigationController
{
    /// <summary>
    /// Pan values are per second, in the units moveViewport receives. Accelerating at 1600, a press
    /// ramps from 120 to the 800 cap in about 0.43 s. Decelerating at 2200, speed drops from 800 to
    /// zero in about 0.36 s.
    /// </summary>
    private const double PanStartSpeed = 120.0;
    private const double PanMaxSpeed = 800.0;
    private const double PanAcceleration = 1600.0;
    private const double PanDeceleration = 2200.0;

    /// <summary>
    /// Zoom values are per second, in the amounts passed to zoomViewport. Speed ramps from 0.35 to
    /// the 1.5 cap in about 0.38 s and stops from 1.5 in about 0.38 s.
    /// </summary>
    private const double ZoomStartSpeed = 0.35;
    private const double ZoomMaxSpeed = 1.5;
    private const double ZoomAcceleration = 3.0;
    private const double ZoomDeceleration = 4.0;

    private readonly FrameworkElement _inputElement;
    private readonly Func<bool> _canPan;
    private readonly Func<bool> _canZoom;
    private readonly Action<double, double> _moveViewport;
    private readonly Action<double> _zoomViewport;

    private bool _isLeftPressed;
    private bool _isRightPressed;
    private bool _isUpPressed;
    private bool _isDownPressed;
    private bool _isZoomInPressed;
    private bool _isZoomOutPressed;
    /// <summary>
    /// This prevents attaching the static Rendering handler twice, since both the constructor and
    /// Loaded subscribe.
    /// </summary>
    private bool _isRenderingSubscribed;
    private Vector _panVelocity;
    private double _zoomVelocity;
    /// <summary>
    /// Holds the Stopwatch tick of the previous frame, used to measure frame time.
    /// </summary>
    private long _lastTimestamp;

    public KeyboardNavigationController(
        FrameworkElement inputElement,
        Func<bool> canPan,
        Func<bool> canZoom,
        Action<double, double> moveViewport,
        Action<double> zoomViewport)
    {
        _inputElement = inputElement;
        _canPan = canPan;
        _canZoom = canZoom;
        _moveViewport = moveViewport;
        _zoomViewport = zoomViewport;

        _inputElement.PreviewKeyDown += InputElement_PreviewKeyDown;
        _inputElement.PreviewKeyUp += InputElement_PreviewKeyUp;
        _inputElement.LostKeyboardFocus += InputElement_LostKeyboardFocus;
        _inputElement.Loaded += InputElement_Loaded;
        _inputElement.Unloaded += InputElement_Unloaded;

        // An element that is already loaded does not raise Loaded again for this new subscription,
        // so the frame loop starts here.
        if (_inputElement.IsLoaded)
        {
            SubscribeToRendering();
        }
    }

    private bool IsPanRequested => _isLeftPressed || _isRightPressed || _isUpPressed || _isDownPressed;

    private bool IsZoomRequested => _isZoomInPressed || _isZoomOutPressed;

    private void InputElement_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Short-circuiting means arrow keys are claimed only while panning is allowed, and zoom
        // keys only while zooming is allowed. Auto-repeated key-downs just set the same flag
        // again.
        var handled =
            (_canPan() && TrySetArrowState(e.Key, true)) ||
            (_canZoom() && TrySetZoomState(e.Key, true));

        if (handled)
        {
            e.Handled = true;
        }
    }

    private void InputElement_PreviewKeyUp(object sender, KeyEventArgs e)
    {
        // Releases are recorded regardless of canPan/canZoom, so a flag never stays set. Tracking
        // is read before the flags clear, so only releases of tracked keys are marked handled.
        var wasTracking = IsArrowPressed(e.Key) || IsZoomKeyPressed(e.Key);
        var handled = TrySetArrowState(e.Key, false) || TrySetZoomState(e.Key, false);
        if (handled)
        {
            e.Handled = wasTracking;
        }
    }

    private void InputElement_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // LostKeyboardFocus also bubbles when focus moves between children. State is kept unless
        // focus has left the element entirely.
        if (!_inputElement.IsKeyboardFocusWithin)
        {
            Reset();
        }
    }

    private void InputElement_Loaded(object sender, RoutedEventArgs e)
    {
        SubscribeToRendering();
    }

    private void InputElement_Unloaded(object sender, RoutedEventArgs e)
    {
        // Rendering is a static event, so leaving it attached would keep this controller alive and
        // ticking after unload.
        UnsubscribeFromRendering();
        Reset();
    }

    private void SubscribeToRendering()
    {
        if (_isRenderingSubscribed)
        {
            return;
        }

        // Restarting the clock stops the first frame from counting the time spent unsubscribed.
        _lastTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
        CompositionTarget.Rendering += CompositionTarget_Rendering;
        _isRenderingSubscribed = true;
    }

    private void UnsubscribeFromRendering()
    {
        if (!_isRenderingSubscribed)
        {
            return;
        }

        CompositionTarget.Rendering -= CompositionTarget_Rendering;
        _isRenderingSubscribed = false;
    }

    private void CompositionTarget_Rendering(object? sender, EventArgs e)
    {
        var now = System.Diagnostics.Stopwatch.GetTimestamp();
        // Frame time is capped at 0.05 s. A 0.5 s stall at 800 per second then moves 40 units
        // instead of 400.
        var elapsedSeconds = Math.Min(
            (now - _lastTimestamp) / (double)System.Diagnostics.Stopwatch.Frequency,
            0.05);
        _lastTimestamp = now;

        // After ResetPan clears the velocity, UpdatePan sees no direction and no velocity, so it
        // returns without moving. Zoom works the same way below.
        if (!_canPan())
        {
            ResetPan();
        }

        UpdatePan(elapsedSeconds);

        if (!_canZoom())
        {
            ResetZoom();
        }

        UpdateZoom(elapsedSeconds);
    }

    private void UpdatePan(double elapsedSeconds)
    {
        var direction = GetPanDirection();
        var targetVelocity = direction * PanMaxSpeed;
        // Acceleration applies while any arrow is held, including when changing direction. The
        // faster deceleration applies only once every arrow is released.
        var velocitySmoothing = direction.LengthSquared > 0
            ? PanAcceleration
            : PanDeceleration;
        // At 60 frames per second (about 0.0167 s), accelerating allows a change of about 26.7 per
        // frame.
        var maxVelocityChange = velocitySmoothing * elapsedSeconds;

        _panVelocity = MoveTowards(_panVelocity, targetVelocity, maxVelocityChange);

        // LengthSquared below 0.01 means a speed below 0.1. Snapping that to zero ends tiny
        // residual drift.
        if (_panVelocity.LengthSquared < 0.01)
        {
            _panVelocity = new Vector();
            return;
        }

        // The displacement for this frame is velocity times elapsed time; Right and Down are
        // positive.
        _moveViewport(_panVelocity.X * elapsedSeconds, _panVelocity.Y * elapsedSeconds);
    }

    private void UpdateZoom(double elapsedSeconds)
    {
        // Holding both zoom keys gives 0, so zoom decelerates.
        var direction = (_isZoomInPressed ? 1 : 0) - (_isZoomOutPressed ? 1 : 0);
        var targetZoomVelocity = direction * ZoomMaxSpeed;
        var zoomSmoothing = direction != 0 ? ZoomAcceleration : ZoomDeceleration;
        var maxZoomVelocityChange = zoomSmoothing * elapsedSeconds;

        _zoomVelocity = MoveTowards(_zoomVelocity, targetZoomVelocity, maxZoomVelocityChange);

        // Residual zoom speed below 0.001 is snapped to zero so zoomViewport stops being called.
        if (Math.Abs(_zoomVelocity) < 0.001)
        {
            _zoomVelocity = 0;
            return;
        }

        _zoomViewport(_zoomVelocity * elapsedSeconds);
    }

    private bool TrySetArrowState(Key key, bool isPressed)
    {
        var wasPanning = IsPanRequested;
        switch (key)
        {
            case Key.Left:
                _isLeftPressed = isPressed;
                break;
            case Key.Right:
                _isRightPressed = isPressed;
                break;
            case Key.Up:
                _isUpPressed = isPressed;
                break;
            case Key.Down:
                _isDownPressed = isPressed;
                break;
            default:
                return false;
        }

        // Only the first arrow press jumps velocity to 120 in the new direction, replacing any
        // momentum still decaying. Later presses and auto-repeats leave velocity to the ramp.
        if (isPressed && !wasPanning)
        {
            _panVelocity = GetPanDirection() * PanStartSpeed;
        }

        return true;
    }

    private bool TrySetZoomState(Key key, bool isPressed)
    {
        var wasZooming = IsZoomRequested;
        switch (key)
        {
            case Key.OemPlus:
            case Key.Add:
                _isZoomInPressed = isPressed;
                break;
            case Key.OemMinus:
            case Key.Subtract:
                _isZoomOutPressed = isPressed;
                break;
            default:
                return false;
        }

        if (isPressed && !wasZooming)
        {
            // The direction is read after the flag update, so it matches the key just pressed.
            var direction = (_isZoomInPressed ? 1 : 0) - (_isZoomOutPressed ? 1 : 0);
            _zoomVelocity = direction * ZoomStartSpeed;
        }

        return true;
    }

    private bool IsArrowPressed(Key key) =>
        key switch
        {
            Key.Left => _isLeftPressed,
            Key.Right => _isRightPressed,
            Key.Up => _isUpPressed,
            Key.Down => _isDownPressed,
            _ => false,
        };

    private bool IsZoomKeyPressed(Key key) =>
        key switch
        {
            Key.OemPlus or Key.Add => _isZoomInPressed,
            Key.OemMinus or Key.Subtract => _isZoomOutPressed,
            _ => false,
        };

    private Vector GetPanDirection()
    {
        // Opposite keys cancel to zero, and Down is positive Y.
        var direction = new Vector(
            (_isRightPressed ? 1 : 0) - (_isLeftPressed ? 1 : 0),
            (_isDownPressed ? 1 : 0) - (_isUpPressed ? 1 : 0));

        // Normalizing keeps diagonal speed equal to straight speed: Right+Down gives about (0.707,
        // 0.707).
        if (direction.LengthSquared > 0)
        {
            direction.Normalize();
        }

        return direction;
    }

    /// <summary>
    /// This steps by at most maxDistance and lands exactly on target when within reach, so it never
    /// overshoots. For example, 0.35 toward 1.5 with step 0.05 gives 0.40.
    /// </summary>
    private static double MoveTowards(double current, double target, double maxDistance)
    {
        if (Math.Abs(target - current) <= maxDistance)
        {
            return target;
        }

        return current + Math.Sign(target - current) * maxDistance;
    }

    /// <summary>
    /// The vector version moves along the straight line to the target, capping the step length
    /// rather than each axis.
    /// </summary>
    private static Vector MoveTowards(Vector current, Vector target, double maxDistance)
    {
        var delta = target - current;
        if (delta.Length <= maxDistance)
        {
            return target;
        }

        delta.Normalize();
        return current + delta * maxDistance;
    }

    private void Reset()
    {
        ResetPan();
        ResetZoom();
    }

    /// <summary>
    /// Clearing the flags as well as velocity means panning resumes only after a fresh key press.
    /// </summary>
    private void ResetPan()
    {
        _isLeftPressed = false;
        _isRightPressed = false;
        _isUpPressed = false;
        _isDownPressed = false;
        _panVelocity = new Vector();
    }

    private void ResetZoom()
    {
        _isZoomInPressed = false;
        _isZoomOutPressed = false;
        _zoomVelocity = 0;
    }
}
