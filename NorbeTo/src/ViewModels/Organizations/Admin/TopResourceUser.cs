/*
 * Row model for a top credit consumer, built from a server summary by FromResponse, that adds
 * display strings for an avatar letter and the allocated credits.
 */
using NorbeTo.Core.Organizations.Models;

namespace NorbeTo.ViewModels.Organizations.Admin;

public record TopResourceUser
{
    public required string UserEmail { get; init; }
    public required decimal AllocatedCredits { get; init; }
    public required decimal UsedCredits { get; init; }
    public required decimal UsagePercentage { get; init; }

    /// <summary>
    /// Takes only the first character of the email, so an empty email throws; an email starting
    /// with 'j' gives 'J'.
    /// </summary>
    public string Initials => UserEmail[0].ToString().ToUpper();
    public string CreditsFormatted => $"{AllocatedCredits:N0} credits";
    public string? Color { get; set; }

    public static TopResourceUser FromResponse(TopCreditUserSummaryResponse response)
    {
        return new TopResourceUser
        {
            UserEmail = response.UserEmail,
            AllocatedCredits = response.AllocatedCredits,
            UsagePercentage = response.UsagePercentage,
            UsedCredits = response.UsedCredits
        };
    }
}
