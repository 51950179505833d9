using NorbeTo.Domain.Organizations;

namespace NorbeTo.Core.Organizations.Models;

public class CreateOrganizationResponse
{
    public Guid Id { get; init; }
}

public class OrganizationMemberResponse
{
    public Guid OrganizationId { get; init; }
    public string UserId { get; init; } = string.Empty;
    public string UserEmail { get; init; } = string.Empty;
    /// <summary>
    /// Nullable here, while the member details and the user's membership always carry a role.
    /// </summary>
    public OrganizationMemberRole? Role { get; init; }
    public decimal Credits { get; init; }
    public DateTime? LastActive { get; init; }
    public string? Comment { get; init; }
}

public class OrganizationMemberDetailsResponse
{
    public Guid OrganizationId { get; init; }
    public string UserId { get; init; } = string.Empty;
    public string UserEmail { get; init; } = string.Empty;
    public OrganizationMemberRole Role { get; init; }
    public decimal Credits { get; init; }
    public decimal TotalAllocatedCredits { get; init; }
    /// <summary>
    /// Empty by default, so a response without this field still gives an empty list, never null.
    /// </summary>
    public IReadOnlyList<WeeklyInferenceAttemptSummaryResponse> WeeklyInferenceAttemptSummary { get; init; } = [];
}

/// <summary>
/// An invitation of the current user to an organization, or one the organization has sent.
/// </summary>
public class OrganizationInvitationResponse
{
    public Guid Id { get; init; }
    public Guid OrganizationId { get; init; }
}

/// <summary>
/// The current user's membership of an organization.
/// </summary>
public class UserOrganizationMemberResponse
{
    public Guid OrganizationId { get; init; }
    public string UserId { get; init; } = string.Empty;
    public OrganizationMemberRole Role { get; init; }
    public string OrganizationName { get; init; } = string.Empty;
    public OrganizationType OrganizationType { get; init; }
    public DateTime JoinedAt { get; init; }
}

public class RemoveMemberResponse
{
    /// <summary>
    /// The member's credits returned to the organization.
    /// </summary>
    public decimal CreditsRecovered { get; init; }
    public decimal OrganizationBalance { get; init; }
}

public class UpdateUserCreditsResponse
{
    /// <summary>
    /// Both balances as they stand after the update: the member's and the organization's.
    /// </summary>
    public decimal AmountAfterUpdate { get; init; }
    public decimal OrganizationAmountAfterUpdate { get; init; }
}

public class OrganizationCreditTransactionResponse
{
    public CreditTransactionType TransactionType { get; init; }
    public decimal Amount { get; init; }
    public DateTime CreatedAt { get; init; }
    public string PerformedByUserId { get; init; } = string.Empty;
    /// <summary>
    /// Only the performing user's id is always a string; the emails and the recipient may be null.
    /// </summary>
    public string? PerformedByUserEmail { get; init; }
    public string? RecipientUserId { get; init; }
    public string? RecipientUserEmail { get; init; }
}

public class AdminDashboardData
{
    public int TotalMembers { get; init; }
    public decimal Credits { get; init; }
    public int PendingInvitations { get; init; }
    /// <summary>
    /// Empty lists and a zeroed usage object by default, so a response without these fields never
    /// leaves them null.
    /// </summary>
    public IReadOnlyList<TopCreditUserSummaryResponse> TopCreditUsers { get; init; } = [];
    public MonthlyCreditUsageResponse MonthlyCreditUsage { get; init; } = new();
    public IReadOnlyList<WeeklyInferenceAttemptSummaryResponse> WeeklyInferenceAttemptSummary { get; init; } = [];
}

public class TopCreditUserSummaryResponse
{
    public string UserEmail { get; init; } = string.Empty;
    public decimal AllocatedCredits { get; init; }
    public decimal UsedCredits { get; init; }
    public decimal UsagePercentage { get; init; }
}

public class MonthlyCreditUsageResponse
{
    public decimal DailyUsageCurrentMonth { get; init; }
    /// <summary>
    /// Percent change against the previous month; null when there is nothing to compare with.
    /// </summary>
    public decimal? PreviousMonthDelta { get; init; }
}

public class WeeklyInferenceAttemptSummaryResponse
{
    public DateTime WeekStartDate { get; init; }
    public decimal CreditsSpent { get; init; }
}
