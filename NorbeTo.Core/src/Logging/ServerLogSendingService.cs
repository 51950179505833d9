/*
 * Drains the log queue in a hosted background loop and sends each entry through the transport up
 * to the configured number of attempts. Options are reread on every attempt, so disabling logging,
 * raising the minimum level or an entry passing its maximum age stops further attempts. Unless the
 * transport returns an empty result, each attempt is followed by a wait of at least the send
 * interval, lengthened when a retry is requested. Cancellation by the host ends the loop quietly.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace NorbeTo.Core.Logging;

// Sends one queued client log at a time over the authenticated server connection.
internal sealed class ServerLogSendingService(
    ServerLogQueue queue,
    IServerLogTransport transport,
    IOptionsMonitor<ServerLoggingOptions> options,
    ILogger<ServerLogSendingService> logger,
    TimeProvider timeProvider) : BackgroundService
{
    // Runs until the host cancels the service.
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var _ = ServerLogContext.Suppress();
        try
        {
            await foreach (ServerLogEntry entry in queue.ReadAllAsync(stoppingToken).ConfigureAwait(false))
            {
                // The attempt limit is reread each iteration; a limit of zero or less skips the
                // entry without sending.
                for (int attempt = 0; attempt < options.CurrentValue.MaxSendAttempts; attempt++)
                {
                    ServerLoggingOptions settings = options.CurrentValue;
                    // Example: with MaxEntryAgeSeconds 60, an entry created 61 seconds ago is
                    // dropped, even midway through its retries.
                    if (!settings.Enabled || entry.Level < settings.MinimumLevel ||
                        timeProvider.GetUtcNow() - entry.CreatedAt > TimeSpan.FromSeconds(settings.MaxEntryAgeSeconds))
                        break;

                    ServerLogSendResult result;
                    try
                    {
                        result = await Task.Run(
                            () => transport.SendAsync(entry, stoppingToken),
                            stoppingToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                    {
                        // Only host cancellation escapes to the outer catch; any other exception,
                        // including a cancellation caused by an HTTP timeout, is logged and
                        // treated as retryable.
                        throw;
                    }
                    catch (Exception exception)
                    {
                        logger.LogWarning(exception, "Could not send client log to the server");
                        result = new ServerLogSendResult(ShouldRetry: true);
                    }

                    // A default result, which the transport returns when the entry's user is no
                    // longer current, ends the entry without any delay.
                    if (result.StatusCode is null && !result.ShouldRetry)
                        break;

                    if (result.StatusCode is { } status && (int)status >= 400)
                        logger.LogWarning("Client log endpoint returned HTTP {StatusCode}", (int)status);

                    // Example: interval 2 s and failure backoff 30 s with no Retry-After gives a
                    // 30 s wait before the retry; a success waits 2 s and then moves on.
                    TimeSpan delay = TimeSpan.FromSeconds(settings.SendIntervalSeconds);
                    if (result.ShouldRetry)
                    {
                        TimeSpan backoff = result.RetryAfter ?? TimeSpan.FromSeconds(settings.FailureBackoffSeconds);
                        if (backoff > delay) delay = backoff;
                    }

                    await DelayAsync(delay, stoppingToken).ConfigureAwait(false);
                    // The delay still applies after a non-retryable result, which paces sends to
                    // at most one per interval.
                    if (!result.ShouldRetry) break;
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }

    // Keeps large backoff values compatible with platforms below .NET 10.
    private async Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        // Splits the wait into chunks of at most one hour; for example, 2.5 hours waits 1 h, 1 h,
        // then 30 min, and a zero or negative delay returns at once.
        while (delay > TimeSpan.Zero)
        {
            TimeSpan chunk = delay > TimeSpan.FromHours(1) ? TimeSpan.FromHours(1) : delay;
            await Task.Delay(chunk, timeProvider, cancellationToken).ConfigureAwait(false);
            delay -= chunk;
        }
    }
}

// Describes whether an upload attempt should be retried and how long to wait first.
internal readonly record struct ServerLogSendResult(
    bool ShouldRetry,
    TimeSpan? RetryAfter = null,
    HttpStatusCode? StatusCode = null);
