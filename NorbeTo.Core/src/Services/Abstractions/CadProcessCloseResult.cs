/*
 * Whether a CAD process was closed or the request was cancelled.
 */
namespace NorbeTo.Core.Services.Abstractions;

public enum CadProcessCloseResult
{
    Closed,
    Cancelled
}
