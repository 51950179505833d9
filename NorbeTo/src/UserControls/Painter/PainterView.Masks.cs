/*
 * Connects the view's layers to the mask controller, the export and preview renderers and the soft
 * brush surface. A shape mask is stored in the session under its layer identity and rendered. Its
 * alpha result then comes back through ApplyShapeMaskAlpha, which updates the matching layer item
 * and its on-canvas visual. Restore methods replace controller or session state first, then
 * recompute the editing state and reapply masks. Export and preview methods pass lookups keyed by
 * layer identity, so renderers can fetch each layer's mask or mask brush on demand. Soft brush
 * mouse handlers first offer each event to layer-mask painting.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Ink;
using System.Windows.Shapes;
using NorbeTo.UserControls.Painter.Adjustments;
using NorbeTo.UserControls.Painter.Application;
using NorbeTo.UserControls.Painter.History.Commands;
using NorbeTo.UserControls.Painter.Rendering;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;
using Rect = System.Windows.Rect;
using Size = System.Windows.Size;
using Vector = System.Windows.Vector;
using Image = System.Windows.Controls.Image;
using Brushes = System.Windows.Media.Brushes;
using Ellipse = System.Windows.Shapes.Ellipse;

namespace NorbeTo.UserControls.Painter;

/// <summary>
/// レイヤーマスク (PainterLayerMask / PainterShapeMask) の適用・復元・エクスポートを担当する。
///
/// レイヤーごとのマスクと形状マスクの
/// 2 種類を <see cref="PainterMaskController"/> で管理し、
/// 実際のレイヤー表示・エクスポート画像への適用は本クラスが行う。
/// </summary>
public partial class PainterView
{
    /// <summary>
    /// Maps a pixel index by its centre from one size to another, then clamps it into the target
    /// range. Example: value 3, source 10, target 5 gives (3.5 * 5 / 10) = 1.75, which floors to 1.
    /// A source size of 0 is treated as 1, and a target size of 0 or less yields 0.
    /// </summary>
    private static int ScaleCoordinate(int value, int sourceSize, int targetSize)
    {
        return Math.Clamp((int)Math.Floor((value + 0.5) * targetSize / Math.Max(1, sourceSize)), 0, Math.Max(0, targetSize - 1));
    }

    /// <summary>
    /// Builds the shape mask and registers the same instance under two keys. The session key is
    /// "drawing:" plus the layer Id, and the AI-generation table uses the LayerId. It then awaits
    /// the render that produces its alpha.
    /// </summary>
    private async Task CreateAndApplyShapeMaskAsync(
        PainterDrawingLayer drawingLayer,
        Rect bounds,
        IReadOnlyList<Point> points,
        bool isRectangle)
    {
        string maskKey = $"drawing:{drawingLayer.Id}";
        var shapeMask = new PainterShapeMask(bounds, points, isRectangle);

        // Assignment overwrites any earlier mask for the same drawing layer in both tables.
        _session.ShapeMasks[maskKey] = shapeMask;
        _aiGenerationShapeMasks[drawingLayer.LayerId] = shapeMask;
        await RenderAndApplyShapeMaskAsync(maskKey, shapeMask, true);
    }

    private void ApplyShapeMaskAlpha(
        string identity,
        PainterShapeMask shapeMask,
        byte[] alpha,
        int alphaWidth,
        int alphaHeight,
        BitmapSource preview,
        bool applyToVisuals = true,
        PrecomputedCombinedShapeMask? combinedMask = null)
    {
        // The preview translation is read before MarkRendered runs, so the log below reports the
        // state from before that call.
        var preTranslation = shapeMask.HasPreviewTranslation
            ? (Vector?)shapeMask.PreviewTranslation
            : null;
        shapeMask.MarkRendered(alpha, alphaWidth, alphaHeight, preview);
        // The alpha is recorded on the mask even when no layer matches the identity. A layer that
        // appears later can therefore pick up the rendered preview.
        ApplyPrecomputedCombinedShapeMask(identity, shapeMask, combinedMask);

        var layer = PainterLayers.FirstOrDefault(item => GetLayerIdentity(item) == identity);
        if (layer is null)
        {
            PainterDebug.Write($"[Painter][ShapeMask][ApplyDeferred] key={identity} preview={FormatBitmap(shapeMask.Preview)} alpha={shapeMask.AlphaWidth}x{shapeMask.AlphaHeight} applyToVisuals={applyToVisuals}");
            return;
        }

        layer.HasShapeMask = true;
        layer.ShapeMaskPreview = shapeMask.Preview;
        // With applyToVisuals false, only the layer's flags and preview are updated. The canvas
        // visuals and the dirty state stay as they are.
        if (!applyToVisuals)
        {
            return;
        }

        ApplySingleLayerShapeMaskVisual(layer, identity);
        RefreshSingleLayerMaskPreviews(layer);
        MarkDrawingDirty();

        if (preTranslation is { } moved)
        {
            PainterDebug.Write(
                $"[Painter][ShapeMask][LiveMove][Committed] key={identity} " +
                $"translation={moved.X:0.##},{moved.Y:0.##} " +
                $"size={alphaWidth}x{alphaHeight}");
        }
    }

    /// <summary>
    /// A precomputed combined bitmap is accepted only if the layer mask still has the version it
    /// was built from. A missing mask or a version mismatch leaves the existing cache untouched.
    /// </summary>
    private void ApplyPrecomputedCombinedShapeMask(string identity, PainterShapeMask shapeMask, PrecomputedCombinedShapeMask? combinedMask)
    {
        if (combinedMask is null)
        {
            return;
        }

        var currentMask = _maskController.GetExistingLayerMask(identity);
        if (currentMask is null || currentMask.Version != combinedMask.MaskVersion)
        {
            return;
        }

        shapeMask.CachedCombinedBitmap = combinedMask.Bitmap;
        // The cached brush is cleared so that no brush from an earlier bitmap stays paired with
        // the new one.
        shapeMask.CachedCombinedBrush = null;
        shapeMask.CachedCombinedMaskVersion = combinedMask.MaskVersion;
    }

    private void ApplySingleLayerShapeMaskVisual(PainterLayerItem layer, string identity)
    {
        var visualContext = CreateLayerMaskVisualContext();
        _maskController.ApplyLayerMask(layer, visualContext);

        // After the controller applies the mask, the extra work below runs only for drawing layers
        // other than the active drawing layer.
        if (layer.Kind != PainterLayerKind.Drawing ||
            layer.Target is not PainterDrawingLayer drawingLayer ||
            ReferenceEquals(_session.ActiveDrawingLayer, drawingLayer))
        {
            return;
        }

        var imageVisual = ImageCanvas.Children
            .OfType<Image>()
            .FirstOrDefault(image => image.Tag == drawingLayer);
        // If no Image tagged with this layer exists, the drawing visuals are rebuilt and the mask
        // is applied again. The lookup is retried once, and the method gives up if the Image is
        // still missing.
        if (imageVisual is null)
        {
            RefreshDrawingLayerVisuals();
            _maskController.ApplyLayerMask(layer, visualContext);
            imageVisual = ImageCanvas.Children
                .OfType<Image>()
                .FirstOrDefault(image => image.Tag == drawingLayer);
            PainterDebug.Write($"[Painter][ShapeMask][ApplyVisualRefresh] key={identity} target={(imageVisual is null ? "null" : PainterMaskController.DescribeOpacityMask(imageVisual))}");
            if (imageVisual is null)
            {
                return;
            }
        }

        // A layer that is empty or hidden has its image collapsed, and no mask is set on it.
        if (!drawingLayer.HasContent || !layer.IsVisible)
        {
            imageVisual.Visibility = Visibility.Collapsed;
            return;
        }

        // A layer made only of full-size pixels can be masked cheaply through an OpacityMask brush
        // built from the layer mask.
        if (CanApplyDrawingMaskAsVisualOpacity(drawingLayer))
        {
            imageVisual.OpacityMask = CreateLayerMaskBrush(identity);
            return;
        }

        // In every other case the cached full bitmap is discarded and the layer bitmap is rendered
        // again. The new bitmap replaces the image source, and any opacity mask is removed.
        drawingLayer.FullBitmap = null;
        imageVisual.Source = _layerController.RenderDrawingLayerBitmap(drawingLayer, CreateDrawingLayerContext());
        imageVisual.OpacityMask = null;
    }

    /// <summary>
    /// Returns false if the layer has any strokes, has no pixels, or has pixels whose size differs
    /// from the painter bitmap.
    /// </summary>
    private bool CanApplyDrawingMaskAsVisualOpacity(PainterDrawingLayer layer)
    {
        return layer.Strokes.Count == 0 &&
            layer.Pixels is not null &&
            layer.Pixels.Width == PainterBitmapWidth &&
            layer.Pixels.Height == PainterBitmapHeight;
    }

    private void RefreshSingleLayerMaskPreviews(PainterLayerItem layer)
    {
        // Each preview becomes null when the layer has no mask of that kind.
        layer.MaskPreview = _maskController.GetExistingLayerMask(layer)?.Preview;
        layer.ShapeMaskPreview = _session.ShapeMasks.TryGetValue(GetLayerIdentity(layer), out var shapeMask)
            ? shapeMask.Preview
            : null;
    }

    private PainterLayerMask GetOrCreateLayerMask(PainterLayerItem layer)
    {
        // The painter bitmap size and DPI are passed, so a newly created mask matches the painter
        // surface.
        var mask = _maskController.GetOrCreateLayerMask(layer, PainterBitmapWidth, PainterBitmapHeight, PainterDpiX, PainterDpiY);
        PainterDebug.Write($"[Painter][LayerMask][GetOrCreate] key={GetLayerIdentity(layer)} layer={layer.Kind} mask={mask.Width}x{mask.Height} dpi={PainterDpiX:0.##}x{PainterDpiY:0.##} painter={PainterBitmapWidth}x{PainterBitmapHeight}");
        return mask;
    }

    internal void ApplyLayerMasks()
    {
        _maskController.ApplyLayerMasks(PainterLayers.ToArray(), CreateLayerMaskVisualContext());
    }

    internal void RestoreLayerMasks(Dictionary<string, PainterLayerMask> masks)
    {
        // Order matters here: controller state is replaced before the editing state is recomputed,
        // the masks are reapplied to visuals and the shown mask display is refreshed.
        _maskController.RestoreLayerMasks(masks);
        UpdateLayerMaskEditingState();
        ApplyLayerMasks();
        RefreshShownLayerMaskDisplay();
        PainterDebug.Write($"[Painter][LayerMask] Restored masks={masks.Count} sessionMasks={_session.LayerMasks.Count} activeMasks={_session.LayerMasks.Values.Count(mask => !mask.IsFullyVisible)} layersWithMask={_session.LayersWithMask.Count}");
    }

    private void RestoreAdjustmentLayers(IReadOnlyList<PainterAdjustmentLayerSnapshot> snapshots)
    {
        // Handlers are detached from the current adjustment layers before the snapshots replace
        // them.
        foreach (var adjustmentLayer in _session.AdjustmentLayers)
        {
            PropertyChangedEventManager.RemoveHandler(adjustmentLayer, AdjustmentLayer_PropertyChanged, string.Empty);
        }

        // The loop walks a copy of the window values, so it stays valid if closing a window
        // removes its entry.
        foreach (var adjustmentWindow in _adjustmentWindows.Values.ToArray())
        {
            adjustmentWindow.Close();
        }

        // After restoring, the new layers are subscribed, the layer list is rebuilt and a final
        // preview is scheduled.
        _adjustmentLayerController.RestoreSnapshots(snapshots);
        SubscribeAdjustmentLayers();
        RebuildPainterLayers();
        ScheduleAdjustmentPreview("AdjustmentRestore", PainterAdjustmentPreviewMode.Final);
    }

    private void ResetAdjustmentLayers()
    {
        foreach (var adjustmentLayer in _session.AdjustmentLayers)
        {
            PropertyChangedEventManager.RemoveHandler(adjustmentLayer, AdjustmentLayer_PropertyChanged, string.Empty);
        }

        foreach (var adjustmentWindow in _adjustmentWindows.Values.ToArray())
        {
            adjustmentWindow.Close();
        }

        // Unlike restore, reset does not rebuild the layer list. It cancels any pending adjustment
        // preview instead.
        _adjustmentLayerController.Reset();
        _adjustmentPreviewService.Cancel(true, "AdjustmentReset");
    }

    internal void RestoreShapeMasks(Dictionary<string, PainterShapeMask> shapeMasks)
    {
        _maskController.RestoreShapeMasks(shapeMasks);
        // Every layer except a pending selection ends up with a session shape mask. A layer
        // without a restored mask gets an empty one, and all of these layers are flagged
        // HasShapeMask.
        foreach (var layer in PainterLayers.Where(layer => layer.Kind != PainterLayerKind.PendingSelection))
        {
            var identity = GetLayerIdentity(layer);
            if (!_session.ShapeMasks.TryGetValue(identity, out var shapeMask))
            {
                shapeMask = new PainterShapeMask(Array.Empty<PainterShapePath>());
                _session.ShapeMasks[identity] = shapeMask;
            }

            layer.HasShapeMask = true;
            layer.ShapeMaskPreview = shapeMask.Preview;
        }

        UpdateLayerMaskEditingState();
        ApplyLayerMasks();
        PainterDebug.Write($"[Painter][ShapeMask] Restored masks={shapeMasks.Count}");
    }

    private void RestoreShapeMask(string maskKey, PainterShapeMask shapeMask)
    {
        // The session keeps a clone, so later edits to the session mask do not change the instance
        // that was passed in.
        _session.ShapeMasks[maskKey] = shapeMask.Clone();

        if (_session.ShapeMasks.TryGetValue(maskKey, out var restoredShapeMask))
        {
            // Feather and margin are copied to the UI only when the restored mask belongs to the
            // active shape-mask layer.
            if (_session.ActiveShapeMaskLayer is not null &&
                string.Equals(GetLayerIdentity(_session.ActiveShapeMaskLayer), maskKey, StringComparison.Ordinal))
            {
                // The flag is set while the properties are assigned and is reset in finally, even
                // if an assignment throws.
                _isSyncingShapeMaskSettings = true;
                try
                {
                    ShapeMaskFeather = restoredShapeMask.Feather;
                    ShapeMaskMargin = restoredShapeMask.Margin;
                }
                finally
                {
                    _isSyncingShapeMaskSettings = false;
                }
            }

            // The render is started without being awaited. Editing state and shape editor visuals
            // are refreshed right away, before it completes.
            _ = RenderAndApplyShapeMaskAsync(maskKey, restoredShapeMask);
        }

        UpdateLayerMaskEditingState();
        RefreshShapeEditorVisuals();
        PainterDebug.Write($"[Painter][ShapeMask] Restored single key={maskKey} feather={shapeMask.Feather:0.##} margin={shapeMask.Margin:0.##}");
    }

    private BitmapSource MergeAllOntoBase(BitmapSource? baseBmp,
                                          BitmapSource layerPixelsBitmap,
                                          InkCanvas ink, Canvas images, Canvas annotations)
    {
        // The export renderer receives the painter size and DPI along with a callback that builds
        // each layer's mask brush by identity.
        return _exportRenderer.MergeAllOntoBase(baseBmp, layerPixelsBitmap, images, annotations,
            PainterBitmapWidth, PainterBitmapHeight, PainterDpiX, PainterDpiY,
            identity => CreateLayerMaskBrush(identity));
    }

    private Task<BitmapSource> MergeAllOntoBaseAsync(BitmapSource? baseBmp,
                                                     BitmapSource drawingBitmap,
                                                     Canvas images, Canvas annotations)
    {
        // The async merge also receives the layer-mask lookup, so it can fetch a layer's mask
        // directly by identity.
        return _exportRenderer.MergeAllOntoBaseAsync(baseBmp, drawingBitmap, images, annotations,
            PainterBitmapWidth, PainterBitmapHeight,
            _maskController.GetExistingLayerMask,
            identity => CreateLayerMaskBrush(identity));
    }

    private BitmapSource RenderVisibleLayerStackBitmap()
    {
        // Shape mask lookups return null for identities that have no session entry.
        return _exportRenderer.RenderVisibleLayerStackBitmap(PainterLayers, PainterBitmapWidth, PainterBitmapHeight,
            PainterDpiX, PainterDpiY, ImageCanvas, AnnotationCanvas,
            layer => RenderDrawingLayerBitmap(layer),
            _maskController.GetExistingLayerMask,
            identity => _session.ShapeMasks.TryGetValue(identity, out var shapeMask) ? shapeMask : null,
            identity => CreateLayerMaskBrush(identity));
    }

    private Task<BitmapSource> RenderVisibleLayerStackBitmapAsync()
    {
        return _exportRenderer.RenderVisibleLayerStackBitmapAsync(PainterLayers, PainterBitmapWidth, PainterBitmapHeight,
            PainterDpiX, PainterDpiY, ImageCanvas, AnnotationCanvas,
            layer => RenderDrawingLayerBitmap(layer),
            _maskController.GetExistingLayerMask,
            identity => _session.ShapeMasks.TryGetValue(identity, out var shapeMask) ? shapeMask : null,
            identity => CreateLayerMaskBrush(identity));
    }

    private Task<BitmapSource> RenderPainterPreviewAsync()
    {
        // The active drawing layer is synced from the surface first, so the preview includes the
        // latest painting.
        SyncActiveDrawingLayerFromSurface(false);
        return _previewRenderer.RenderAsync(new PainterPreviewRenderRequest(
            HasPainterSurface,
            PainterBitmapWidth,
            PainterBitmapHeight,
            PainterDpiX,
            PainterDpiY,
            PreviewMaxPixelSize,
            PainterLayers,
            ImageCanvas,
            AnnotationCanvas,
            (layer, maxWidth, maxHeight) => RenderDrawingLayerBitmap(layer, maxWidth, maxHeight),
            _maskController.GetExistingLayerMask,
            identity => _session.ShapeMasks.TryGetValue(identity, out var shapeMask) ? shapeMask : null,
            identity => CreateLayerMaskBrush(identity)));
    }

    private Brush CreateLayerMaskBrush(string identity, Rect? viewbox = null)
    {
        // Both brush helpers pass an optional viewbox through to the controller unchanged.
        return _maskController.CreateRenderingLayerMaskBrush(identity, viewbox);
    }

    private Brush CreateShapeMaskBrush(string identity, Rect? viewbox = null)
    {
        return _maskController.CreateRenderingShapeMaskBrush(identity, viewbox);
    }

    private BitmapSource CreateTransparentPainterBitmap()
    {
        return ExportRenderer.CreateTransparentPainterBitmap(
            PainterBitmapWidth,
            PainterBitmapHeight,
            PainterDpiX,
            PainterDpiY);
    }

    private void InitializeLayerPixelsSurface(int width, int height, double dpiX, double dpiY)
    {
        // The surface is initialized before the soft brush image is bound to its bitmap and sized
        // to the painter dimensions.
        _softBrushSurface.Initialize(width, height, dpiX, dpiY);
        SoftBrushLayer.Source = _softBrushSurface.Bitmap;
        SoftBrushLayer.Width = width;
        SoftBrushLayer.Height = height;
    }

    private void ClearLayerPixelsWithoutHistory()
    {
        _softBrushSurface.Clear();
    }

    internal void RestoreLayerPixels(PainterLayerPixels snapshot)
    {
        _softBrushSurface.Restore(snapshot);
    }

    private PainterLayerPixels? CaptureLayerPixels()
    {
        return _softBrushSurface.CaptureSnapshot();
    }

    /// <summary>
    /// This overload captures only the pixels inside the given rectangle, rather than a full
    /// snapshot.
    /// </summary>
    private byte[]? CaptureLayerPixels(Int32Rect rect)
    {
        return _softBrushSurface.CapturePixels(rect);
    }

    internal void WriteLayerPixels(Int32Rect rect, byte[] pixels)
    {
        _softBrushSurface.WritePixels(rect, pixels);
    }

    internal void RefreshLayerPixelsHasPixels()
    {
        _softBrushSurface.RefreshHasPixels();
    }

    private void BeginSoftBrushStroke(MouseButtonEventArgs e)
    {
        // Layer-mask painting takes priority. When it handles the event, the soft brush stroke is
        // not started, continued or completed.
        if (BeginLayerMaskStroke(e))
        {
            return;
        }

        _softBrushSurface.BeginStroke(e, CreateSoftBrushInteractionContext());
    }

    private void ContinueSoftBrushStroke(MouseEventArgs e)
    {
        if (ContinueLayerMaskStroke(e))
        {
            return;
        }

        _softBrushSurface.ContinueStroke(e, CreateSoftBrushInteractionContext());
    }

    private void CompleteSoftBrushStroke(MouseButtonEventArgs e)
    {
        if (CompleteLayerMaskStroke(e))
        {
            return;
        }

        _softBrushSurface.CompleteStroke(e, CreateSoftBrushInteractionContext());
    }

    private bool BeginSoftBrushAdjustment(MouseButtonEventArgs e)
    {
        return _softBrushSurface.BeginAdjustment(e, CreateSoftBrushInteractionContext());
    }

    private bool UpdateSoftBrushAdjustment(MouseEventArgs e)
    {
        return _softBrushSurface.UpdateAdjustment(e, CreateSoftBrushInteractionContext());
    }

    private bool CompleteSoftBrushAdjustment(MouseEventArgs e)
    {
        return _softBrushSurface.CompleteAdjustment(e, CreateSoftBrushInteractionContext());
    }

    private void CancelSoftBrushAdjustment()
    {
        _softBrushSurface.CancelAdjustment(CreateSoftBrushInteractionContext());
    }

    /// <summary>
    /// A new context is built for each call. It passes getters and setters, so the surface reads
    /// the current brush settings and mask counts at the moment it needs them. Pixel changes are
    /// committed through CommitLayerPixels with the label "Soft brush".
    /// </summary>
    private SoftBrushInteractionContext CreateSoftBrushInteractionContext()
    {
        return new SoftBrushInteractionContext(
            Ink,
            SoftBrushLayer,
            SoftBrushPreviewCanvas,
            SoftBrushAdjustmentPreview,
            PainterScroller,
            () => SoftBrushSize,
            value => SoftBrushSize = value,
            () => SoftBrushHardness,
            value => SoftBrushHardness = value,
            () => SoftBrushSpacing,
            () => SoftBrushColor,
            () => EffectiveViewScale,
            _maskController.HasActiveLayerMasks,
            _maskController.CountActiveLayerMasks,
            RefreshPainterCursor,
            changes => CommitLayerPixels(changes, "Soft brush"));
    }
}
