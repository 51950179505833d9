// ReSharper disable once CheckNamespace

namespace NorbeTo.Domain.Organizations;

/// <summary>
/// Members are numbered by position from 0, so reordering changes their integer values.
/// </summary>
public enum OrganizationErrorCode
{
    OrganizationNotFound,
    Unauthorized,
    UserNotFound,
    MemberAlreadyExists,
    InsufficientCredits,
    InvalidInvitationToken,
    InvitationExpired,
    InvitationAlreadyAccepted
}
