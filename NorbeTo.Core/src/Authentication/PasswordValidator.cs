/*
 * Checks a password against a fixed sequence of rules and returns a failure naming the first rule
 * broken, or success.
 */
using System.Text.RegularExpressions;
using NorbeTo.Core.Authentication.Abstractions;

namespace NorbeTo.Core.Authentication;

public class PasswordValidator : IPasswordValidator
{
    public Result Validate(string password)
    {
        string? errorMessage = null;

        // Rules are tried in this order and stop at the first failure, so "abc" reports only the
        // length rule, not the missing digit or capital.
        if (string.IsNullOrWhiteSpace(password))
        {
            errorMessage = "Password is required";
        }
        else if (password.Length < 8)
        {
            errorMessage = "Password must be at least 8 characters long";
        }
        else if (!password.Any(char.IsDigit))
        {
            errorMessage = "Password must contain at least one digit";
        }
        else if (!password.Any(char.IsLower))
        {
            errorMessage = "Password must contain at least one lowercase letter";
        }
        else if (!password.Any(char.IsUpper))
        {
            errorMessage = "Password must contain at least one uppercase letter";
        }
        else if (!Regex.IsMatch(password, "[^a-zA-Z0-9]"))
        {
            errorMessage = "Password must contain at least one non-alphanumeric character";
        }

        if (errorMessage != null)
        {
            return Result.Failure(errorMessage);
        }

        return Result.Success();
    }
}
