/*
 * Describes media to preview: its kind, local path or share link, source node, optional size and
 * metadata.
 */
using System;
using NorbeTo.Domain;

namespace NorbeTo.ViewModels.Renderer.Models;

public sealed class PreviewModel
{
    public MediaKind Kind { get; set; }
    public string? FilePath { get; set; }
    public string? ShareUrl { get; set; }
    public Guid SourceNodeId { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
    public MediaMetadata? Metadata { get; set; }
}
