/*
 * Node payload serialized under the "local" discriminator; the kind starts as Unknown and the file
 * location as an empty string, while the thumbnail, display name and metadata start null.
 */
using NorbeTo.Domain;
using NorbeTo.Domain.Nodes;
using NorbeTo.Domain.Media;

namespace NorbeTo.Models;

public sealed class NodeMediaItem : NodePayloadBase
{
    public string FileLocation { get; set; } = string.Empty;
    public string ThumbnailLocation { get; set; }
    public MediaKind MediaKind { get; set; } = MediaKind.Unknown;

    public MediaMetadata Metadata { get; set; }

    public string DisplayName { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
}
