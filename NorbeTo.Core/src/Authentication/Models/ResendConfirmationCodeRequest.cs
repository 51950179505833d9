/*
 * Carries the email and resend token for a confirmation-code resend. The constructor throws
 * ArgumentNullException when either is null, though empty strings pass.
 */
using System;

namespace NorbeTo.Core.Authentication.Models;

public class ResendConfirmationCodeRequest
{
    public ResendConfirmationCodeRequest(string email, string codeResendToken)
    {
        Email = email ?? throw new ArgumentNullException(nameof(email));
        CodeResendToken = codeResendToken ?? throw new ArgumentNullException(nameof(codeResendToken));
    }

    public string Email { get; private set; }
    public string CodeResendToken { get; private set; }
}
