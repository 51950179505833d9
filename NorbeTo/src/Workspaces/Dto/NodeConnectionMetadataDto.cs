using NodeEditor.Wpf.Enums;

namespace NorbeTo.Workspaces.Dto;

/// <summary>
/// Connection metadata stored with each project edge.
/// </summary>
public class NodeConnectionMetadataDto
{
    /// <summary>
    /// Gets or sets a value indicating whether the connection is hidden.
    /// </summary>
    public bool IsHidden { get; set; }

    /// <summary>
    /// Gets or sets the connection visual style.
    /// </summary>
    public ConnectionVisualStyle VisualStyle { get; set; }
}
