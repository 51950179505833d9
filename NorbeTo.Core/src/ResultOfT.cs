using System;
using System.Net;

namespace NorbeTo.Core;

/// <summary>
/// A Result that carries a value on success. Value is default on failure.
/// </summary>
public class Result<T> : Result
{
    protected Result(bool isSuccess, string error, T value) : base(isSuccess, error)
    {
        Value = value;
    }

    public T Value { get; }

    public static Result<T> Success(T value)
    {
        return new Result<T>(true, string.Empty, value);
    }

    public static new Result<T> Failure(string error = "", HttpStatusCode? httpStatusCode = null, TimeSpan? retryAfter = null)
    {
        return new Result<T>(false, error, default!)
        {
            StatusCode = httpStatusCode,
            RetryAfter = retryAfter
        };
    }
}
