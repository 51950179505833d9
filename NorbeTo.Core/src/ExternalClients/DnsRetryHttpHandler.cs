/*
 * Sends each outgoing request through NetworkRetryService. The service gets the inner send as a
 * delegate, NetworkFailure.IsDnsFailure as the failure test, and the logger plus the request URI
 * and method for context.
 */
using System.Net.Http;
using Microsoft.Extensions.Logging;
using NorbeTo.Core.Net;

namespace NorbeTo.Core.ExternalClients;

/// <summary>
/// Retries external HTTP calls that failed only because the hostname could not be resolved (DNS).
/// </summary>
public sealed class DnsRetryHttpHandler : DelegatingHandler
{
    private readonly ILogger<DnsRetryHttpHandler> _logger;
    private readonly NetworkRetryService _retry;

    public DnsRetryHttpHandler(ILogger<DnsRetryHttpHandler> logger)
    {
        _logger = logger;
        // Each handler instance gets its own service, with one retry and a one-second base delay
        // fixed here.
        _retry = new NetworkRetryService(maxRetries: 1, baseDelay: TimeSpan.FromSeconds(1));
    }

    protected override Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        return _retry.ExecuteWithRetryAsync(
            ct => base.SendAsync(request, ct),
            _logger,
            cancellationToken,
            request.RequestUri,
            $"HTTP {request.Method}",
            NetworkFailure.IsDnsFailure);
    }
}
