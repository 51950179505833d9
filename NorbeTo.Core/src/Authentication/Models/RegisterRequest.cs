/*
 * Holds the three registration fields and rejects null at construction with an
 * ArgumentNullException that names the parameter; empty values and unequal passwords are not
 * checked here.
 */
namespace NorbeTo.Core.Authentication.Models;

public class RegisterRequest(string email, string password, string confirmPassword)
{
    public string Email { get; } = email ?? throw new ArgumentNullException(nameof(email));

    public string Password { get; } = password ?? throw new ArgumentNullException(nameof(password));

    public string ConfirmPassword { get; } = confirmPassword ?? throw new ArgumentNullException(nameof(confirmPassword));
}
