/*
 * Names under which the HTTP client factory registers the two server clients.
 */
namespace NorbeTo.Core.ExternalClients;

public static class HttpClientNames
{
    public static readonly string Server = nameof(Server);
    public static readonly string TokenRefresher = nameof(TokenRefresher);
}
