/*
 * Upgrades each node's metadata envelope in a project to schema version 2, in place. For every
 * node it parses the envelope JSON and leaves current envelopes untouched. Otherwise it derives
 * nodeKind from nodeKind, a legacy class name or a legacy type, removes the legacy keys, and
 * rewrites colour, media kind and centre icon using the node's payload JSON. Unknown legacy
 * classes or types throw NotSupportedException, and a malformed envelope throws JsonException.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using NorbeTo.Core.Workspaces;

namespace NorbeTo.Workspaces.Legacy;

/// <summary>
/// Converts historical node-editor workspaces only when an exact v1 DTO needs to be represented in the v2 model.
/// </summary>
public static class LegacyProjectConverter
{
    public static ProjectDefinition ConvertToCurrent(ProjectDefinition project)
    {
        ArgumentNullException.ThrowIfNull(project);
        // Nodes are rewritten in order on the passed object, which is then returned; if one node
        // throws, earlier nodes stay converted.
        foreach (var node in project.Nodes) node.MetadataJson = ConvertNodeMetadata(node.MetadataJson, node.PayloadJson);
        return project;
    }

    private static string ConvertNodeMetadata(string metadataJson, string payloadJson)
    {
        if (string.IsNullOrWhiteSpace(metadataJson)) return metadataJson;
        var envelope = JsonNode.Parse(metadataJson)?.AsObject() ?? throw new JsonException("Node metadata envelope is invalid.");
        var metadata = envelope["metadata"]?.AsObject() ?? throw new JsonException("Node metadata is invalid.");
        // An envelope with a schemaVersion of 2 or more and a non-blank nodeKind is returned
        // unchanged, so repeated conversion is a no-op; a missing or non-numeric version counts as
        // 0.
        if (GetSchemaVersion(envelope) >= 2 && HasCurrentNodeKind(metadata)) return metadataJson;
        // nodeKind is resolved before nodeClass and nodeType are removed, because resolution reads
        // them.
        metadata["nodeKind"] = ResolveNodeKind(metadata);
        metadata.Remove("nodeClass");
        metadata.Remove("nodeType");
        ConvertLegacyPresentation(metadata, payloadJson);
        envelope["schemaVersion"] = 2;
        return envelope.ToJsonString();
    }

    private static int GetSchemaVersion(JsonObject envelope) => envelope["schemaVersion"] is JsonValue value && value.TryGetValue<int>(out var version) ? version : 0;
    private static bool HasCurrentNodeKind(JsonObject metadata) => TryGetString(metadata["nodeKind"], out var kind) && !string.IsNullOrWhiteSpace(kind);

    private static string ResolveNodeKind(JsonObject metadata)
    {
        if (TryGetString(metadata["nodeKind"], out var kind) && !string.IsNullOrWhiteSpace(kind)) return kind;
        if (TryGetString(metadata["nodeClass"], out var legacyClass) && !string.IsNullOrWhiteSpace(legacyClass)) return ResolveLegacyNodeClass(legacyClass);
        return ResolveLegacyNodeType(metadata["nodeType"]);
    }

    /// <summary>
    /// Only the segment after the last dot counts, so "A.B.GroupNodeViewModel" gives "group".
    /// </summary>
    private static string ResolveLegacyNodeClass(string nodeClass) => nodeClass.Split('.').Last() switch
    {
        "DummyMediaNodeViewModel" => "dummyMedia",
        "MediaNodeViewModel" => "media",
        "GroupNodeViewModel" => "group",
        _ => throw new NotSupportedException($"Legacy node class '{nodeClass}' is not supported.")
    };

    /// <summary>
    /// Names match case-insensitively ("Composite" gives "media"); the numbers 1 and 3 map to
    /// dummyMedia and group, and 0, 2 and 4 map to media. A missing key or a null falls back to
    /// media, while a numeric string such as "3" is treated as a name and throws.
    /// </summary>
    private static string ResolveLegacyNodeType(JsonNode? nodeType)
    {
        if (TryGetString(nodeType, out var name)) return name.ToLowerInvariant() switch
        {
            "dummy" => "dummyMedia",
            "group" => "group",
            "media" or "composite" or "unknown" => "media",
            _ => throw new NotSupportedException($"Legacy node type '{name}' is not supported.")
        };
        if (nodeType is JsonValue value && value.TryGetValue<int>(out var number)) return number switch
        {
            1 => "dummyMedia",
            3 => "group",
            0 or 2 or 4 => "media",
            _ => throw new NotSupportedException($"Legacy node type '{number}' is not supported.")
        };
        return "media";
    }

    private static void ConvertLegacyPresentation(JsonObject metadata, string payloadJson)
    {
        // Only white written as #FFFFFF, #FFFFFFFF or White, in any case, becomes #252525.
        if (TryGetString(metadata["colorHex"], out var colorHex) && (colorHex.Equals("#FFFFFF", StringComparison.OrdinalIgnoreCase) || colorHex.Equals("#FFFFFFFF", StringComparison.OrdinalIgnoreCase) || colorHex.Equals("White", StringComparison.OrdinalIgnoreCase))) metadata["colorHex"] = "#252525";
        var mediaKind = ResolveMediaKind(payloadJson);
        // The payload's kind fills mediaKind only when the metadata has no string value there or
        // holds unknown.
        if (mediaKind is not null && (!TryGetString(metadata["mediaKind"], out var current) || current.Equals("unknown", StringComparison.OrdinalIgnoreCase))) metadata["mediaKind"] = mediaKind;
        // The centre icon follows the payload's kind, even when the metadata kept its own
        // mediaKind.
        if (ResolveCenterIcon(mediaKind) is { } icon) metadata["centerIcon"] = icon;
    }

    private static string? ResolveMediaKind(string payloadJson)
    {
        if (string.IsNullOrWhiteSpace(payloadJson)) return null;
        JsonNode? node;
        // Invalid JSON, or a payload that is not an object, yields null instead of failing the
        // conversion.
        try { node = JsonNode.Parse(payloadJson)?["mediaKind"]; } catch (Exception ex) when (ex is JsonException or InvalidOperationException) { return null; }
        if (TryGetString(node, out var name)) return name;
        if (node is JsonValue value && value.TryGetValue<int>(out var number)) return number switch
        {
            -1 => "unknown", 0 => "image", 1 => "video", 2 => "model3d", 3 => "splats", 4 => "text", 5 => "audio", _ => null
        };
        return null;
    }

    private static string? ResolveCenterIcon(string? mediaKind) => mediaKind?.ToLowerInvariant() switch { "video" => "play", "model3d" => "model3d", "splats" => "world3d", _ => null };
    /// <summary>
    /// Only JSON string values count; numbers, booleans and null return false with an empty value.
    /// </summary>
    private static bool TryGetString(JsonNode? node, out string value) { if (node is JsonValue text && text.TryGetValue<string>(out var actual) && actual is not null) { value = actual; return true; } value = string.Empty; return false; }
}
