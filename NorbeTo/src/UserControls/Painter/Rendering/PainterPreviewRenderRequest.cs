/*
 * Immutable bundle of everything a painter preview render needs. It holds surface size, DPI and a
 * pixel-size cap, the live layers and canvases, and callbacks that render drawing layers and
 * resolve layer masks, shape masks and mask brushes by string key.
 */
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NorbeTo.UserControls.Painter.Rendering;

internal sealed record PainterPreviewRenderRequest(
    bool HasPainterSurface,
    int PainterWidth,
    int PainterHeight,
    double DpiX,
    double DpiY,
    int MaxPixelSize,
    ObservableCollection<PainterLayerItem> PainterLayers,
    Canvas ImageCanvas,
    Canvas AnnotationCanvas,
    Func<PainterDrawingLayer, int, int, BitmapSource> RenderDrawingLayerBitmap,
    Func<string, PainterLayerMask> GetLayerMask,
    Func<string, PainterShapeMask> GetShapeMask,
    Func<string, Brush> CreateLayerMaskBrush);
