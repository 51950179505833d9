namespace NorbeTo.Core.Generation.Models;

// Describes an image that has not yet completed server upload.
public class ImageDetails
{
    // Points to the temporary blurred asset shown during generation.
    public string BlurredThumbnailLocalPath { get; init; }

    // Records the active node width so placeholders keep viewport proportions.
    public int NodeWidth { get; init; }

    // Records the active node height so placeholders keep viewport proportions.
    public int NodeHeight { get; init; }
}
