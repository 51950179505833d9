/*
 * Outgoing HTTP pipeline step that attaches a bearer access token, obtained or refreshed through
 * the shared refresher, to each request. It cancels requests with OperationCanceledException while
 * a sign-out is requested but not yet completed. Inside a UseUser scope, it also cancels them when
 * the current token's subject differs from the expected user ID. That expected ID lives in an
 * AsyncLocal, so it flows with the async call chain that created the scope.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;

namespace NorbeTo.Core.Authentication;

public class AuthorizationHttpHandler : DelegatingHandler
{
    private readonly AccessTokenRefresher _accessTokenRefresher;
    private readonly SignOutRequestService _signOutRequests;
    private static readonly AsyncLocal<string?> ExpectedUserId = new();

    /// <summary>
    /// Disposing the returned scope restores whichever user ID was expected before it, so scopes
    /// can nest.
    /// </summary>
    internal static IDisposable UseUser(string userId)
    {
        return new UserScope(userId);
    }
    
    public AuthorizationHttpHandler(AccessTokenRefresher accessTokenRefresher, SignOutRequestService signOutRequests)
    {
        _accessTokenRefresher = accessTokenRefresher ?? throw new ArgumentNullException(nameof(accessTokenRefresher));
        _signOutRequests = signOutRequests ?? throw new ArgumentNullException(nameof(signOutRequests));
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,  CancellationToken cancellationToken)
    {
        if (_signOutRequests.IsSignOutRequested && !_signOutRequests.HasSignedOut)
            throw new OperationCanceledException("The session is signing out.");

        var accessToken = await _accessTokenRefresher.GetValidAccessTokenAsync(cancellationToken);
        var expectedUserId = ExpectedUserId.Value;
        // With no token, GetUserId yields null, which differs from any expected ID, so a scoped
        // request without a token is cancelled as well.
        if (expectedUserId is not null && TokenIdentity.GetUserId(accessToken) != expectedUserId)
            throw new OperationCanceledException("The signed-in account changed.");
        // Without a token the request is still sent, just with no Authorization header.
        if (!string.IsNullOrEmpty(accessToken))
        {
            // Checked again after the possibly slow refresh, because a sign-out may have been
            // requested in the meantime.
            if (_signOutRequests.IsSignOutRequested)
                throw new OperationCanceledException("The session is signing out.");

            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }

        return await base.SendAsync(request, cancellationToken);
    }

    private sealed class UserScope : IDisposable
    {
        private readonly string? _previousUserId = ExpectedUserId.Value;

        public UserScope(string userId)
        {
            ExpectedUserId.Value = userId;
        }

        public void Dispose()
        {
            ExpectedUserId.Value = _previousUserId;
        }
    }
}
