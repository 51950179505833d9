/*
 * Bundles one layer's bitmap, its double-valued position and integer size, a mask buffer and a
 * shape alpha buffer that each carry their own sizes, and adjustment data that defaults to null.
 */
using System.Windows.Media.Imaging;
using NorbeTo.UserControls.Painter.Adjustments;

namespace NorbeTo.UserControls.Painter.Rendering;

internal readonly record struct LayerStackBitmapItem(
    BitmapSource Bitmap,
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
    int ShapeHeight,
    PainterAdjustmentRenderData? Adjustment = default);
