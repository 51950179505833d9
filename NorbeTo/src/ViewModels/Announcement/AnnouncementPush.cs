namespace NorbeTo.ViewModels.Announcement;

/// <summary>
/// Represents a promotional continuation shown below an announcement page,
/// such as inviting the user to look at our YouTube channel.
/// </summary>
public sealed class AnnouncementPush
{
    /// <summary>
    /// Gets the leading text, rendered bold.
    /// </summary>
    public required string Lead { get; init; }

    /// <summary>
    /// Gets the supporting text.
    /// </summary>
    public required string Text { get; init; }

    /// <summary>
    /// Gets the link text.
    /// </summary>
    public required string LinkText { get; init; }

    /// <summary>
    /// Gets the link URL.
    /// </summary>
    public required string LinkUrl { get; init; }
}
