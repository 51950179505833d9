/*
 * Shows the screen recorder's on-screen feedback. This includes a region preview frame, a border
 * that follows a chosen window, a static recording border, and a three-second countdown overlay.
 * Every mode starts by calling HideRecordingBorder, which clears the previous mode's state, so
 * only one of them is active at a time. While a window border is shown, a DispatcherTimer polls
 * that window's client bounds every 150 ms and moves the overlay to match. While suspended,
 * nothing is drawn: the preview region, tracked window or overlay description is kept and rebuilt
 * on resume. Bounds are treated as device pixels and divided by the overlay's DPI scale to get
 * view-model units.
 */
using NorbeTo.Core.Models.ScreenRecorder;
using NorbeTo.Core.Services.Abstractions.ScreenRecorder;
using NorbeTo.Infrastructure.Windows.Interop;
using NorbeTo.ViewModels.ScreenRecorder;
using NorbeTo.Views.Windows.ScreenRecorder;
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Size = System.Windows.Size;

namespace NorbeTo.Services.ScreenRecorder;

/// <summary>
/// Owns the WPF overlays that show the capture selection frame, the recording
/// border, and the countdown before recording starts.
/// </summary>
public sealed class ScreenRecordingFeedbackService : IScreenRecordingFeedbackService, IDisposable
{
    /// <summary>
    /// Outline width and gap in device pixels; in Optimized mode OverlayBounds grows the frame by
    /// gap plus border, 3 pixels per side, so the outline is drawn outside the captured area.
    /// </summary>
    private const int BorderThicknessPixels = 2;
    private const int CaptureGapPixels = 1;
    /// <summary>
    /// Glow size in device-independent units, rounded up per axis to whole device pixels in
    /// PositionOverlay.
    /// </summary>
    private const double GlowThickness = 16;
    private readonly int _minimumDimension;
    private readonly ICaptureDisplayProvider _displays;
    /// <summary>
    /// Runs only while a window border is shown; HideRecordingBorder and suspension stop it.
    /// </summary>
    private readonly DispatcherTimer _trackingTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(150)
    };
    private ScreenRecordingOverlayWindow? _overlay;
    private CaptureRegionFrame? _previewFrame;
    private CaptureWindow? _trackedWindow;
    /// <summary>
    /// Last known preview region; it survives suspension so SetSuspended(false) can rebuild the
    /// frame from it.
    /// </summary>
    private ScreenCaptureRegion? _previewRegion;
    private ScreenCaptureAspectRatio _previewAspectRatio = ScreenCaptureAspectRatio.Custom;
    /// <summary>
    /// Chooses Optimized or Full frame mode when the timer creates a window overlay, and lets
    /// ShowPreview(window) rebuild the border for a window that is already being tracked.
    /// </summary>
    private bool _isRecording;
    private bool _isSuspended;
    /// <summary>
    /// Describes an overlay closed by suspension or requested during it, so resume can reopen it.
    /// </summary>
    private SuspendedOverlay? _suspendedOverlay;
    /// <summary>
    /// Bounds last applied to the overlay; Rect.Empty when there is none. UpdateWindowBorder
    /// compares against it to skip repositioning.
    /// </summary>
    private Rect _bounds = Rect.Empty;
    /// <summary>
    /// Countdown frame rectangle, kept so suspension can recreate the same overlay.
    /// </summary>
    private Rect? _overlayFrameBounds;

    public event EventHandler<ScreenCaptureRegion>? RegionChanged;

    public ScreenRecordingFeedbackService(
        ScreenRecorderOptions options,
        ICaptureDisplayProvider displays)
    {
        _minimumDimension = options.MinimumDimension;
        _displays = displays;
        // Subscribed once here; Dispose removes the handler.
        _trackingTimer.Tick += TrackWindow;
    }

    public void ShowPreview(ScreenCaptureRegion region, ScreenCaptureAspectRatio aspectRatio)
    {
        // Skips closing and recreating a frame that already shows the same region and aspect
        // ratio.
        if (_previewRegion == region && _previewAspectRatio == aspectRatio && _previewFrame?.Visible == true)
        {
            return;
        }

        // HideRecordingBorder clears _previewRegion, so the new values are stored only after it.
        // If Validate throws, the old feedback is already gone and nothing new is stored.
        HideRecordingBorder();
        region.Validate(_minimumDimension);
        _previewRegion = region;
        _previewAspectRatio = aspectRatio;
        // While suspended, only the region is remembered and SetSuspended(false) creates the
        // frame.
        if (!_isSuspended)
        {
            CreatePreviewFrame(region);
        }
    }

    public void ShowPreview(CaptureWindow window)
    {
        // An unchanged window in preview mode is already tracked; once recording, the same call
        // switches it back to a Full preview border.
        if (_trackedWindow == window && !_isRecording)
        {
            return;
        }

        ShowWindowBorder(window, isRecording: false);
    }

    public ScreenCaptureRegion? GetPreviewRegion()
    {
        // Reads the region from the open frame instead of the cached copy; with no frame it
        // returns the stored region, which is null after HideRecordingBorder.
        if (_previewFrame != null)
        {
            _previewRegion = _previewFrame.GetCaptureRegion();
        }
        return _previewRegion;
    }

    private void CreatePreviewFrame(ScreenCaptureRegion region)
    {
        // The physical-coordinate scope is disposed at the end of the method, so it covers both
        // building and showing the frame.
        using var overlayInterop = CaptureWindowInterop.UsePhysicalCoordinates();

        var previewFrame = new CaptureRegionFrame(
            region,
            _minimumDimension,
            _displays.GetDisplays(),
            _previewAspectRatio);
        // Stored and subscribed before ShowFrame so the catch can unsubscribe and dispose the
        // frame through ClosePreviewFrame.
        _previewFrame = previewFrame;
        previewFrame.CaptureRegionChanged += OnPreviewRegionChanged;

        try
        {
            previewFrame.ShowFrame();
        }
        catch
        {
            ClosePreviewFrame();
            throw;
        }
    }

    private void OnPreviewRegionChanged(object? sender, ScreenCaptureRegion region)
    {
        // Keeps the cache in step with the frame before forwarding the change to outside
        // subscribers.
        _previewRegion = region;
        RegionChanged?.Invoke(this, region);
    }

    private void ClosePreviewFrame()
    {
        if (_previewFrame == null)
        {
            return;
        }

        _previewFrame.CaptureRegionChanged -= OnPreviewRegionChanged;
        _previewFrame.Dispose();
        _previewFrame = null;
    }

    public Task ShowCountdownAsync(
        ScreenCaptureRegion region,
        CancellationToken cancellationToken)
    {
        var display = region.Display;
        // The countdown covers the whole display that holds the region, while the frame is drawn
        // around the region itself.
        var bounds = new Rect(display.Left, display.Top, display.Width, display.Height);
        return ShowCountdownCoreAsync(bounds, RegionBounds(region), cancellationToken);
    }

    public Task ShowCountdownAsync(CaptureWindow window, CancellationToken cancellationToken)
    {
        // Display bounds come from the window handle; if client bounds can no longer be read, the
        // countdown is not shown at all.
        var bounds = CaptureWindowInterop.GetDisplayBounds(window.Handle);
        if (!CaptureWindowInterop.TryGetClientBounds(window, out var frameBounds))
        {
            throw new InvalidOperationException("The selected window is no longer available for recording.");
        }

        return ShowCountdownCoreAsync(bounds, frameBounds, cancellationToken);
    }

    private async Task ShowCountdownCoreAsync(
        Rect bounds,
        Rect frameBounds,
        CancellationToken cancellationToken)
    {
        // Checked before anything is hidden, so a token that is already cancelled leaves the
        // current feedback alone.
        cancellationToken.ThrowIfCancellationRequested();
        HideRecordingBorder();
        try
        {
            var viewModel = new ScreenRecordingOverlayViewModel
            {
                CountdownText = "3",
                IsCountingDown = true,
                FrameMode = ScreenRecordingFrameMode.Optimized
            };
            // Passing frameBounds makes PositionOverlay size the window to cover both the display
            // and the frame.
            CreateOverlay(bounds, viewModel, frameBounds);

            // Shows 3, 2, 1 for one second each. Cancellation makes Delay throw, and the finally
            // still closes the overlay.
            for (var count = 3; count > 0; count--)
            {
                viewModel.CountdownText = count.ToString();
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
            }
        }
        finally
        {
            CloseOverlay();
        }

        // Gives the dispatcher a render pass after the overlay closes, then checks again for a
        // cancellation that arrived during that wait.
        await Dispatcher.Yield(DispatcherPriority.Render);
        cancellationToken.ThrowIfCancellationRequested();
    }

    public void ShowRecordingBorder(ScreenCaptureRegion region)
    {
        HideRecordingBorder();
        // Set after HideRecordingBorder because that call resets the flag.
        _isRecording = true;
        CreateOverlay(RegionBounds(region), new ScreenRecordingOverlayViewModel
        {
            FrameMode = ScreenRecordingFrameMode.Optimized
        });
    }

    public void ShowRecordingBorder(CaptureWindow window)
    {
        ShowWindowBorder(window, isRecording: true);
    }

    private void ShowWindowBorder(CaptureWindow window, bool isRecording)
    {
        HideRecordingBorder();
        // Stored after HideRecordingBorder has cleared the old state, even when suspended, so
        // resume can rebuild the border.
        _trackedWindow = window;
        _isRecording = isRecording;
        if (_isSuspended)
        {
            return;
        }

        UpdateWindowBorder(window);
        _trackingTimer.Start();
    }

    private void TrackWindow(object? sender, EventArgs e)
    {
        // Guards ticks that arrive with no window to follow or while suspended.
        if (_isSuspended || _trackedWindow == null)
        {
            return;
        }

        try
        {
            UpdateWindowBorder(_trackedWindow);
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            // Only the overlay is closed; _trackedWindow and the timer remain, so a later tick
            // recreates it once bounds can be read.
            CloseOverlay();
        }
    }

    private void UpdateWindowBorder(CaptureWindow window)
    {
        // Hides the overlay but keeps it, so it can be shown again when bounds return.
        if (!CaptureWindowInterop.TryGetClientBounds(window, out var bounds))
        {
            _overlay?.Hide();
            return;
        }

        if (_overlay == null)
        {
            // CreateOverlay records _bounds itself, so no repositioning is needed here.
            CreateOverlay(bounds, new ScreenRecordingOverlayViewModel
            {
                FrameMode = _isRecording
                    ? ScreenRecordingFrameMode.Optimized
                    : ScreenRecordingFrameMode.Full
            });
            return;
        }

        if (!_overlay.IsVisible)
        {
            _overlay.Show();
        }

        if (_bounds == bounds)
        {
            return;
        }

        PositionOverlay(_overlay, bounds);
        _bounds = bounds;
    }

    private void CreateOverlay(
        Rect bounds,
        ScreenRecordingOverlayViewModel viewModel,
        Rect? frameBounds = null)
    {
        // While suspended, only a description is stored and _overlay is left as it is.
        if (_isSuspended)
        {
            _suspendedOverlay = new SuspendedOverlay(bounds, viewModel, frameBounds);
            return;
        }

        var overlay = new ScreenRecordingOverlayWindow { DataContext = viewModel };
        // Fields are set before anything that can throw, so CloseOverlay in the catch can clean
        // up.
        _overlay = overlay;
        _bounds = bounds;
        _overlayFrameBounds = frameBounds;
        try
        {
            using var overlayInterop = CaptureWindowInterop.UsePhysicalCoordinates();
            // Creates the native handle before the first Show so input settings and positioning
            // apply to the window before it appears.
            _ = new WindowInteropHelper(overlay).EnsureHandle();
            CaptureWindowInterop.ConfigureOverlayInput(overlay, enableInput: false);
            PositionOverlay(overlay, bounds, frameBounds);
            overlay.Show();
            // Positioned again after Show so the DPI read by VisualTreeHelper.GetDpi is taken once
            // the window is placed.
            PositionOverlay(overlay, bounds, frameBounds);
        }
        catch
        {
            CloseOverlay();
            throw;
        }
    }

    private static void PositionOverlay(
        ScreenRecordingOverlayWindow overlay,
        Rect bounds,
        Rect? frameBounds = null)
    {
        var viewModel = (ScreenRecordingOverlayViewModel)overlay.DataContext;
        // Optimized mode grows the frame outward. With countdown frame bounds, the window covers
        // their union with the display; for example, display 0,0,1920x1080 and frame
        // 100,100,800x600 give 97,97,806x606, so the union is the display.
        var overlayBounds = OverlayBounds(frameBounds ?? bounds, viewModel.FrameMode);
        var windowBounds = frameBounds.HasValue
            ? Rect.Union(bounds, overlayBounds)
            : overlayBounds;
        CaptureWindowInterop.CoverBounds(overlay, windowBounds);
        var dpi = VisualTreeHelper.GetDpi(overlay);
        // Rounds the glow to whole device pixels: at scale 1.1, 16 gives 17.6, which becomes 18,
        // then 18/1.1 ≈ 16.36.
        var glowWidth = Math.Ceiling(GlowThickness * dpi.DpiScaleX) / dpi.DpiScaleX;
        var glowHeight = Math.Ceiling(GlowThickness * dpi.DpiScaleY) / dpi.DpiScaleY;
        viewModel.GlowSize = new Size(glowWidth, glowHeight);
        // Keeps the outline at exactly 2 device pixels; at scale 1.5 that is about 1.333 units.
        viewModel.OutlineThickness = new Thickness(
            BorderThicknessPixels / dpi.DpiScaleX,
            BorderThicknessPixels / dpi.DpiScaleY,
            BorderThicknessPixels / dpi.DpiScaleX,
            BorderThicknessPixels / dpi.DpiScaleY);
        UpdateFrameBounds(overlay, windowBounds, overlayBounds);
        // The countdown area is the display bounds, made relative to the window's top-left corner.
        if (viewModel.IsCountingDown)
        {
            viewModel.CountdownBounds = new Rect(
                (bounds.Left - windowBounds.Left) / dpi.DpiScaleX,
                (bounds.Top - windowBounds.Top) / dpi.DpiScaleY,
                bounds.Width / dpi.DpiScaleX,
                bounds.Height / dpi.DpiScaleY);
        }
    }

    private static Rect OverlayBounds(Rect bounds, ScreenRecordingFrameMode frameMode)
    {
        if (frameMode != ScreenRecordingFrameMode.Optimized)
        {
            return bounds;
        }

        // Rect is a struct, so this changes only the local copy: 100,100,800x600 becomes
        // 97,97,806x606.
        bounds.Inflate(
            CaptureGapPixels + BorderThicknessPixels,
            CaptureGapPixels + BorderThicknessPixels);
        return bounds;
    }

    private static void UpdateFrameBounds(
        ScreenRecordingOverlayWindow overlay,
        Rect windowBounds,
        Rect frameBounds)
    {
        var viewModel = (ScreenRecordingOverlayViewModel)overlay.DataContext;
        var dpi = VisualTreeHelper.GetDpi(overlay);
        // Makes the frame relative to the window and scales it; for example, with window and frame
        // both at 97,97, width 806 at scale 1.25 gives 0,0 and width 644.8.
        viewModel.FrameBounds = new Rect(
            (frameBounds.Left - windowBounds.Left) / dpi.DpiScaleX,
            (frameBounds.Top - windowBounds.Top) / dpi.DpiScaleY,
            frameBounds.Width / dpi.DpiScaleX,
            frameBounds.Height / dpi.DpiScaleY);
    }

    private static Rect RegionBounds(ScreenCaptureRegion region)
    {
        // Region X and Y are relative to their display; a display at left 1920 with X 100 gives
        // 2020.
        return new Rect(
            region.Display.Left + region.X,
            region.Display.Top + region.Y,
            region.Width,
            region.Height);
    }

    public void HideRecordingBorder()
    {
        // The timer stops first so no tick recreates an overlay; all mode state is then cleared.
        _trackingTimer.Stop();
        _trackedWindow = null;
        _previewRegion = null;
        _isRecording = false;
        ClosePreviewFrame();
        CloseOverlay();
    }

    public void SetSuspended(bool isSuspended)
    {
        if (_isSuspended == isSuspended)
        {
            return;
        }

        _isSuspended = isSuspended;

        if (isSuspended)
        {
            _trackingTimer.Stop();
            // Saves the frame's current region into _previewRegion before the frame is closed.
            _ = GetPreviewRegion();
            // Taken before CloseOverlay, which clears _suspendedOverlay, and assigned only after
            // that call.
            var suspendedOverlay = _overlay == null
                ? null
                : new SuspendedOverlay(
                    _bounds,
                    (ScreenRecordingOverlayViewModel)_overlay.DataContext,
                    _overlayFrameBounds);
            ClosePreviewFrame();
            CloseOverlay();
            _suspendedOverlay = suspendedOverlay;
            return;
        }

        var suspended = _suspendedOverlay;
        _suspendedOverlay = null;

        // Resume order is preview region, then tracked window, then the saved overlay. The window
        // path rebuilds from the window's current bounds, and a countdown's view model keeps its
        // text updates.
        if (_previewRegion != null)
        {
            CreatePreviewFrame(_previewRegion);
        }
        else if (_trackedWindow != null)
        {
            UpdateWindowBorder(_trackedWindow);
            _trackingTimer.Start();
        }
        else if (suspended != null)
        {
            CreateOverlay(suspended.Bounds, suspended.ViewModel, suspended.FrameBounds);
        }
    }

    private void CloseOverlay()
    {
        // Clearing the saved description means a countdown that ends while suspended is not
        // reopened on resume.
        _suspendedOverlay = null;
        if (_overlay != null)
        {
            // Detaches the view model before closing, since SetSuspended may give the same
            // instance to a new window.
            _overlay.DataContext = null;
            _overlay.Close();
            _overlay = null;
        }
        _bounds = Rect.Empty;
        _overlayFrameBounds = null;
    }

    public void Dispose()
    {
        // Stops the timer and closes all windows before unsubscribing the tick handler.
        HideRecordingBorder();
        _trackingTimer.Tick -= TrackWindow;
    }

    private sealed record SuspendedOverlay(
        Rect Bounds,
        ScreenRecordingOverlayViewModel ViewModel,
        Rect? FrameBounds);
}
