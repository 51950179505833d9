/*
 * Carries the three password fields for a password change; each argument throws
 * ArgumentNullException when null, while empty strings are accepted.
 */
namespace NorbeTo.Core.Authentication.Models;

public class ChangePasswordRequest(string currentPassword, string newPassword, string confirmPassword)
{
    public string CurrentPassword { get; } = currentPassword ?? throw new ArgumentNullException(nameof(currentPassword));

    public string NewPassword { get; } = newPassword ?? throw new ArgumentNullException(nameof(newPassword));

    public string ConfirmPassword { get; } = confirmPassword ?? throw new ArgumentNullException(nameof(confirmPassword));
}
