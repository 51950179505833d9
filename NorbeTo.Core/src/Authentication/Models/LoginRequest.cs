/*
 * Carries login credentials and the remember-me choice; a null email or password throws
 * ArgumentNullException.
 */
namespace NorbeTo.Core.Authentication.Models;

public class LoginRequest(string email, string password, bool rememberMe)
{
    public string Email { get; } = email ?? throw new ArgumentNullException(nameof(email));

    public string Password { get; } = password ?? throw new ArgumentNullException(nameof(password));
    
    public bool RememberMe { get; } = rememberMe;
}
