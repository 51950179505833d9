/*
 * Gives typed server clients one way to call HTTP endpoints and turn most outcomes into a Result
 * instead of an exception. Each send method builds a request with a JSON body, query parameters or
 * a multipart form. It sends the request through the named HttpClient and passes the response to
 * ProcessResponse. ProcessResponse maps success to data and maps 400, 409, 401 and other statuses
 * to failures that carry the status code and any Retry-After delay. Network failures become
 * NetworkUnavailable unless a subclass turns on PropagateNetworkErrors, an
 * OperationCanceledException not classed as a network failure is rethrown, and any other exception
 * is logged and becomes GenericError.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using NorbeTo.Core.Extensions;
using NorbeTo.Core.ExternalClients.Json;
using NorbeTo.Core.ExternalClients.Multipart;
using NorbeTo.Core.Net;

namespace NorbeTo.Core.ExternalClients;

/// <summary>
/// Subclasses pass a client name to the constructor and expose endpoint methods that call the
/// protected send helpers.
/// </summary>
public abstract class HttpClientBase
{
    /// <summary>
    /// Every request body and response in the class uses these options. Web defaults write
    /// camelCase property names and match names case-insensitively on read, and
    /// UnknownEnumJsonConverter is added to them.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        Converters =
        {
            new UnknownEnumJsonConverter()
        }
    };

    /// <summary>
    /// This is the second error-body shape ReadErrorMessageAsync tries, after ErrorResponse. The
    /// JSON names below are matched when the body is read.
    /// </summary>
    private sealed class ValidationProblemDetailsDto
    {
        [JsonPropertyName("message")]
        public string? Message { get; set; }

        [JsonPropertyName("errorCode")]
        public string? ErrorCode { get; set; }

        [JsonPropertyName("title")]
        public string? Title { get; set; }

        [JsonPropertyName("detail")]
        public string? Detail { get; set; }

        [JsonPropertyName("status")]
        public int? Status { get; set; }

        [JsonPropertyName("errors")]
        public Dictionary<string, string[]>? Errors { get; set; }
    }

    private readonly ILogger _logger;
    /// <summary>
    /// The client is created once per instance from the factory by name, so its base address and
    /// handlers come from that named registration. It is public, so code outside the class can
    /// reach it directly.
    /// </summary>
    public readonly HttpClient HttpClient;
    protected HttpClientBase(
        ILoggerFactory loggerFactory,
        IHttpClientFactory httpClientFactory,
        string httpClientName)
    {
        ArgumentNullException.ThrowIfNull(loggerFactory);
        ArgumentNullException.ThrowIfNull(httpClientFactory);
        ArgumentException.ThrowIfNullOrEmpty(httpClientName);
        // GetType() makes the log category the concrete subclass rather than HttpClientBase.
        _logger = loggerFactory.CreateLogger(GetType());
        HttpClient = httpClientFactory.CreateClient(httpClientName);
    }

    protected ILogger Logger => _logger;

    /// <summary>
    /// When false, a network failure is logged and returned as NetworkUnavailable. An override
    /// returning true makes each catch rethrow the original exception to the caller.
    /// </summary>
    protected virtual bool PropagateNetworkErrors => false;

    /// <summary>
    /// Sends an optional JSON body and deserializes a JSON reply into T. The request and response
    /// are disposed only when the method returns, which is after ProcessResponse has read the body.
    /// </summary>
    protected async Task<Result<T>> SendAsync<T>(
        HttpMethod method,
        string url,
        object? content = null,
        CancellationToken cancellationToken = default)
        where T : class
    {
        try
        {
            using HttpRequestMessage request = new(method, url);
            // With null content the request has no body, which the GET and DELETE wrappers depend
            // on.
            if (content != null)
            {
                request.Content = new StringContent(
                    JsonSerializer.Serialize(content, SerializerOptions),
                    Encoding.UTF8,
                    "application/json");
            }

            using HttpResponseMessage response = await HttpClient.SendAsync(request, cancellationToken);
            return await ProcessResponse<T>(response, cancellationToken);
        }
        catch (Exception ex) when (NetworkFailure.IsNetworkFailure(ex, cancellationToken))
        {
            // A bare throw keeps the original exception and stack trace.
            if (PropagateNetworkErrors) throw;

            _logger.LogWarning(
                ex,
                "API connection unavailable for {Host}",
                HttpClient.BaseAddress?.Host);
            return Result<T>.Failure(ErrorDescriptor.NetworkUnavailable);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The filter above excludes OperationCanceledException, so a cancelled call throws
            // instead of returning a failure. Every other exception is logged with the URL.
            _logger.LogError(ex, "Request to {Url} failed", url);
            return Result<T>.Failure(ErrorDescriptor.GenericError);
        }
    }

    /// <summary>
    /// Follows the same flow as SendAsync&lt;T&gt; but has no body. queryParams, when given, are
    /// added through the AddQueryParameters extension, and the caller still picks the HTTP method.
    /// </summary>
    protected async Task<Result<T>> GetAsync<T>(
        HttpMethod method,
        string url,
        Dictionary<string, string>? queryParams = null,
        CancellationToken cancellationToken = default)
        where T : class
    {
        try
        {
            HttpRequestMessage request = new(method, url);

            if (queryParams != null)
            {
                request.AddQueryParameters(queryParams);
            }

            HttpResponseMessage response = await HttpClient.SendAsync(request, cancellationToken);

            return await ProcessResponse<T>(response, cancellationToken);
        }
        catch (Exception ex) when (NetworkFailure.IsNetworkFailure(ex, cancellationToken))
        {
            if (PropagateNetworkErrors) throw;

            _logger.LogWarning(
                ex,
                "API connection unavailable for {Host}",
                HttpClient.BaseAddress?.Host);
            return Result<T>.Failure(ErrorDescriptor.NetworkUnavailable);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Request to {Url} failed", url);
            return Result<T>.Failure(ErrorDescriptor.GenericError);
        }
    }

    /// <summary>
    /// Variant for calls whose reply body is not needed: any 2xx yields an empty success, and the
    /// body is read only on 400 or 409.
    /// </summary>
    protected async Task<Result> SendAsync(
        HttpMethod method,
        string url,
        object? content = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            HttpRequestMessage request = new(method, url);
            if (content != null)
            {
                request.Content = new StringContent(
                    JsonSerializer.Serialize(content, SerializerOptions),
                    Encoding.UTF8,
                    "application/json");
            }

            HttpResponseMessage response = await HttpClient.SendAsync(request, cancellationToken);
            return await ProcessResponse(response, cancellationToken);
        }
        catch (Exception ex) when (NetworkFailure.IsNetworkFailure(ex, cancellationToken))
        {
            if (PropagateNetworkErrors) throw;

            _logger.LogWarning(
                ex,
                "API connection unavailable for {Host}",
                HttpClient.BaseAddress?.Host);
            return Result.Failure(ErrorDescriptor.NetworkUnavailable);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Request to {Url} failed", url);
            return Result.Failure(ErrorDescriptor.GenericError);
        }
    }

    /// <summary>
    /// Sends a multipart/form-data request built from a form model.
    /// </summary>
    protected async Task<Result> SendFormAsync(
        HttpMethod method,
        string url,
        object formModel,
        CancellationToken cancellationToken = default)
    {
        // These checks sit outside the try, so a null method or model, or an empty URL, throws to
        // the caller instead of becoming a failed Result.
        ArgumentNullException.ThrowIfNull(method);
        ArgumentException.ThrowIfNullOrEmpty(url);
        ArgumentNullException.ThrowIfNull(formModel);

        try
        {
            using MultipartFormDataRequest multipart = MultipartFormDataBuilder.Build(formModel);

            using HttpRequestMessage request = new(method, url) { Content = multipart.Content };

            HttpResponseMessage response = await HttpClient.SendAsync(request, cancellationToken);
            return await ProcessResponse(response, cancellationToken);
        }
        catch (Exception ex) when (NetworkFailure.IsNetworkFailure(ex, cancellationToken))
        {
            if (PropagateNetworkErrors) throw;

            _logger.LogWarning(
                ex,
                "API connection unavailable for {Host}",
                HttpClient.BaseAddress?.Host);
            return Result.Failure(ErrorDescriptor.NetworkUnavailable);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Handled the same way as the JSON senders, with a log message marking it as a form
            // request.
            _logger.LogError(ex, "Form request to {Url} failed", url);
            return Result.Failure(ErrorDescriptor.GenericError);
        }
    }

    /// <summary>
    /// Sends a multipart/form-data request built from a form model and returns a typed JSON body. An optional
    /// size guard rejects oversized bodies before they are sent.
    /// </summary>
    protected async Task<Result<T>> SendFormAsync<T>(
        HttpMethod method,
        string url,
        object formModel,
        CancellationToken cancellationToken = default,
        long? maxContentLength = null)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(method);
        ArgumentException.ThrowIfNullOrEmpty(url);
        ArgumentNullException.ThrowIfNull(formModel);

        try
        {
            using MultipartFormDataRequest multipart = MultipartFormDataBuilder.Build(formModel);

            // Compares the computed Content-Length with the limit. For example, a limit of
            // 10_000_000 and content of 12_000_000 returns 413 without any network call. If the
            // length is unknown (null), the lifted comparison is false and the body is sent.
            if (maxContentLength.HasValue && multipart.Content.Headers.ContentLength > maxContentLength.Value)
            {
                return Result<T>.Failure(
                    "The multipart request exceeds the upload limit.",
                    httpStatusCode: System.Net.HttpStatusCode.RequestEntityTooLarge);
            }

            using HttpRequestMessage request = new(method, url)
            {
                Content = multipart.Content
            };

            using HttpResponseMessage response = await HttpClient.SendAsync(request, cancellationToken);
            return await ProcessResponse<T>(response, cancellationToken);
        }
        catch (Exception ex) when (NetworkFailure.IsNetworkFailure(ex, cancellationToken))
        {
            if (PropagateNetworkErrors) throw;

            _logger.LogWarning(
                ex,
                "API connection unavailable for {Host}",
                HttpClient.BaseAddress?.Host);
            return Result<T>.Failure(ErrorDescriptor.NetworkUnavailable);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Form request to {Url} failed", url);
            return Result<T>.Failure(ErrorDescriptor.GenericError);
        }
    }

    /// <summary>
    /// Maps a response to Result&lt;T&gt; by status. A 2xx reply deserializes the body, 400 and 409
    /// read a server message, 401 gets the fixed unauthorized error, and anything else gets
    /// GenericError. Every failure keeps the status code and the Retry-After delay. The method is
    /// protected static, so subclasses can reuse it on responses they obtain themselves.
    /// </summary>
    protected static async Task<Result<T>> ProcessResponse<T>(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
        where T : class
    {
        if (response.IsSuccessStatusCode)
        {
            T? data = await response.Content.ReadFromJsonAsync<T>(SerializerOptions, cancellationToken);
            // A null deserialization result, such as a JSON body of null, is treated as a failure
            // rather than a success with no data.
            return data == null
                ? Result<T>.Failure("The server returned an empty response.")
                : Result<T>.Success(data);
        }

        // Only these two statuses have their body read for a message. If ReadErrorMessageAsync
        // returns null because the body is blank, GenericError is used instead.
        if (response.StatusCode is System.Net.HttpStatusCode.BadRequest or System.Net.HttpStatusCode.Conflict)
        {
            return Result<T>.Failure(
                await ReadErrorMessageAsync(response, cancellationToken) ?? ErrorDescriptor.GenericError,
                response.StatusCode,
                GetRetryAfter(response));
        }

        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            return Result<T>.Failure(ErrorDescriptor.RequestUnauthorized, response.StatusCode, GetRetryAfter(response));
        }

        // This covers 403, 404, 429, 5xx and any other non-success status. The Retry-After delay
        // is still attached, so callers can wait before retrying a 429 or 503.
        return Result<T>.Failure(ErrorDescriptor.GenericError, response.StatusCode, GetRetryAfter(response));
    }

    /// <summary>
    /// Uses the same status mapping as the generic overload but never reads a success body.
    /// </summary>
    private static async Task<Result> ProcessResponse(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return Result.Success();
        }

        if (response.StatusCode is System.Net.HttpStatusCode.BadRequest or System.Net.HttpStatusCode.Conflict)
        {
            return Result.Failure(
                await ReadErrorMessageAsync(response, cancellationToken) ?? ErrorDescriptor.GenericError,
                response.StatusCode,
                GetRetryAfter(response));
        }

        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            return Result.Failure(ErrorDescriptor.RequestUnauthorized, response.StatusCode, GetRetryAfter(response));
        }

        return Result.Failure(ErrorDescriptor.GenericError, response.StatusCode, GetRetryAfter(response));
    }

    /// <summary>
    /// Prefers the relative form, so Retry-After: 120 gives 2 minutes. An absolute date gives that
    /// date minus the current UTC time: a date 30 seconds ahead gives about 30 seconds, and a past
    /// date gives a negative span. Without the header the result is null.
    /// </summary>
    private static TimeSpan? GetRetryAfter(HttpResponseMessage response)
    {
        return response.Headers.RetryAfter?.Delta
            ?? (response.Headers.RetryAfter?.Date is { } retryAfterDate
                ? retryAfterDate - DateTimeOffset.UtcNow
                : null);
    }

    /// <summary>
    /// Tries body shapes in order and returns the first non-blank message: ErrorResponse.Error,
    /// then the problem-details fields, then the raw body. A JsonException from either parse is
    /// swallowed so the next shape is tried, which means plain text comes back unchanged.
    /// </summary>
    private static async Task<string?> ReadErrorMessageAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        string body = await response.Content.ReadAsStringAsync(cancellationToken);
        // Returns null rather than an empty string, so ProcessResponse falls back to GenericError.
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        try
        {
            string? message = JsonSerializer
                .Deserialize<Server.ErrorResponse>(body, SerializerOptions)?
                .Error?
                .ToString();

            // A JSON object without an error property deserializes with Error null and falls
            // through to the problem-details parse.
            if (!string.IsNullOrWhiteSpace(message))
            {
                return message;
            }
        }
        catch (JsonException)
        {
        }

        try
        {
            ValidationProblemDetailsDto? problemDetails =
                JsonSerializer.Deserialize<ValidationProblemDetailsDto>(body, SerializerOptions);

            if (!string.IsNullOrWhiteSpace(problemDetails?.Message))
            {
                // {"errorCode":"E42","message":"Bad input"} yields "E42: Bad input", while a body
                // without errorCode yields just "Bad input".
                return string.IsNullOrWhiteSpace(problemDetails.ErrorCode)
                    ? problemDetails.Message
                    : $"{problemDetails.ErrorCode}: {problemDetails.Message}";
            }

            if (problemDetails?.Errors is { Count: > 0 } errors)
            {
                // Produces one line per message. {"errors":{"Name":["Required","Too long"]}}
                // yields "Name: Required" and "Name: Too long", joined by the platform newline.
                var flattened = errors.SelectMany(kvp => kvp.Value.Select(v => $"{kvp.Key}: {v}")).ToList();
                return string.Join(Environment.NewLine, flattened);
            }

            // detail, and after it title, are used only when message and errors gave nothing.
            if (!string.IsNullOrWhiteSpace(problemDetails?.Detail))
            {
                return problemDetails.Detail;
            }

            if (!string.IsNullOrWhiteSpace(problemDetails?.Title))
            {
                return problemDetails.Title;
            }
        }
        catch (JsonException)
        {
        }

        // Non-JSON text, or JSON matching neither shape, is returned verbatim as the message.
        return body;
    }
}
/// <summary>
/// Snapshot of an upload's progress, whose percentage is computed once in the constructor.
/// </summary>
public class UploadProgress
{
    public UploadProgress(long bytesTransfered, long? totalBytes)
    {
        BytesTransfered = bytesTransfered;
        TotalBytes = totalBytes;

        if (totalBytes.HasValue)
        {
            // Uses float division and then truncates: 512 of 2048 gives 25, and 1023 of 2048 gives
            // 49 (49.95 truncated). Without a total, ProgressPercentage stays 0.
            ProgressPercentage = (int)((float)bytesTransfered / totalBytes.Value * 100);
        }
    }

    public long BytesTransfered { get; private set; }

    public int ProgressPercentage { get; private set; }

    public long? TotalBytes { get; private set; }

    public override string ToString()
    {
        // A null total prints as empty, for example "0% (1024 / )".
        return $"{ProgressPercentage}% ({BytesTransfered} / {TotalBytes})";
    }
}
