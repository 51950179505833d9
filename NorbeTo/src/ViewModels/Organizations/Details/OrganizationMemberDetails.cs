/*
 * Holds one member's details and weekly credit usage as observable state for a chart, with
 * FromResponse mapping a server response into matching axis labels and value series.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using LiveChartsCore.SkiaSharpView;
using NorbeTo.Core.Organizations;
using NorbeTo.Core.Organizations.Models;
using NorbeTo.Domain.Organizations;

namespace NorbeTo.ViewModels.Organizations.Details;

public partial class OrganizationMemberDetails : ObservableObject
{
    public required Guid OrganizationId { get; init; }
    public required string UserId  { get; init; }
    public required string UserEmail  { get; init; }

    [ObservableProperty] private decimal _credits;
    public required OrganizationMemberRole Role { get; init; }
    public string RoleColor => Role.GetRoleColor();
    [ObservableProperty] private decimal _totalAllocatedCredits;
    /// <summary>
    /// NotNull plus the empty defaults let bindings read these arrays without null checks before
    /// FromResponse fills them.
    /// </summary>
    [ObservableProperty, NotNull] private Axis[]? _weeklyUsageXAxes = [];
    [ObservableProperty, NotNull] private decimal[]? _weeklyUsageValues = [];

    public static OrganizationMemberDetails FromResponse(OrganizationMemberDetailsResponse response)
    {
        return new OrganizationMemberDetails
        {
            OrganizationId = response.OrganizationId,
            UserId = response.UserId,
            UserEmail = response.UserEmail,
            Credits = response.Credits,
            Role = response.Role,
            TotalAllocatedCredits = response.TotalAllocatedCredits,
            WeeklyUsageXAxes =
            [
                new Axis
                {
                    // Labels and values come from the same summary sequence in the same order, so
                    // label i names the week whose spending is value i; the month-day format
                    // follows the current culture.
                    Labels = [..response.WeeklyInferenceAttemptSummary.Select(e => e.WeekStartDate.ToString("MMM dd"))]
                }
            ],
            WeeklyUsageValues = [..response.WeeklyInferenceAttemptSummary.Select(e => e.CreditsSpent)]
        };
    }
}
