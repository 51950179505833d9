using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using NorbeTo.UserControls.Painter.Adjustments;
namespace NorbeTo.UserControls.Painter;

/// <summary>
/// Base class for adjustment windows. Holds the edited
/// <see cref="PainterAdjustmentLayer"/> and surfaces slider interaction
/// as start/complete events.
/// </summary>
public abstract class PainterAdjustmentWindowBase : Window
{
    private bool _isInteractiveEditActive;

    /// <summary>
    /// The adjustment layer being edited.
    /// </summary>
    internal PainterAdjustmentLayer Adjustment { get; private set; } = null!;

    /// <summary>
    /// Raised when an interactive edit begins and no edit is active yet.
    /// </summary>
    internal event EventHandler? InteractiveEditStarted;

    /// <summary>
    /// Raised when the current interactive edit ends, mirroring
    /// <see cref="InteractiveEditStarted"/>.
    /// </summary>
    internal event EventHandler? InteractiveEditCompleted;

    /// <summary>
    /// Binds the window's data context to the supplied adjustment and
    /// completes any active edit when the window closes.
    /// </summary>
    private protected void InitializeAdjustment(PainterAdjustmentLayer adjustment)
    {
        Adjustment = adjustment;
        DataContext = adjustment;
        // Closing mid-drag still raises InteractiveEditCompleted, so listeners never stay in an
        // open edit.
        Closed += (_, _) => CompleteInteractiveEdit();
    }

    /// <summary>
    /// Hooks the slider's drag/mouse/keyboard events to a single pair of
    /// interactive-edit boundaries.
    /// </summary>
    protected void AttachSliderInteraction(RangeBase slider)
    {
        // Thumb drags and plain mouse presses both start an edit; the active flag collapses
        // overlapping starts into one event pair.
        slider.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler((_, _) => StartInteractiveEdit()));
        slider.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((_, _) => CompleteInteractiveEdit()));
        slider.PreviewMouseLeftButtonDown += (_, _) => StartInteractiveEdit();
        slider.PreviewMouseLeftButtonUp += (_, _) => CompleteInteractiveEdit();
        slider.PreviewKeyDown += (_, e) =>
        {
            // Covers PageUp, PageDown, End, Home and the four arrow keys, which are contiguous in
            // the Key enum.
            if (e.Key is >= Key.PageUp and <= Key.Down)
            {
                StartInteractiveEdit();
            }
        };
        // Any key release ends the edit; with no edit active this does nothing.
        slider.PreviewKeyUp += (_, _) => CompleteInteractiveEdit();
    }

    /// <summary>
    /// Starts a window move operation while the left button is pressed.
    /// </summary>
    protected void DragWindow(MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    /// <summary>
    /// Starts a new interactive-edit cycle, firing
    /// <see cref="InteractiveEditStarted"/> when this is the first start
    /// since the last completion.
    /// </summary>
    protected void StartInteractiveEdit()
    {
        if (_isInteractiveEditActive)
        {
            return;
        }

        _isInteractiveEditActive = true;
        InteractiveEditStarted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Ends the current interactive-edit cycle, firing
    /// <see cref="InteractiveEditCompleted"/> when one was active.
    /// </summary>
    protected void CompleteInteractiveEdit()
    {
        if (!_isInteractiveEditActive)
        {
            return;
        }

        _isInteractiveEditActive = false;
        InteractiveEditCompleted?.Invoke(this, EventArgs.Empty);
    }
}
