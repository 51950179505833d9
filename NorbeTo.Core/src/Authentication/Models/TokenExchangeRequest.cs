/*
 * Carries an IdToken, which callers must set when creating it.
 */
namespace NorbeTo.Core.Authentication.Models;

public class TokenExchangeRequest
{
    public required string IdToken { get; init; }
}
