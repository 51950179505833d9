namespace NorbeTo.Core.Messages;

/// <summary>
/// A server request was answered 401 Unauthorized; Request is the request that was refused.
/// </summary>
public sealed class HttpRequestUnauthorizedMessage(HttpRequestMessage request)
{
    public HttpRequestMessage Request { get; } = request;
}
