/*
 * On-screen feedback around recording: a preview, a countdown and a recording border, each for a
 * region or a window, plus hiding the border and suspending. It is disposable; RegionChanged
 * delivers a new ScreenCaptureRegion and GetPreviewRegion reads the current one.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorbeTo.Core.Models.ScreenRecorder;

namespace NorbeTo.Core.Services.Abstractions.ScreenRecorder;

public interface IScreenRecordingFeedbackService : IDisposable
{
    event EventHandler<ScreenCaptureRegion>? RegionChanged;

    void ShowPreview(ScreenCaptureRegion region, ScreenCaptureAspectRatio aspectRatio);

    void ShowPreview(CaptureWindow window);

    ScreenCaptureRegion GetPreviewRegion();

    Task ShowCountdownAsync(ScreenCaptureRegion region, CancellationToken cancellationToken);

    Task ShowCountdownAsync(CaptureWindow window, CancellationToken cancellationToken);

    void ShowRecordingBorder(ScreenCaptureRegion region);

    void ShowRecordingBorder(CaptureWindow window);

    void HideRecordingBorder();

    void SetSuspended(bool isSuspended);
}
