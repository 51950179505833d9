/*
 * Declares data carriers for saving painter output: one record holds three rendered bitmaps and a
 * drawing flag, the other bundles surface facts with delegates that render layer bitmaps and count
 * elements.
 */
using System;
using System.Windows.Media.Imaging;

namespace NorbeTo.UserControls.Painter.Rendering
{
    internal sealed record PainterSaveRenderResult(
        BitmapSource Original,
        BitmapSource InkOnly,
        BitmapSource Combined,
        bool HasDrawing);

    /// <summary>
    /// The Func members defer rendering and counting until each delegate is invoked; the two
    /// layer-rendering delegates are declared to possibly return null.
    /// </summary>
    internal sealed record SaveRenderContext(
        bool HasPainterSurface,
        BitmapSource BaseImage,
        int PainterBitmapWidth,
        int PainterBitmapHeight,
        Func<BitmapSource?> RenderVisibleDrawingLayersBitmap,
        Func<BitmapSource> CreateTransparentBitmap,
        Func<BitmapSource?> RenderVisibleLayerStackBitmap,
        Func<int> StrokeCount,
        Func<int> ImageCount,
        Func<int> AnnotationCount);

    internal sealed class LayerCompositor
    {
    }
}
