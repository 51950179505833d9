/*
 * Unknown is set to -1, so default(MediaKind), which is 0, is Image rather than Unknown.
 */
namespace NorbeTo.Domain;

public enum MediaKind
{
    Unknown = -1,
    Image,
    Video,
    Model3d,
    Splats,
    Text,
    Audio
}
