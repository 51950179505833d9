using System;

namespace NorbeTo.Core.Generation.Dto;

// Represents the server response for a media thumbnail replacement.
public class MediaThumbnailUpdateResponse
{
    // Identifies the media entity whose preview was replaced.
    public Guid MediaId { get; set; }

    // Contains the replacement preview URL returned by the server.
    public string ThumbnailUrl { get; set; }
}
