/*
 * Reports the success or failure of an operation, with an error message and, for HTTP failures, an
 * optional status code and retry delay.
 */
using System;
using System.Net;

namespace NorbeTo.Core;
public class Result
{
    protected Result(bool isSuccess, string error)
    {
        Succeeded = isSuccess;
        Error = error;
    }

    public bool Succeeded { get; protected init; }
    public string Error { get; protected init; }

    // For http failures
    public HttpStatusCode? StatusCode { get; protected init; }

    public TimeSpan? RetryAfter { get; protected init; }

    public static Result Success()
    {
        return new Result(true, string.Empty);
    }

    /// <summary>
    /// Every argument is optional, so Failure() yields a failed result with an empty message and no
    /// status code or delay, just as Success stores an empty Error rather than null.
    /// </summary>
    public static Result Failure(string error = "", HttpStatusCode? statusCode = null, TimeSpan? retryAfter = null)
    {
        return new Result(false, error)
        {
            StatusCode = statusCode,
            RetryAfter = retryAfter
        };
    }
}
