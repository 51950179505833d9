/*
 * Four-value enum numbered by order; Preview, value 0, is the default.
 */
namespace NorbeTo.Domain;

public enum ImageSourceTab
{
    Preview,
    Compare,
    Draw,
    VideoEdit    
}
