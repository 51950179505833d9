/*
 * Immutable record holding one optional reason string, null when omitted.
 */
namespace NorbeTo.Domain.Authentication;

public sealed record SignOutNotification(
    string? Reason = null
)
{
}
