/*
 * Immutable holder that pairs a local file path with its blurred thumbnail path and media kind,
 * all fixed at construction.
 */
using NorbeTo.Domain;

namespace NorbeTo.Core.Models;

public sealed class ResolvedFile(string filePath, string blurredThumbnailPath, MediaKind mediaKind)
{
    public string LocalPath { get; } = filePath;
    public string BlurredThumbnailPath { get; } = blurredThumbnailPath;
    public MediaKind MediaKind { get; } = mediaKind;
}
