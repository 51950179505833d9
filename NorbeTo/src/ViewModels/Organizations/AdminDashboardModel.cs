/*
 * Turns an AdminDashboardData response into a bindable view model for the organization admin
 * dashboard. FromResponse copies the member, invitation and credit figures and the monthly usage
 * numbers. It builds one chart X axis whose labels are week start dates, plus a credits-spent
 * array in the same order, and maps each top credit user. It then gives those users palette colors
 * by position. Fields are observable, so bound views refresh when a property is set.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using LiveChartsCore.SkiaSharpView;
using NorbeTo.Core.Organizations.Models;
using NorbeTo.ViewModels.Organizations.Admin;


namespace NorbeTo.ViewModels.Organizations;


public partial class AdminDashboardModel : ObservableObject
{
    private static readonly string[] TopResourceUserColors = ["#00D0EA", "#A855F7", "#F97316", "#e8006c"];

    [ObservableProperty]
    private decimal organizationCredits;

    [ObservableProperty]
    private int pendingInvitations;

    [ObservableProperty]
    private int totalMembers;

    [ObservableProperty]
    private decimal dailyUsageCurrentMonth;

    [ObservableProperty]
    private decimal? previousMonthDelta;

    /// <summary>
    /// Empty when no delta is known; otherwise the sign picks the arrow and the magnitude prints
    /// with at most one decimal, e.g. 12.34 gives "↑ 12.3% from last month", -5 gives "↓ 5% from
    /// last month" and 0 gives the no-change text.
    /// </summary>
    public string PreviousMonthDeltaFormatted
        => PreviousMonthDelta is null
            ? string.Empty
            : PreviousMonthDelta > 0 ? $"↑ {PreviousMonthDelta:0.#}% from last month"
                : PreviousMonthDelta < 0 ? $"↓ {Math.Abs(PreviousMonthDelta.Value):0.#}% from last month"
                    : "No change from last month";

    [ObservableProperty]
    private Axis[] weeklyUsageXAxes = [];

    [ObservableProperty]
    private decimal[] weeklyUsageValues = [];

    [ObservableProperty]
    private TopResourceUser[] topResourceUsers = [];


    public static AdminDashboardModel FromResponse(AdminDashboardData data)
    {
        var vm = new AdminDashboardModel
        {
            OrganizationCredits = data.Credits,
            PendingInvitations = data.PendingInvitations,
            TotalMembers = data.TotalMembers,

            WeeklyUsageXAxes =
            [
                new Axis
                {
                    // Labels and WeeklyUsageValues are both projected from the same summary in the
                    // same order, so label i belongs to value i; "MMM dd" uses the current
                    // culture.
                    Labels = data.WeeklyInferenceAttemptSummary
                                 .Select(e => e.WeekStartDate.ToString("MMM dd"))
                                 .ToList()
                }
            ],
            WeeklyUsageValues = data.WeeklyInferenceAttemptSummary
                                 .Select(e => e.CreditsSpent)
                                 .ToArray(),

            DailyUsageCurrentMonth = data.MonthlyCreditUsage.DailyUsageCurrentMonth,
            PreviousMonthDelta = data.MonthlyCreditUsage.PreviousMonthDelta,

            TopResourceUsers = data.TopCreditUsers
                                    .Select(TopResourceUser.FromResponse)
                                    .ToArray(),
        };

        for (int i = 0; i < vm.TopResourceUsers.Length; i++)
        {
            // Colors cycle through the four entries, so with six users the fifth and sixth reuse
            // the first and second colors.
            int colorIndex = i % TopResourceUserColors.Length;
            vm.TopResourceUsers[i].Color = TopResourceUserColors[colorIndex];
        }


        return vm;
    }
}
