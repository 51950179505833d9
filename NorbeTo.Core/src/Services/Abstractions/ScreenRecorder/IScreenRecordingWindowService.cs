/*
 * Shows the screen recording window for a capture mode, asynchronously and cancellably.
 */
using System.Threading;
using System.Threading.Tasks;
using NorbeTo.Core.Models.ScreenRecorder;

namespace NorbeTo.Core.Services.Abstractions.ScreenRecorder;

public interface IScreenRecordingWindowService
{
    Task ShowAsync(
        ScreenCaptureMode mode,
        CancellationToken cancellationToken = default);
}
