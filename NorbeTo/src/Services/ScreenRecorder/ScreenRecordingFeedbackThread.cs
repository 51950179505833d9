/*
 * Runs a ScreenRecordingFeedbackService on its own STA thread and exposes the same interface to
 * the thread that created this object. Each public call checks it is on that owner thread and not
 * disposed, then runs on the overlay dispatcher. Commands wait there until done; countdowns return
 * the inner task unwrapped. RegionChanged notifications from the overlay thread are merged: only
 * the latest region is kept under a lock, and one publish at a time is queued on the owner
 * dispatcher. Mode-changing commands drop a pending region so an outdated one is not raised after
 * them.
 */
using NorbeTo.Core.Models.ScreenRecorder;
using NorbeTo.Core.Services.Abstractions.ScreenRecorder;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace NorbeTo.Services.ScreenRecorder;

/// <summary>
/// Marshals overlay operations to the dedicated Windows Presentation Foundation
/// (WPF) feedback thread.
/// </summary>
public sealed class ScreenRecordingFeedbackThread : IScreenRecordingFeedbackService, IDisposable
{
    private readonly Dispatcher _overlayDispatcher;
    /// <summary>
    /// Captured on the constructing thread; every public member requires that thread.
    /// </summary>
    private readonly Dispatcher _ownerDispatcher = Dispatcher.CurrentDispatcher;
    private readonly ScreenRecordingFeedbackService _feedback;
    /// <summary>
    /// Guards _pendingRegion, _notificationQueued and _disposed, which both threads touch.
    /// </summary>
    private readonly object _notificationLock = new();
    private ScreenCaptureRegion? _pendingRegion;
    /// <summary>
    /// True while a publish is queued, so a burst of changes needs only one BeginInvoke.
    /// </summary>
    private bool _notificationQueued;
    private bool _disposed;

    public event EventHandler<ScreenCaptureRegion>? RegionChanged;

    /// <summary>
    /// Starts a dedicated STA feedback thread that owns the selector, selection
    /// frame, recording border, and countdown overlay for a recording session.
    /// </summary>
    public ScreenRecordingFeedbackThread(
        ScreenRecorderOptions options,
        ICaptureDisplayProvider displays)
    {
        // RunContinuationsAsynchronously keeps completing the task from running other code on the
        // new thread before it reaches Dispatcher.Run.
        var initialized = new TaskCompletionSource<(Dispatcher Dispatcher, ScreenRecordingFeedbackService Service)>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                var dispatcher = Dispatcher.CurrentDispatcher;
                var service = new ScreenRecordingFeedbackService(options, displays);
                // The service is created on this thread, so its windows and DispatcherTimer belong
                // to this dispatcher. Calls made before Run are queued and run once it starts.
                initialized.SetResult((dispatcher, service));
            }
            catch (Exception exception)
            {
                // GetResult in the constructor rethrows this, and the thread ends without running
                // a dispatcher.
                initialized.SetException(exception);
                return;
            }

