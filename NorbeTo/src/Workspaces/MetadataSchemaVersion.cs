/*
 * Schema version numbers for node, port and connection metadata; nodes are at 2, the others at 1.
 */
namespace NorbeTo.Workspaces;

public static class MetadataSchemaVersion
{
    public const int NodeMetadataVersion = 2;
    public const int PortMetadataVersion = 1;
    public const int ConnectionMetadataVersion = 1;
}
