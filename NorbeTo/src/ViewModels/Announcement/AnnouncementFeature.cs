/*
 * Holds a title and description, both defaulting to empty, and an optional icon key.
 */
namespace NorbeTo.ViewModels.Announcement;

public sealed class AnnouncementFeature
{
    public string Title { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;

    public string? IconKey { get; init; }
}
