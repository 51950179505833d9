using System;
using NorbeTo.Core.ExternalClients.Multipart;

namespace NorbeTo.Core.Generation.Dto;

// Represents the multipart payload for manual media thumbnail updates.
public sealed class UpdateThumbnailForm
{
    // Identifies the image whose server preview is updated.
    public Guid MediaId { get; init; }

    // Carries the captured or user-selected preview bytes.
    [MultipartFile("image")]
    public MultipartFilePart Image { get; init; }
}
