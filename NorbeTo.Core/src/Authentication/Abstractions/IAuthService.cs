/*
 * Declares the account operations: password and Google sign-in yielding a LoginResult,
 * registration, email confirmation and code resend, password change, forgotten-password request
 * and reset, and sign-out. Every call except SignOut reports its outcome through a Result.
 */
using System.Threading;
using System.Threading.Tasks;
using NorbeTo.Core.Authentication.Models;

namespace NorbeTo.Core.Authentication.Abstractions;

public interface IAuthService
{
    Task<Result<LoginResult>> Login(string email, string password, bool rememberMe);

    Task<Result<RegisterResponse>> Register(string email, string password, string confirmPassword);

    Task<Result> ConfirmEmail(string email, string code);

    Task<Result> ResendConfirmationCode(string email, string resendToken);

    Task<Result> ChangePassword(string oldPassword, string newPassword, string confirmPassword);

    Task<Result> ForgotPassword(string email);
    
    Task<Result> ResetPassword(string email, string resetCode, string newPassword);

    Task<Result<LoginResult>> SignInViaGoogle(CancellationToken cancellationToken = default);

    Task SignOut();
}
