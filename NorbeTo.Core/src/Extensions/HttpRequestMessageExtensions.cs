/*
 * Appends URL-escaped key=value pairs to a request's URI and returns the same request for
 * chaining. It rebuilds the URI text with a StringBuilder, uses '&' when a '?' is already present,
 * and keeps the original absolute or relative kind.
 */
using System.Text;

namespace NorbeTo.Core.Extensions;

public static class HttpRequestMessageExtensions
{
    public static HttpRequestMessage AddQueryParameters(
        this HttpRequestMessage request,
        IDictionary<string, string> parameters)
    {
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        // Null or empty parameters return early, so no stray '?' is appended.
        if (parameters is null || !parameters.Any())
        {
            return request;
        }

        // RequestUri must already be set; the null-forgiving operator performs no check.
        var originalUri = request.RequestUri!.ToString();
        var builder = new StringBuilder(originalUri);

        // Example: "api/items?x=1" with {"a": "b c"} becomes "api/items?x=1&a=b%20c"; without the
        // existing '?' it would be "api/items?a=b%20c".
        builder.Append(originalUri.Contains('?')
            ? '&'
            : '?');

        var first = true;

        foreach (var item in parameters)
        {
            if (!first)
            {
                builder.Append('&');
            }

            builder.Append(Uri.EscapeDataString(item.Key));
            builder.Append('=');
            builder.Append(Uri.EscapeDataString(item.Value));

            first = false;
        }

        request.RequestUri = new Uri(
            builder.ToString(),
            request.RequestUri.IsAbsoluteUri
                ? UriKind.Absolute
                : UriKind.Relative);

        return request;
    }
}
