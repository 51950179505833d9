/*
 * Server reply to a login, holding either tokens or an error; the sign-in error code is serialized
 * as its enum name rather than its number.
 */
using System.Text.Json.Serialization;

namespace NorbeTo.Core.Authentication.Models;

public class LoginResult
{
    public string? AccessToken { get; init; }

    public string? RefreshToken { get; init; }

    public DateTime? ExpiresAt { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public SignInErrorCode? SignInErrorCode { get; init; }

    public string? CodeResendToken { get; init; }

    public bool Succeeded { get; init; }

    public string? Error { get; init; }

    /// <summary>
    /// Callers must check Succeeded first; ExpiresAt must then be set, otherwise reading its Value
    /// throws InvalidOperationException.
    /// </summary>
    public AuthToken AsAuthToken()
    {
        if (!Succeeded)
        {
            throw new InvalidOperationException("Login result failed, can't get auth token");
        }
        
        return new AuthToken(AccessToken, RefreshToken, ExpiresAt!.Value);
    }
}
