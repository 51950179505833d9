/*
 * Saving goes FromClient → ToNodeDto, ToPortDto and ToConnectionDto, each of which wraps its look
 * in a schema-stamped envelope through Write; loading goes CreateNodes → Read, CreatePort,
 * ReadPayload and CreateNode, with CreateConnection for the links. ApplyToClient drives loading
 * into the editor: with merge it first remaps every id through WithNewIds, builds the nodes once,
 * shifts them right, and hands the editor the combined or the replacement graph in one
 * UpdateGraphWithHistory call. The single JsonOptions instance serves both directions, so the
 * property names and enum strings written on save are the ones read back.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Media;
using NodeEditor.Api;
using NodeEditor.Models;
using NodeEditor.ViewModels;
using NorbeTo.Core.Workspaces;
using NorbeTo.Domain.Nodes;
using NorbeTo.Helpers.Linq;
using NorbeTo.Workspaces.Dto;

namespace NorbeTo.Workspaces;

/// <summary>
/// Turns the editor's graph into a project file and back. Each node, port and connection keeps
/// its id; its look goes into versioned metadata JSON (schema 2, the form LegacyProjectConverter
/// produces) and a media or bitmap node's payload into payload JSON.
/// </summary>
public static class ProjectMapper
{
    /// <summary>
    /// Write stamps this into every metadata envelope; Read takes only the Metadata part back out.
    /// </summary>
    private const int SchemaVersion = 2;

    /// <summary>
    /// Merged projects are placed this far to the right of their saved place.
    /// </summary>
    private const double MergeOffsetX = 300;

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading; the converter
    /// writes an enum member as its camelCase name rather than its number.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    /// <summary>
    /// Every node, every port of every node tagged with its owner's id, and every connection are
    /// copied; one node of a type ToNodeDto does not know throws NotSupportedException and stops
    /// the whole save.
    /// </summary>
    public static ProjectDefinition FromClient(EditorApi editor, Guid id, string? name, string appVersion)
    {
        // One timestamp feeds both fields, so a freshly built definition shows no edit after
        // creation.
        var now = DateTime.UtcNow;
        return new ProjectDefinition
        {
            Id = id,
            Name = name,
            AppVersion = appVersion,
            CreatedAt = now,
            UpdatedAt = now,
            CoverUrl = NodesHelper.GetLatestImage(editor),
            Nodes = editor.Nodes.Select(ToNodeDto).ToList(),
            Ports = editor.Nodes.SelectMany(node => node.Ports.Select(port => ToPortDto(node.Id, port))).ToList(),
            Connections = editor.Connections.Select(ToConnectionDto).ToList()
        };
    }

    /// <summary>
    /// Builds the nodes of the project with their ports; nothing is added to the editor.
    /// </summary>
    public static IEnumerable<NodeViewModel> CreateNodes(ProjectDefinition project)
    {
        // A lookup gives a node with no ports an empty sequence instead of a missing-key error;
        // ports whose NodeId matches no node are never read.
        var portsByNode = project.Ports.ToLookup(port => port.NodeId);
        // The method is lazy: each enumeration builds fresh view models, so callers that change
        // the nodes must materialize the sequence once.
        foreach (var dto in project.Nodes)
        {
            // Malformed metadata, or metadata that reads as null, throws here, ending the
            // enumeration at that node.
            var metadata = Read<NodeMetadataDto>(dto.MetadataJson);
            var ports = portsByNode[dto.Id].Select(CreatePort).ToList();
            // A blank PayloadJson gives the node a null payload.
            yield return CreateNode(dto.Id, metadata, ports, ReadPayload(dto.PayloadJson));
        }
    }

    public static Connection CreateConnection(NodeConnectionDto dto)
    {
        // A blank string gives a default metadata object; anything else must parse, or Read
        // throws.
        var metadata = string.IsNullOrWhiteSpace(dto.MetadataJson)
            ? new NodeConnectionMetadataDto()
            : Read<NodeConnectionMetadataDto>(dto.MetadataJson);
        return new Connection
        {
            Id = dto.Id,
            StartNodeId = dto.StartNodeId,
            StartPortId = dto.StartPortId,
            EndNodeId = dto.EndNodeId,
            EndPortId = dto.EndPortId,
            IsHidden = metadata.IsHidden,
            VisualStyle = metadata.VisualStyle
        };
    }

    /// <summary>
    /// Puts the project into the editor: it replaces the graph, or with merge joins it under new
    /// ids (so a project merged twice does not clash) and moved to the right. Returns the nodes
    /// that came from the project.
    /// </summary>
    public static Task<IReadOnlyList<NodeViewModel>> ApplyToClient(EditorApi editor, ProjectDefinition project, bool merge)
    {
        // Remapping comes before node creation so the added nodes and their ports already carry
        // the new ids.
        if (merge)
            project = WithNewIds(project);

        // ToList pins the instances; the offset below would be lost on a second enumeration of
        // CreateNodes.
        var added = CreateNodes(project).ToList();
        if (merge)
        {
            // A node saved at X = 120 lands at 420.
            foreach (var node in added)
                node.X += MergeOffsetX;
        }

        var connections = project.Connections.Select(CreateConnection).ToList();
        // With merge the editor's nodes come first and the project's are appended; without it the
        // editor is given only the project's graph.
        var nodes = merge ? editor.Nodes.Concat(added).ToList() : added;
        var allConnections = merge ? editor.Connections.Concat(connections).ToList() : connections;
        editor.UpdateGraphWithHistory(nodes, allConnections);
        editor.RefreshConnectionsVisuals(true);
        // All the work is synchronous, so an already completed task is returned.
        return Task.FromResult<IReadOnlyList<NodeViewModel>>(added);
    }

    private static NodeDto ToNodeDto(NodeViewModel node)
    {
        // The first matching arm wins, so a node matching both the dummy and the media arm is
        // saved as DummyMedia; Color.ToString gives the #AARRGGBB form, opaque red being
        // #FFFF0000, which CreateNode parses back.
        var metadata = new NodeMetadataDto
        {
            NodeKind = node switch
            {
                DummyMediaNodeViewModel => ProjectNodeKinds.DummyMedia,
                MediaNodeViewModel => ProjectNodeKinds.Media,
                BitmapNodeViewModel => ProjectNodeKinds.Bitmap,
                GroupNodeViewModel => ProjectNodeKinds.Group,
                _ => throw new NotSupportedException($"Node type '{node.GetType().Name}' cannot be saved.")
            },
            ColorHex = node.Color.Color.ToString(),
            BorderEffect = node.BorderEffect,
            CreatedAt = node.CreatedAt,
            IsHidden = node.IsHidden,
            CanResize = node.CanResize,
            Width = node.Width,
            Height = node.Height,
            X = node.X,
            Y = node.Y,
            MinWidth = node.MinWidth,
            MinHeight = node.MinHeight,
            MaxWidth = node.MaxWidth,
            MaxHeight = node.MaxHeight,
            ZIndex = node.ZIndex
        };

        // Any node matching MediaNodeViewModel gets these fields, whatever kind was recorded
        // above.
        switch (node)
        {
            case MediaNodeViewModel media:
                metadata.Name = media.Name;
                metadata.Subname = media.Subname;
                metadata.Info = media.Info;
                metadata.InnerText = media.InnerText;
                metadata.ImageUrl = media.ImageUrl;
                metadata.IsProcessing = media.IsProcessing;
                metadata.TopIcon = media.TopIcon;
                metadata.CenterIcon = media.CenterIcon;
                metadata.MediaKind = media.MediaKind;
                break;
            case BitmapNodeViewModel bitmap:
                metadata.InnerText = bitmap.InnerText;
                metadata.CenterIcon = bitmap.CenterIcon;
                break;
            case GroupNodeViewModel group:
                metadata.Name = group.Name;
                metadata.Subname = group.Subname;
                metadata.Info = group.Info;
                metadata.MoveChildrenWithGroup = group.MoveChildrenWithGroup;
                break;
        }

        // A node whose payload is not a NodePayloadBase saves an empty string, which ReadPayload
        // turns back into null.
        return new NodeDto
        {
            Id = node.Id,
            MetadataJson = Write(metadata),
            PayloadJson = node.GetNodePayload() is NodePayloadBase payload
                ? JsonSerializer.Serialize(payload, JsonOptions)
                : string.Empty
        };
    }

    /// <summary>
    /// IsConnected is stored as the port reports it and restored as stored, not worked out from the
    /// connections.
    /// </summary>
    private static NodePortDto ToPortDto(Guid nodeId, PortViewModel port) => new()
    {
        Id = port.Id,
        NodeId = nodeId,
        MetadataJson = Write(new NodePortMetadataDto
        {
            Type = port.Type,
            Category = port.Category,
            Value = port.Value,
            Icon = port.Icon,
            AllowConnection = port.AllowConnection,
            AllowDisconnection = port.AllowDisconnection,
            CustomId = port.CustomId,
            IsHidden = port.IsHidden,
            Description = port.Description,
            IsConnected = port.IsConnected
        })
    };

    /// <summary>
    /// Both ends keep their node and port ids; WithNewIds remaps all four together with the
    /// connection's own id.
    /// </summary>
    private static NodeConnectionDto ToConnectionDto(Connection connection) => new()
    {
        Id = connection.Id,
        StartNodeId = connection.StartNodeId,
        StartPortId = connection.StartPortId,
        EndNodeId = connection.EndNodeId,
        EndPortId = connection.EndPortId,
        MetadataJson = Write(new NodeConnectionMetadataDto
        {
            IsHidden = connection.IsHidden,
            VisualStyle = connection.VisualStyle
        })
    };

    private static PortViewModel CreatePort(NodePortDto dto)
    {
        // A missing Icon comes back as the icon type's default.
        var metadata = Read<NodePortMetadataDto>(dto.MetadataJson);
        return new PortViewModel(dto.Id)
        {
            Type = metadata.Type,
            Category = metadata.Category,
            Value = metadata.Value,
            Icon = metadata.Icon ?? default,
            AllowConnection = metadata.AllowConnection,
            AllowDisconnection = metadata.AllowDisconnection,
            CustomId = metadata.CustomId,
            IsHidden = metadata.IsHidden,
            Description = metadata.Description,
            IsConnected = metadata.IsConnected
        };
    }

    private static NodeViewModel CreateNode(Guid id, NodeMetadataDto m, List<PortViewModel> ports, NodePayloadBase? payload)
    {
        // The colour is parsed for every kind, Bitmap included even though its constructor gets
        // null, so an unparsable ColorHex fails any node.
        var color = new SolidColorBrush((Color)ColorConverter.ConvertFromString(m.ColorHex));
        // A kind outside these four throws, so one unknown node stops the load.
        NodeViewModel node = m.NodeKind switch
        {
            ProjectNodeKinds.Media => new MediaNodeViewModel(id, m.Name ?? string.Empty, m.Subname ?? string.Empty,
                m.Info ?? string.Empty, m.InnerText ?? string.Empty, m.Width, m.Height, m.ImageUrl ?? string.Empty, color, ports,
                m.MediaKind, m.BorderEffect, m.IsHidden, payload, m.TopIcon, m.CenterIcon, m.CanResize,
                m.MinWidth, m.MinHeight, m.MaxWidth, m.MaxHeight) { CreatedAt = m.CreatedAt },
            ProjectNodeKinds.DummyMedia => new DummyMediaNodeViewModel(id, m.Name ?? string.Empty, m.Subname ?? string.Empty,
                m.Info ?? string.Empty, m.InnerText ?? string.Empty, m.Width, m.Height, m.ImageUrl ?? string.Empty, color, ports,
                m.BorderEffect, m.IsHidden, payload, m.TopIcon, m.CenterIcon, m.CanResize,
                m.MinWidth, m.MinHeight, m.MaxWidth, m.MaxHeight) { CreatedAt = m.CreatedAt },
            ProjectNodeKinds.Bitmap => new BitmapNodeViewModel(id, m.InnerText ?? string.Empty, m.Width, m.Height, null, ports,
                m.CenterIcon, m.IsHidden, payload, m.CanResize, m.MinWidth, m.MinHeight, m.MaxWidth, m.MaxHeight) { CreatedAt = m.CreatedAt },
            ProjectNodeKinds.Group => new GroupNodeViewModel(id, m.Name ?? string.Empty, m.Subname ?? string.Empty,
                m.Info ?? string.Empty, m.Width, m.Height, color, m.IsHidden, m.CanResize,
                m.MinWidth, m.MinHeight, m.MaxWidth, m.MaxHeight, m.BorderEffect)
            {
                CreatedAt = m.CreatedAt,
                MoveChildrenWithGroup = m.MoveChildrenWithGroup
            },
            _ => throw new NotSupportedException($"Node kind '{m.NodeKind}' is not supported.")
        };

        // None of the constructors take position or Z order, so they are set afterwards.
        node.X = m.X;
        node.Y = m.Y;
        node.ZIndex = m.ZIndex;
        // IsProcessing is restored only on nodes that are MediaNodeViewModel instances.
        if (node is MediaNodeViewModel media)
            media.IsProcessing = m.IsProcessing;
        return node;
    }

    /// <summary>
    /// A copy of the project whose nodes, ports and connections carry new ids, with every
    /// reference between them moved along.
    /// </summary>
    private static ProjectDefinition WithNewIds(ProjectDefinition project)
    {
        // Old id to new id; shared by every reference so that one old id always maps to the same
        // new one.
        var ids = new Dictionary<Guid, Guid>();
        // The first sighting of an id makes a new one and later sightings reuse it: node A becomes
        // N1, and a port with NodeId A then gets NodeId N1. A reference to an id the project never
        // defines still gets a fresh id of its own.
        Guid Map(Guid id) => ids.TryGetValue(id, out var mapped) ? mapped : ids[id] = Guid.NewGuid();

        // Only nodes, ports and connections are copied; Id, Name and the other project fields keep
        // their defaults, which ApplyToClient does not read.
        return new ProjectDefinition
        {
            Nodes = project.Nodes.Select(n => new NodeDto { Id = Map(n.Id), MetadataJson = n.MetadataJson, PayloadJson = n.PayloadJson }).ToList(),
            Ports = project.Ports.Select(p => new NodePortDto { Id = Map(p.Id), NodeId = Map(p.NodeId), MetadataJson = p.MetadataJson }).ToList(),
            Connections = project.Connections.Select(c => new NodeConnectionDto
            {
                Id = Map(c.Id),
                StartNodeId = Map(c.StartNodeId),
                StartPortId = Map(c.StartPortId),
                EndNodeId = Map(c.EndNodeId),
                EndPortId = Map(c.EndPortId),
                MetadataJson = c.MetadataJson
            }).ToList()
        };
    }

    /// <summary>
    /// The same NodePayloadBase type and options are used here as on save.
    /// </summary>
    private static NodePayloadBase? ReadPayload(string payloadJson) =>
        string.IsNullOrWhiteSpace(payloadJson)
            ? null
            : JsonSerializer.Deserialize<NodePayloadBase>(payloadJson, JsonOptions);

    /// <summary>
    /// Metadata is saved as an envelope of SchemaVersion plus the Metadata object.
    /// </summary>
    private static string Write<T>(T metadata) =>
        JsonSerializer.Serialize(new VersionedMetadata<T> { SchemaVersion = SchemaVersion, Metadata = metadata }, JsonOptions);

    /// <summary>
    /// JSON that reads as null, or an envelope without Metadata, throws JsonException instead of
    /// returning null.
    /// </summary>
    private static T Read<T>(string metadataJson) where T : class =>
        JsonSerializer.Deserialize<VersionedMetadata<T>>(metadataJson, JsonOptions)?.Metadata
        ?? throw new JsonException("Metadata is missing.");
}
