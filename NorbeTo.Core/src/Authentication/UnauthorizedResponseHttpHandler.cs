/*
 * Passes every request on unchanged. When the response is 401 Unauthorized, it broadcasts an
 * HttpRequestUnauthorizedMessage carrying the request through the default weak-reference
 * messenger, and still returns the response to the caller.
 */
using System.Net;
using CommunityToolkit.Mvvm.Messaging;
using NorbeTo.Core.Messages;

namespace NorbeTo.Core.Authentication;

public class UnauthorizedResponseHttpHandler : DelegatingHandler
{
    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        var response = await base.SendAsync(request, cancellationToken);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            WeakReferenceMessenger.Default.Send(new HttpRequestUnauthorizedMessage(request));
        }

        return response;
    }
}
