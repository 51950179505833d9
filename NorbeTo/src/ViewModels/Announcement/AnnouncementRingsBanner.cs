namespace NorbeTo.ViewModels.Announcement;

/// <summary>
/// Represents the rings-style banner shown at the top of an announcement page,
/// used when an offer is counted in days rather than as a discount.
/// </summary>
public sealed class AnnouncementRingsBanner
{
    /// <summary>
    /// Gets the headline value, for example "10".
    /// </summary>
    public required string Value { get; init; }

    /// <summary>
    /// Gets the caption under the headline value, for example "days free".
    /// </summary>
    public required string Caption { get; init; }

    /// <summary>
    /// Gets the chip text describing what the number refers to.
    /// </summary>
    public required string ChipText { get; init; }
}