            Dispatcher.Run();
        })
        {
            IsBackground = true,
            Name = "Screen recorder feedback"
        };
        // WPF windows require an STA thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();

        // Blocks the constructor until the thread has reported success or failure.
        var result = initialized.Task.GetAwaiter().GetResult();
        _overlayDispatcher = result.Dispatcher;
        _feedback = result.Service;
        // Subscribes on the overlay thread, where the service's event is raised.
        _overlayDispatcher.Invoke(() => _feedback.RegionChanged += OnRegionChanged);
    }

    /// <inheritdoc />
    public void ShowPreview(ScreenCaptureRegion region, ScreenCaptureAspectRatio aspectRatio)
    {
        Invoke(() => _feedback.ShowPreview(region, aspectRatio), resetRegion: true);
    }

    /// <inheritdoc />
    public void ShowPreview(CaptureWindow window)
    {
        Invoke(() => _feedback.ShowPreview(window), resetRegion: true);
    }

    /// <inheritdoc />
    public ScreenCaptureRegion? GetPreviewRegion()
    {
        ScreenCaptureRegion? region = null;
        // Invoke waits for the lambda, so region is set before it is returned. Queries and
        // suspension keep any pending notification.
        Invoke(() => region = _feedback.GetPreviewRegion(), resetRegion: false);
        return region;
    }

    /// <inheritdoc />
    public Task ShowCountdownAsync(
        ScreenCaptureRegion region,
        CancellationToken cancellationToken)
    {
        return InvokeAsync(() => _feedback.ShowCountdownAsync(region, cancellationToken));
    }

    /// <inheritdoc />
    public Task ShowCountdownAsync(CaptureWindow window, CancellationToken cancellationToken)
    {
        return InvokeAsync(() => _feedback.ShowCountdownAsync(window, cancellationToken));
    }

    /// <inheritdoc />
    public void ShowRecordingBorder(ScreenCaptureRegion region)
    {
        Invoke(() => _feedback.ShowRecordingBorder(region), resetRegion: true);
    }

    /// <inheritdoc />
    public void ShowRecordingBorder(CaptureWindow window)
    {
        Invoke(() => _feedback.ShowRecordingBorder(window), resetRegion: true);
    }

    /// <inheritdoc />
    public void HideRecordingBorder()
    {
        Invoke(_feedback.HideRecordingBorder, resetRegion: true);
    }

    /// <inheritdoc />
    public void SetSuspended(bool isSuspended)
    {
        Invoke(() => _feedback.SetSuspended(isSuspended), resetRegion: false);
    }

    /// <summary>
    /// Marshals a fire-and-forget command to the overlay dispatcher.
    /// </summary>
    private void Invoke(Action action, bool resetRegion = false)
    {
        _ownerDispatcher.VerifyAccess();
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Dispatcher.Invoke waits for the action and passes its exceptions on to the caller.
        _overlayDispatcher.Invoke(() =>
        {
            if (resetRegion)
            {
                ClearPendingRegion();
            }
            action();
        });
    }

    /// <summary>
    /// Marshals an operation that may return or publish a task to the overlay dispatcher.
    /// </summary>
    private Task InvokeAsync(Func<Task> action)
    {
        _ownerDispatcher.VerifyAccess();
        ObjectDisposedException.ThrowIf(_disposed, this);
        // InvokeAsync yields a DispatcherOperation of Task; Unwrap returns a task that follows the
        // countdown itself, including its cancellation.
        return _overlayDispatcher.InvokeAsync(() =>
        {
            ClearPendingRegion();
            return action();
        }).Task.Unwrap();
    }

    /// <summary>
    /// Removes a pending live-region notification as part of an explicit overlay command.
    /// </summary>
    private void ClearPendingRegion()
    {
        lock (_notificationLock)
        {
            _pendingRegion = null;
        }
    }

    /// <summary>
    /// Stores the latest live-region notification before crossing thread affinity.
    /// </summary>
    private void OnRegionChanged(object? sender, ScreenCaptureRegion region)
    {
        lock (_notificationLock)
        {
            // Checked under the lock so nothing new is queued once Dispose has run.
            if (_disposed)
            {
                return;
            }

            _pendingRegion = region;
            if (_notificationQueued)
            {
                return;
            }
            _notificationQueued = true;
        }

        // Queued outside the lock at Render priority on the owner thread.
        _ = _ownerDispatcher.BeginInvoke(DispatcherPriority.Render, PublishPendingRegion);
    }

    /// <summary>
    /// Publishes the latest live-region notification on the owner thread.
    /// </summary>
    private void PublishPendingRegion()
    {
        ScreenCaptureRegion? region;
        lock (_notificationLock)
        {
            // A publish that runs after Dispose raises nothing; resetting the flag lets the next
            // change queue again.
            region = _disposed ? null : _pendingRegion;
            _pendingRegion = null;
            _notificationQueued = false;
        }

        if (region != null)
        {
            RegionChanged?.Invoke(this, region);
        }
    }

    /// <summary>
    /// Closes all visible overlays and stops the dedicated dispatcher.
    /// </summary>
    public void Dispose()
    {
        _ownerDispatcher.VerifyAccess();
        lock (_notificationLock)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _pendingRegion = null;
        }

        try
        {
            // Service cleanup runs on its own thread; the finally shuts the dispatcher down even
            // if that cleanup throws.
            _overlayDispatcher.Invoke(() =>
            {
                _feedback.RegionChanged -= OnRegionChanged;
                _feedback.Dispose();
            });
        }
        finally
        {
            _overlayDispatcher.BeginInvokeShutdown(DispatcherPriority.Send);
        }
    }
}
