/*
 * Calls the token refresh endpoint through its own TokenRefresher named client, posting both
 * tokens and reading back an AuthToken. Unlike the organization client, it lets network failures
 * throw.
 */
using System.Net.Http;
using Microsoft.Extensions.Logging;
using NorbeTo.Core.Authentication;
using NorbeTo.Core.Authentication.Abstractions;

namespace NorbeTo.Core.ExternalClients.Server;

public class RefreshTokenClient(ILoggerFactory loggerFactory, IHttpClientFactory httpClientFactory)
    : HttpClientBase(loggerFactory, httpClientFactory, HttpClientNames.TokenRefresher), IRefreshTokenClient
{
    /// <summary>
    /// Rethrowing lets the caller tell an outage apart from a rejected refresh, which still returns
    /// a failed Result.
    /// </summary>
    protected override bool PropagateNetworkErrors => true;

    public Task<Result<AuthToken>> RefreshTokenAsync(
        string refreshToken,
        string accessToken,
        CancellationToken cancellationToken)
        => SendAsync<AuthToken>(HttpMethod.Post,
            "api/account/refresh-token",
            new RefreshTokenRequest(refreshToken, accessToken),
            cancellationToken);

    /// <summary>
    /// The shared Web options serialize this as refreshToken and accessToken.
    /// </summary>
    private class RefreshTokenRequest(string refreshToken, string accessToken)
    {
        public string RefreshToken { get; set; } = refreshToken;
        public string AccessToken { get; set; } = accessToken;
    }
}
