/*
 * Reads the subject claim of a JWT without validating its signature or lifetime; blank input, or a
 * string that ReadJwtToken rejects with an ArgumentException, gives null.
 */
using System.IdentityModel.Tokens.Jwt;

namespace NorbeTo.Core.Authentication;

internal static class TokenIdentity
{
    public static string? GetUserId(string? accessToken)
    {
        if (string.IsNullOrWhiteSpace(accessToken))
            return null;

        try
        {
            return new JwtSecurityTokenHandler().ReadJwtToken(accessToken).Subject;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
