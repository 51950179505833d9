namespace NorbeTo.Core.Workspaces;

/// <summary>
/// A node: its metadata envelope (kind, position, presentation) and its payload, both as JSON.
/// </summary>
public class NodeDto
{
    public Guid Id { get; set; }

    public string MetadataJson { get; set; } = string.Empty;

    public string PayloadJson { get; set; } = string.Empty;
}

/// <summary>
/// A port of a node, with its metadata envelope as JSON.
/// </summary>
public class NodePortDto
{
    public Guid Id { get; set; }

    public Guid NodeId { get; set; }

    public string MetadataJson { get; set; } = string.Empty;
}

/// <summary>
/// A connection from a port of one node to a port of another, with its metadata envelope as JSON.
/// </summary>
public class NodeConnectionDto
{
    public Guid Id { get; set; }

    public Guid StartNodeId { get; set; }

    public Guid StartPortId { get; set; }

    public Guid EndNodeId { get; set; }

    public Guid EndPortId { get; set; }

    public string MetadataJson { get; set; } = string.Empty;
}
