using NorbeTo.Core.ExternalClients.Multipart;

namespace NorbeTo.Core.Generation.Dto;

// Represents the multipart payload for image uploads.
public sealed class ImageUploadForm
{
    // Keeps generated images private to the owner when requested.
    public bool PrivateMode { get; init; }

    // Carries the image bytes with their original file name.
    [MultipartFile("image")]
    public MultipartFilePart Image { get; init; }
}
