/*
 * Enum of three tools numbered by order; Panorama, value 0, is the default.
 */
namespace NorbeTo.Domain.Generation;

public enum ToolType
{
    Panorama,
    Upscale,
    RemoveBackground
}
