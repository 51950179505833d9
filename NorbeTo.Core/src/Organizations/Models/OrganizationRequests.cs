using NorbeTo.Domain.Organizations;

namespace NorbeTo.Core.Organizations.Models;

public class CreateOrganizationRequest
{
    public required string Name { get; init; }
    public OrganizationType Type { get; init; }
}

public class InviteMemberRequest
{
    public required string UserEmail { get; init; }
    public OrganizationMemberRole Role { get; init; }
}

/// <summary>
/// The amount of credits to allocate to or deduct from a member.
/// </summary>
public class UpdateUserCreditsRequest
{
    public decimal Amount { get; init; }
}
