/*
 * Holds the same layer data as the bitmap item, except that a raw byte buffer with its source
 * width, height and stride replaces the bitmap, and there is no adjustment data.
 */
namespace NorbeTo.UserControls.Painter.Rendering;

internal readonly record struct LayerStackPixelItem(
    byte[] Pixels,
    int SourceWidth,
    int SourceHeight,
    int SourceStride,
    double Left,
    double Top,
    int Width,
    int Height,
    byte[] MaskPixels,
    int MaskWidth,
    int MaskHeight,
    int MaskStride,
    byte[] ShapeAlpha,
    int ShapeWidth,
    int ShapeHeight);
