/*
 * Registration reply carrying the token that ResendConfirmationCode later takes.
 */
namespace NorbeTo.Core.Authentication.Models;

public class RegisterResponse
{
    public required string CodeResendToken { get; init; }
}
