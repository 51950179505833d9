namespace NorbeTo.Core.Workspaces;

/// <summary>
/// A node-editor project as it is saved to disk or to the cloud: its nodes, ports and connections
/// with their metadata, plus the project's own details.
/// </summary>
public class ProjectDefinition
{
    /// <summary>
    /// Where a project was opened from or is saved to.
    /// </summary>
    public enum ProjectSource
    {
        Local,
        Cloud
    }

    public Guid Id { get; set; }

    public string? Name { get; set; }

    public string? CoverUrl { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }

    /// <summary>
    /// The version of the app that saved the project.
    /// </summary>
    public string AppVersion { get; set; } = "unknown";

    /// <summary>
    /// Null for a project that has been saved nowhere yet.
    /// </summary>
    public ProjectSource? Source { get; set; }

    public List<NodeDto> Nodes { get; set; } = new();

    public List<NodePortDto> Ports { get; set; } = new();

    public List<NodeConnectionDto> Connections { get; set; } = new();
}
