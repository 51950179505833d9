/*
 * Wraps the email for a forgotten-password request; null is not rejected.
 */
namespace NorbeTo.Core.Authentication.Models;

public class ForgotPasswordRequest(string email)
{
    public string Email { get; } = email;
}
