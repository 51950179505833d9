namespace NorbeTo.Workspaces.Dto;

/// <summary>
/// Shared envelope used by node metadata, port metadata, and connection metadata.
/// </summary>
public sealed class VersionedMetadata<T>
{
    /// <summary>
    /// The legacy converter treats values below 2 as needing conversion.
    /// </summary>
    public int SchemaVersion { get; set; }
    public T Metadata { get; set; } = default!;
}
