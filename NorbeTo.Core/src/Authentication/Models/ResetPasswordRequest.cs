/*
 * Immutable holder of the email, reset code and new password for a reset. The constructor stores
 * each value as given, null included.
 */
namespace NorbeTo.Core.Authentication.Models;

public class ResetPasswordRequest
{
    public ResetPasswordRequest(string email, string resetCode, string newPassword)
    {
        Email = email;
        ResetCode = resetCode;
        NewPassword = newPassword;
    }

    public string Email { get; }
    public string ResetCode { get; }
    public string NewPassword { get; }
}
