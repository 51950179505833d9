/*
 * Trades a refresh token plus access token for a new AuthToken Result.
 */
using System.Threading;
using System.Threading.Tasks;

namespace NorbeTo.Core.Authentication.Abstractions;

public interface IRefreshTokenClient
{
    Task<Result<AuthToken>> RefreshTokenAsync(string refreshToken, string accessToken, CancellationToken cancellationToken);
}
