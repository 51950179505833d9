/*
 * Hosted service that does nothing at startup and, on host shutdown, stops the screen recorder,
 * discarding any exception so a failing stop cannot block exit.
 */
using Microsoft.Extensions.Hosting;
using NorbeTo.Core.Services.Abstractions.ScreenRecorder;

namespace NorbeTo.Core.Services.ScreenRecorder;

public sealed class ScreenRecorderLifetimeService(IScreenRecorderService recorder) : IHostedService
{
    private readonly IScreenRecorderService _recorder = recorder;

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _recorder.StopAsync().ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Shutdown cleanup must not prevent application exit.
        }
    }
}
