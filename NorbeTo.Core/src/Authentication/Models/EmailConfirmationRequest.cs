/*
 * Carries an email and a confirmation code, rejecting a null or empty value for either with
 * ArgumentException, so an instance always holds two non-empty strings.
 */
namespace NorbeTo.Core.Authentication.Models;

public class EmailConfirmationRequest
{
    public EmailConfirmationRequest(string email, string code)
    {
        if (string.IsNullOrEmpty(email))
            throw new ArgumentException($"'{nameof(email)}' cannot be null or empty.", nameof(email));
        if (string.IsNullOrEmpty(code))
            throw new ArgumentException($"'{nameof(code)}' cannot be null or empty.", nameof(code));

        Email = email;
        Code = code;
    }

    public string Email { get; }

    public string Code { get; }
}
