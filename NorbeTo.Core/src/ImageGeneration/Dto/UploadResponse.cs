/*
 * Holds just the required identifier assigned to an upload.
 */
namespace NorbeTo.Core.ImageGeneration.Dto;

public class UploadResponse
{
    public required Guid Id { get; init; }
}
