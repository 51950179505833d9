/*
 * Wraps one project as a selectable startup entry, with display properties that pass the project's
 * data through or fall back to start-from-scratch text.
 */
using NorbeTo.Core.Projects;

namespace NorbeTo.ViewModels.Projects;

public sealed class StartupProjectOption
{
    public StartupProjectOption(ProjectModel project)
    {
        Project = project ?? throw new ArgumentNullException(nameof(project));
    }

    private StartupProjectOption()
    {
    }

    public ProjectModel Project { get; }

    /// <summary>
    /// A null Project marks the empty entry, which only CreateEmpty can build because the public
    /// constructor rejects null.
    /// </summary>
    public bool IsEmpty => Project is null;

    public string Name => Project?.Name ?? "Empty - Start from scratch";

    public string Description => Project is null
        ? "Continue with an empty project."
        : Project.Subname;

    public string CoverUrl => Project?.CoverUrl;

    public DateTime? SavedAtLocal => Project?.SavedAtLocal;

    public static StartupProjectOption CreateEmpty() => new();
}
