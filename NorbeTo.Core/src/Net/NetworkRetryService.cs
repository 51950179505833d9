/*
 * Runs network operations with exponential-backoff retries and offers waits for network
 * availability and DNS resolution. ExecuteWithRetryAsync calls the action in a loop and classifies
 * exceptions through NetworkFailure. It logs every failed attempt under one operation id and
 * rethrows once a failure is not retryable or the retries run out. WaitForDnsAsync runs a DNS
 * lookup through that loop under a linked timeout and turns a timeout or socket failure into
 * false.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

using Microsoft.Extensions.Logging;

namespace NorbeTo.Core.Net
{
    public sealed class NetworkRetryService
    {
        public int MaxRetries { get; init; } = 4;
        public TimeSpan BaseDelay { get; init; } = TimeSpan.FromSeconds(2);

        public NetworkRetryService() { }

        public NetworkRetryService(int maxRetries, TimeSpan baseDelay)
        {
            MaxRetries = maxRetries;
            BaseDelay = baseDelay;
        }

        public async Task WaitForNetworkAsync(TimeSpan maxWait, CancellationToken ct = default)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();

            // Polls every 300 ms and returns once the network is up or maxWait has elapsed; the
            // caller is not told which one happened.
            while (!NetworkInterface.GetIsNetworkAvailable() && sw.Elapsed < maxWait)
            {
                ct.ThrowIfCancellationRequested();
                await Task.Delay(300, ct);
            }
        }

        public async Task<bool> WaitForDnsAsync(
            string host,
            TimeSpan maxWait,
            ILogger? logger = null,
            CancellationToken ct = default)
        {
            // A zero or negative wait returns false at once, without any lookup.
            if (maxWait <= TimeSpan.Zero)
            {
                return false;
            }

            // Linking the sources means either caller cancellation or the timeout stops the
            // lookup. The filter on the later catch then lets only the timeout become false, while
            // caller cancellation still propagates.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(maxWait);

            try
            {
                return await ExecuteWithRetryAsync(
                    async token =>
                    {
                        var addresses = await Dns.GetHostAddressesAsync(host, token);
                        // An empty address list yields false and is returned as a result, not
                        // retried.
                        return addresses.Length > 0;
                    },
                    logger,
                    timeoutCts.Token,
                    new UriBuilder("https", host).Uri,
                    "DNS lookup");
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return false;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public async Task<T> ExecuteWithRetryAsync<T>(
            Func<CancellationToken, Task<T>> action,
            ILogger? logger = null,
            CancellationToken ct = default,
            Uri? endpoint = null,
            string operation = "Network request",
            Func<Exception, bool>? shouldRetry = null)
        {
            // One id per call ties together all log entries from its attempts.
            var operationId = Guid.NewGuid().ToString("N");
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var attempt = 1;

            while (true)
            {
                ct.ThrowIfCancellationRequested();

                // Exceptions that NetworkFailure.IsNetworkFailure does not accept skip the catch
                // and propagate at once, without retry or logging.
                try
                {
                    var result = await action(ct);
                    // A result that arrives after cancellation is discarded in favour of
                    // OperationCanceledException.
                    ct.ThrowIfCancellationRequested();

                    if (attempt > 1)
                    {
                        logger?.LogInformation(
                            "Network operation {OperationId}: {Operation} recovered for {Host} on attempt {Attempt} after {ElapsedMs} ms",
                            operationId,
                            operation,
                            endpoint?.Host,
                            attempt,
                            sw.ElapsedMilliseconds);
                    }

                    return result;
                }
                catch (Exception ex) when (NetworkFailure.IsNetworkFailure(ex, ct))
                {
                    // Attempts count from 1, so MaxRetries = 4 allows up to 5 calls, which is why
                    // MaxRetries + 1 is logged as the total. A caller-supplied shouldRetry
                    // replaces the default transient check.
                    var retryable = attempt <= MaxRetries
                        && (shouldRetry ?? NetworkFailure.IsTransient)(ex);
                    // The delay doubles after each attempt; with the default 2 s that is 2, 4, 8
                    // and 16 s.
                    var delay = retryable
                        ? TimeSpan.FromMilliseconds(BaseDelay.TotalMilliseconds * Math.Pow(2, attempt - 1))
                        : (TimeSpan?)null;

                    NetworkFailure.LogFailure(
                        logger,
                        ex,
                        endpoint,
                        operation,
                        operationId,
                        attempt,
                        MaxRetries + 1,
                        sw.Elapsed,
                        delay);

                    if (!retryable)
                    {
                        // The DNS probe runs only on the final, non-retried failure, not on each
                        // attempt.
                        if (NetworkFailure.IsDnsFailure(ex))
                        {
                            await NetworkFailure.LogDnsProbeAsync(logger, endpoint, operationId, ct);
                        }

                        ct.ThrowIfCancellationRequested();
                        throw;
                    }

                    // Cancelling during the backoff wait ends the loop with
                    // OperationCanceledException.
                    await Task.Delay(delay!.Value, ct);
                    attempt++;
                }
            }
        }
    }
}
