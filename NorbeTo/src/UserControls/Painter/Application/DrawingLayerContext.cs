/*
 * Gathers the ink, image, annotation and layer canvases, the painter bitmap size and DPI, a
 * dispatcher and a set of delegates into one positional record. Code that holds it reads surface
 * values and calls back into the owner through the delegates, rather than reaching the owner
 * directly.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Threading;

namespace NorbeTo.UserControls.Painter.Application
{
    /// <summary>
    /// The Func members, such as PainterLayers and IsSoftBrushLayerVisible, are read each time they
    /// are called, so callers see the owner's current state. The width, height, DPI and
    /// HasPainterSurface values are fixed when the context is built.
    /// </summary>
    internal sealed record DrawingLayerContext(
        InkCanvas Ink,
        Canvas ImageCanvas,
        Canvas AnnotationCanvas,
        Canvas DrawingLayersCanvas,
        int PainterBitmapWidth,
        int PainterBitmapHeight,
        double PainterDpiX,
        double PainterDpiY,
        bool HasPainterSurface,
        int LayerPreviewMaxPixels,
        Dispatcher Dispatcher,
        Func<ObservableCollection<PainterLayerItem>> PainterLayers,
        Func<Task<NewLayerBackgroundResult>> ShowNewLayerDialog,
        Func<PainterLayerItem, Task<bool>> ConfirmDeleteLayer,
        Action<string, string> ShowCaution,
        Action<ImageItem> CommitImageRemoved,
        Action ClearArrowTexts,
        Action ClearLayerPixelsWithoutHistory,
        Func<PainterLayerItem, PainterLayerMask> GetOrCreateLayerMask,
        Func<PainterLayerItem, PainterLayerMask?> GetExistingLayerMaskForLayer,
        Func<string, PainterLayerMask?> GetExistingLayerMaskByIdentity,
        Func<string, Brush> CreateLayerMaskBrush,
        Action ApplyLayerMasks,
        Action UpdateLayerMaskEditingState,
        Action RebuildPainterLayers,
        Func<PainterDrawingLayer, PainterLayerItem?> AddPendingDrawingLayerItem,
        Action ApplyLayerOrder,
        Action MarkDrawingDirty,
        Action<StrokeCollection?> RestoreInkStrokes,
        Action<PainterLayerPixels?> RestoreLayerPixels,
        Func<PainterLayerPixels?> CaptureLayerPixels,
        Action<bool> SetLayerPreviewRefreshScheduled,
        FrameworkElement SoftBrushLayer,
        Action<bool> SetSoftBrushLayerVisible,
        Action<bool> SetDrawingInputSurfaceVisible,
        Func<bool> IsSoftBrushLayerVisible,
        Func<bool> IsDrawingInputSurfaceVisible)
    {
        // Forwards the identity to the GetExistingLayerMaskByIdentity delegate and returns its
        // result unchanged, null included.
        public PainterLayerMask? GetExistingLayerMask(string identity)
        {
            return GetExistingLayerMaskByIdentity(identity);
        }
    }
}
