/*
 * Immutable record structs that describe image layers, each with placement, size, z-order and an
 * optional mask, plus one merge bundle.
 */
using System.Windows.Media.Imaging;

namespace NorbeTo.UserControls.Painter.Rendering;

/// <summary>
/// Source size and stride describe the raw bytes, apart from the placed Width and Height;
/// MaskPixels may be null.
/// </summary>
internal readonly record struct PixelImageSnapshot(
    byte[] Pixels,
    int SourceWidth,
    int SourceHeight,
    int SourceStride,
    double Left,
    double Top,
    int Width,
    int Height,
    int ZIndex,
    byte[]? MaskPixels,
    int MaskWidth,
    int MaskHeight,
    int MaskStride);

/// <summary>
/// Record equality compares the bitmaps and the Images array by reference, not by content.
/// </summary>
internal readonly record struct BitmapMergeSnapshot(
    BitmapSource BaseBitmap,
    int Width,
    int Height,
    double DpiX,
    double DpiY,
    BitmapSource DrawingBitmap,
    BitmapSource AnnotationBitmap,
    BitmapImageSnapshot[] Images);

/// <summary>
/// Holds a BitmapSource where the pixel snapshot holds raw bytes.
/// </summary>
internal readonly record struct BitmapImageSnapshot(
    BitmapSource Bitmap,
    double Left,
    double Top,
    int Width,
    int Height,
    int ZIndex,
    byte[]? MaskPixels,
    int MaskWidth,
    int MaskHeight,
    int MaskStride);
