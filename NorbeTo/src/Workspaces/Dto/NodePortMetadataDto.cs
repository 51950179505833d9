/*
 * Property bag for one port's metadata: type, category, key, untyped value, icon, connection
 * permissions and visibility.
 */
using NodeEditor.Wpf.Enums;

namespace NorbeTo.Workspaces.Dto;

/// <summary>
/// Common port metadata.
/// </summary>
public class NodePortMetadataDto
{
    public PortType Type { get; set; }
    public string? Category { get; set; }
    public string? Key { get; set; }
    public object? Value { get; set; }
    public NodeIcon? Icon { get; set; }
    /// <summary>
    /// Both connection permissions default to true, so a port allows linking unless it is set
    /// otherwise.
    /// </summary>
    public bool AllowConnection { get; set; } = true;
    public bool AllowDisconnection { get; set; } = true;
    public string? CustomId { get; set; }
    public bool IsHidden { get; set; }
    public NodeEditor.Wpf.Enums.PortDescription Description { get; set; }
    public bool IsConnected { get; set; }
}
