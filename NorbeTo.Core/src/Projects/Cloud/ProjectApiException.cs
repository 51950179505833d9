using System.Net;

namespace NorbeTo.Core.Projects.Cloud;

/// <summary>
/// The server refused a cloud project request with this status code.
/// </summary>
public class ProjectApiException : Exception
{
    public ProjectApiException(HttpStatusCode statusCode, TimeSpan? retryAfter = null)
        : base($"The cloud project request failed ({(int)statusCode} {statusCode}).")
    {
        StatusCode = statusCode;
        RetryAfter = retryAfter;
    }

    public HttpStatusCode StatusCode { get; }

    public TimeSpan? RetryAfter { get; }
}

/// <summary>
/// The server refused a save or rename because the cloud copy has a newer version (409).
/// </summary>
public sealed class ProjectVersionConflictException(TimeSpan? retryAfter = null)
    : ProjectApiException(HttpStatusCode.Conflict, retryAfter);
