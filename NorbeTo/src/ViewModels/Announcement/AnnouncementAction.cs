/*
 * Pairs a required text with a required delegate, plus two optional flags that default to false.
 */
namespace NorbeTo.ViewModels.Announcement;

public sealed class AnnouncementAction
{
    public required string Text { get; init; }
    public required Action Execute { get; init; }
    public bool CloseWindowOnExecute { get; init; }
    public bool IsPrimary { get; init; }
}
