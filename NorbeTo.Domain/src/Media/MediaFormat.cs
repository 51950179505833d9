/*
 * Six formats numbered 0 to 5 by order; Jpg, value 0, is the default.
 */
namespace NorbeTo.Domain.Media;

public enum MediaFormat
{
    Jpg,
    Png,
    Mp4,
    Glb,
    Obj,
    Spz
}
