/*
 * Property bag for one node's typed metadata: kind, labels, icons, colour, media kind, geometry,
 * size limits, stacking order and grouping behaviour, with non-default initial values for colour,
 * media kind, size limits and group movement.
 */
using NodeEditor.Enums;
using NodeEditor.Wpf.Enums;
using NorbeTo.Domain;

namespace NorbeTo.Workspaces.Dto;

/// <summary>
/// Complete typed node metadata stored with each project node.
/// </summary>
public class NodeMetadataDto
{
    /// <summary>
    /// Legacy conversion fills the matching nodeKind key with media, dummyMedia or group.
    /// </summary>
    public string NodeKind { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string? Subname { get; set; }
    public string? Info { get; set; }
    public string? InnerText { get; set; }
    public string? ImageUrl { get; set; }
    public bool IsProcessing { get; set; }
    public NodeIcon TopIcon { get; set; }
    public NodeIcon CenterIcon { get; set; }
    /// <summary>
    /// Default dark fill; legacy conversion also replaces white colours with this value.
    /// </summary>
    public string ColorHex { get; set; } = "#252525";
    public MediaKind MediaKind { get; set; } = MediaKind.Unknown;
    public NodeBorderEffect BorderEffect { get; set; }
    public DateTime CreatedAt { get; set; }
    public bool IsHidden { get; set; }
    public bool CanResize { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double MinWidth { get; set; } = 30;
    public double MinHeight { get; set; } = 30;
    public double MaxWidth { get; set; } = 600;
    public double MaxHeight { get; set; } = 600;
    public int ZIndex { get; set; }
    public bool MoveChildrenWithGroup { get; set; } = true;
}
