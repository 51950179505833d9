/*
 * Stores the auth token in the user config as JSON encrypted by IDataProtection under one key. It
 * goes through ConfigService, which writes both config files but reads only the old one. GetToken
 * reverses SaveToken and turns any failure into null.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Text.Json;
using NorbeTo.Core.Authentication;
using NorbeTo.Core.Authentication.Abstractions;

namespace NorbeTo.Core.Services;

public class JwtManager : IJwtManager
{
    private static readonly string jwtTokenKey = "JWT_Token";
    private readonly IDataProtection _dataProtection;

    public JwtManager(IDataProtection dataProtection)
    {
        _dataProtection = dataProtection ?? throw new ArgumentNullException(nameof(dataProtection));
    }

    public AuthToken? GetToken()
    {
        try
        {
            var stored = ConfigService.Read(jwtTokenKey);
            // An empty value, as written by RemoveToken, means no token.
            if (string.IsNullOrEmpty(stored))
                return null;

            var json = _dataProtection.Decrypt(stored);
            var authToken = JsonSerializer.Deserialize<AuthToken>(json);
            
            return authToken;
        }
        catch (Exception)
        {
            // Decryption or JSON errors, including a corrupt stored value, are reported as no
            // token rather than thrown.
            return null;
        }
    }

    public void SaveToken(AuthToken authToken)
    {
        ArgumentNullException.ThrowIfNull(authToken);
        
        var json = JsonSerializer.Serialize(authToken);
        
        var encrypted = _dataProtection.Encrypt(json);
        
        ConfigService.Save(jwtTokenKey, encrypted);
    }

    public void RemoveToken()
    {
        // Writes an empty value instead of deleting the key; GetToken treats that as absent.
        ConfigService.Save(jwtTokenKey, string.Empty);
    }

    public bool HasValidToken()
    {
        var token = GetToken();
        if (token == null) return false;

        return token.ExpiresAt > DateTime.UtcNow;
    }

    public bool IsAccessTokenExpired(string accessToken)
    {
        var handler = new JwtSecurityTokenHandler();
        // ReadJwtToken parses without validating the signature and throws on malformed input.
        var jwt = handler.ReadJwtToken(accessToken);

        // A token without an exp claim reports ValidTo as MinValue and is treated as expired.
        if (jwt.ValidTo == DateTime.MinValue) 
            return true;

        return jwt.ValidTo < DateTime.UtcNow;
    }
}
