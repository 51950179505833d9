/*
 * Holds an access token, its refresh token and its expiry; the values are set only through the
 * constructor.
 */
namespace NorbeTo.Core.Authentication;

public class AuthToken(string accessToken, string refreshToken, DateTime expiresAt)
{
    public string AccessToken { get; private set; } = accessToken;

    public string RefreshToken { get; private set; } = refreshToken;
        
    public DateTime ExpiresAt { get; private set; } = expiresAt;
}
