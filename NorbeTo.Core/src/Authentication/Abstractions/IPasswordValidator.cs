/*
 * Checks a password and reports the outcome as a Result.
 */
namespace NorbeTo.Core.Authentication.Abstractions;

public interface IPasswordValidator
{
    Result Validate(string password);
}
