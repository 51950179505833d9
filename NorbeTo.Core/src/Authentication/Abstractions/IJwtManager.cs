/*
 * Stores, reads and removes the saved AuthToken, and checks validity or expiry.
 */
namespace NorbeTo.Core.Authentication.Abstractions;

public interface IJwtManager
{
    void SaveToken(AuthToken authToken);

    AuthToken GetToken();

    void RemoveToken();

    bool HasValidToken();

    bool IsAccessTokenExpired(string accessToken);
}
