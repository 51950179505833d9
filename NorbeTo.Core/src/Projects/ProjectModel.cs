namespace NorbeTo.Core.Projects;

/// <summary>
/// A project file on disk as listed among recent projects and examples.
/// </summary>
public class ProjectModel
{
    public string FilePath { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string? Subname { get; set; }

    public string? CoverUrl { get; set; }

    /// <summary>
    /// When the file was last saved, in local time; null when unknown.
    /// </summary>
    public DateTime? SavedAtLocal { get; set; }
}
