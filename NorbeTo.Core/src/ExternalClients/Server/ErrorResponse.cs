/*
 * ReadErrorMessageAsync tries this error body shape first on failure.
 */
namespace NorbeTo.Core.ExternalClients.Server;

public class ErrorResponse
{
    public ErrorResponse(string error)
    {
        Error = error;
    }

    public string Error { get; init; }
}
