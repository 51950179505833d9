/*
 * Stages of the sign-in flow, including after confirmation or password reset.
 */
namespace NorbeTo.Core.Authentication;

public enum SignInPhase
{
    Login,
    EmailConfirmation,
    PostConfirmLogin,
    PostResetPassword
}
