/*
 * Hands out a usable access token and renews it through the refresh client when the stored one has
 * expired. GetValidAccessTokenAsync reads the token from the JWT manager and returns it at once if
 * it has not expired. Otherwise it takes a single-slot semaphore, reads the token again and
 * refreshes only if it is still expired. RemoveTokenAsync takes the same semaphore, so a removal
 * cannot interleave with a refresh that is about to save a new token.
 */
using Microsoft.Extensions.Logging;
using NorbeTo.Core.Authentication.Abstractions;
using NorbeTo.Core.Net;

namespace NorbeTo.Core.Authentication;

public class AccessTokenRefresher(
    IJwtManager jwtManager,
    IRefreshTokenClient refreshTokenClient,
    ILogger<AccessTokenRefresher> logger)
{
    /// <summary>
    /// A capacity of 1 makes refresh and removal mutually exclusive for every caller sharing this
    /// instance.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    public async Task<string?> GetValidAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        var authToken = jwtManager.GetToken();
        if (authToken == null)
        {
            logger.LogWarning("No auth token available");
            return null;
        }
            
        if (!jwtManager.IsAccessTokenExpired(authToken.AccessToken))
            return authToken.AccessToken;
            
        await _refreshLock.WaitAsync(cancellationToken);
        try
        {
            // Read again under the lock: a caller that waited while another refreshed finds the
            // new unexpired token here and returns it without a second refresh request.
            authToken = jwtManager.GetToken();
                
            if (authToken != null && !jwtManager.IsAccessTokenExpired(authToken.AccessToken))
                return authToken.AccessToken;
                
            if (authToken != null && !string.IsNullOrEmpty(authToken.RefreshToken))
            {
                logger.LogInformation("Refreshing expired access token");
                var refreshedToken = await RefreshTokenInternalAsync(authToken.RefreshToken, authToken.AccessToken, cancellationToken);
                if (refreshedToken != null)
                {
                    logger.LogInformation("Access token refreshed successfully");
                    return refreshedToken.AccessToken;
                }
                logger.LogWarning("Failed to refresh access token");
            }

            // After a failed refresh, or when there is no refresh token, the expired access token
            // is still returned; with no stored token this is null.
            return authToken?.AccessToken;
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    public async Task RemoveTokenAsync()
    {
        await _refreshLock.WaitAsync();
        try
        {
            jwtManager.RemoveToken();
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    private async Task<AuthToken?> RefreshTokenInternalAsync(string refreshToken, string accessToken, CancellationToken cancellationToken)
    {
        try
        {
            var refreshResponse = await refreshTokenClient.RefreshTokenAsync(refreshToken, accessToken, cancellationToken);
            // An unsuccessful response is neither saved nor logged here; the method falls through
            // to return null.
            if (refreshResponse.Succeeded)
            {
                // Saving before returning means the next GetToken call sees the refreshed token,
                // including the re-read by a caller waiting on the lock.
                jwtManager.SaveToken(refreshResponse.Value);
                return refreshResponse.Value;
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException || exception.IsNetworkFailure(cancellationToken))
        {
            // Cancellation and network failures propagate to the caller instead of being logged as
            // refresh errors; every other exception is logged and yields null.
            throw;
        }
        catch (Exception e)
        {
            logger.LogError(e, "Error refreshing token");
        }

        return null;
    }
}
