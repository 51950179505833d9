using NorbeTo.Services.Pdf;

namespace NorbeTo.Services.Pdf;
/// <summary>
/// Represents title page model.
/// </summary>
public class TitlePageModel(string title, string subtitle, string author)
{
    /// <summary>
    /// Gets the title.
    /// </summary>
    public string Title { get; } = title;
    /// <summary>
    /// Gets the subtitle.
    /// </summary>
    public string Subtitle { get; } = subtitle;
    /// <summary>
    /// Gets the author.
    /// </summary>
    public string Author { get; } = author;
}
