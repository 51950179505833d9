/*
 * Posts one log entry as JSON with a bearer token to the client log endpoint and maps the response
 * to a retry decision. The entry's user is checked against the stored token both before and after
 * the token refresh. A sign-out request or a different user yields a default result, which the
 * sender treats as final. Request timeouts, 429 and 5xx responses are marked for retry and carry
 * any Retry-After delay.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using NorbeTo.Core.Authentication;
using NorbeTo.Core.Authentication.Abstractions;
using NorbeTo.Core.Services;

namespace NorbeTo.Core.Logging;

// Uploads one log entry through the named client logging HTTP client.
internal sealed class ServerLogTransport(
    IHttpClientFactory clients,
    IJwtManager jwtManager,
    AccessTokenRefresher tokenRefresher,
    SignOutRequestService signOutRequests,
    IOptionsMonitor<ServerLoggingOptions> options,
    TimeProvider timeProvider,
    ApplicationUpdateManager applicationUpdateManager) : IServerLogTransport
{
    // The named client owns the proxy and endpoint-specific timeout.
    internal const string HttpClientName = "ClientLogs";
    // Truncates hostile or very long OS descriptions to the endpoint limit.
    private static readonly string OsVersion =
        RuntimeInformation.OSDescription[..Math.Min(100, RuntimeInformation.OSDescription.Length)];
    /// <summary>
    /// The application version is read on the first send and reused afterwards.
    /// </summary>
    private readonly Lazy<string> _appVersion = new(() => applicationUpdateManager.Version);

    // Sends one payload and interprets HTTP failures without exposing request details.
    public async Task<ServerLogSendResult> SendAsync(ServerLogEntry entry, CancellationToken cancellationToken)
    {
        using var suppression = ServerLogContext.Suppress();
        if (!IsCurrentUser(entry.UserId)) return default;

        string accessToken = await tokenRefresher.GetValidAccessTokenAsync(cancellationToken);
        // The refreshed token must belong to the entry's user, and the stored-token check is
        // repeated in case a sign-out or user change happened during the refresh.
        if (ServerLogContext.GetUserId(accessToken) != entry.UserId || !IsCurrentUser(entry.UserId))
            return default;

        using var request = new HttpRequestMessage(HttpMethod.Post, "api/ClientLogger/add-log")
        {
            Content = JsonContent.Create(new
            {
                level = entry.Level.ToString(),
                message = entry.Message,
                applicationName = options.CurrentValue.AppName,
                applicationVersion = _appVersion.Value,
                osVersion = OsVersion
            })
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        using HttpClient client = clients.CreateClient(HttpClientName);
        using HttpResponseMessage response = await client.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);

        // Retry-After can be a delta or an absolute date; a date becomes a delta from now, so a
        // date 20 s ahead gives 20 s and a past date gives a negative span.
        TimeSpan? retryAfter = response.Headers.RetryAfter?.Delta;
        if (response.Headers.RetryAfter?.Date is { } retryAfterDate)
            retryAfter = retryAfterDate - timeProvider.GetUtcNow();

        // Other 4xx codes are not retried; the sender logs them and moves on to the next entry.
        bool shouldRetry = response.StatusCode == HttpStatusCode.RequestTimeout ||
            response.StatusCode == HttpStatusCode.TooManyRequests ||
            (int)response.StatusCode >= 500;

        return new ServerLogSendResult(shouldRetry, retryAfter, response.StatusCode);
    }

    // Re-checks the current token at upload time and during mutation/sign-out transitions.
    private bool IsCurrentUser(string userId)
    {
        // A pending sign-out or a stored token whose user id differs from the entry's user fails
        // the check.
        return !signOutRequests.IsSignOutRequested &&
            ServerLogContext.GetUserId(jwtManager.GetToken()?.AccessToken) == userId;
    }
}
