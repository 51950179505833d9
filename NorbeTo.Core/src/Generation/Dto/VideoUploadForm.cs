using NorbeTo.Core.ExternalClients.Multipart;

namespace NorbeTo.Core.Generation.Dto;

// Represents the multipart payload for one prepared video upload.
public sealed class VideoUploadForm
{
    // Keeps generated videos private to the owner when requested.
    public bool PrivateMode { get; init; }

    // Carries the prepared video and its generated filename.
    [MultipartFile("videoFile")]
    public MultipartFilePart Video { get; init; }
}
