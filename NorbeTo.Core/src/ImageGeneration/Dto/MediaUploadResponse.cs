/*
 * Describes one uploaded media item: id, kind and file URL must be set at construction, while
 * thumbnail, pixel size and metadata may stay null.
 */
using NorbeTo.Domain;

namespace NorbeTo.Core.ImageGeneration.Dto
{
    public class MediaUploadResponse
    {
        public required Guid Id { get; set; }
        public required MediaKind Kind { get; set; }  // kein string
        public required string FileUrl { get; set; }
        public string? ThumbnailUrl { get; set; }
        public int? Width { get; set; }
        public int? Height { get; set; }
        public MediaMetadata? Metadata { get; set; }
    }
}
