/*
 * Starts recording either a screen region or a window, with settings and with cursor capture on by
 * default, and returns a ScreenRecordingSession. StopAsync takes no session, so it acts on the
 * service rather than on a given one.
 */
using System.Threading;
using System.Threading.Tasks;
using NorbeTo.Core.Models.ScreenRecorder;
using NorbeTo.Core.Services.ScreenRecorder;

namespace NorbeTo.Core.Services.Abstractions.ScreenRecorder;

public interface IScreenRecorderService
{
    Task<ScreenRecordingSession> StartAsync(
        ScreenCaptureRegion region,
        ScreenRecordingSettings settings,
        bool captureCursor = true,
        CancellationToken cancellationToken = default);

    Task<ScreenRecordingSession> StartAsync(
        CaptureWindow window,
        ScreenRecordingSettings settings,
        bool captureCursor = true,
        CancellationToken cancellationToken = default);

    Task StopAsync();
}
