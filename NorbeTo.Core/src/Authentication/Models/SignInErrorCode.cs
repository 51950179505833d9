/*
 * Reasons a sign-in attempt can fail, from bad credentials to two-factor.
 */
namespace NorbeTo.Core.Authentication.Models;

public enum SignInErrorCode
{
    InvalidUserOrPassword,
    EmailNotConfirmed,
    LockedOut,
    NotAllowed,
    RequiresTwoFactor,
}
