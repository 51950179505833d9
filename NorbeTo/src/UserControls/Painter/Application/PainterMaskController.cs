/*
 * Manages painted layer masks and shape masks kept in the session's dictionaries, keyed by layer
 * identity, and turns them into WPF opacity brushes or baked preview bitmaps on each layer's
 * visual. A mask stroke runs BeginStroke, then ContinueStroke for each move, then CompleteStroke:
 * points are mapped into mask space, stamped at even spacing, and recorded as before/after pixel
 * changes that go to the context when the stroke ends. SelectMask has to set ActiveMaskLayer and
 * ActiveMask first, because the stroke methods read both from the session. ApplyLayerMasks and
 * ApplyLayerMask rebuild the visual state of whole layers. EnsureLayerMaskBrush refreshes one
 * layer for an optional dirty rectangle and reuses cached combined bitmaps and image previews
 * while their stored mask version and size still match.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NorbeTo.UserControls.Painter.History.Commands;
using NorbeTo.UserControls.Painter.Rendering;

namespace NorbeTo.UserControls.Painter.Application;

/// <summary>
/// The only field is the session reference. Masks, the active selection, stroke progress and the
/// distance carry are all read and written on that session, so the methods here have no private
/// state.
/// </summary>
internal sealed class PainterMaskController
{
    /// <summary>
    /// DPI for bitmaps built from shape-mask alpha arrays. At 96 DPI one bitmap pixel is one WPF
    /// device-independent unit.
    /// </summary>
    private const double ShapeMaskDpi = 96d;

    private readonly PainterSession _session;

    public PainterMaskController(PainterSession session)
    {
        _session = session;
    }

    /// <summary>
    /// Reuses the stored mask for the layer's identity when there is one. For image layers any
    /// stored mask is kept whatever its size. For other layers it is kept only when its size equals
    /// the current painter size. For example, a drawing layer's 800x600 mask is replaced by a new
    /// blank 1024x768 mask once the painter bitmap is 1024x768, and its painted content is dropped.
    /// A new mask is registered in both LayerMasks and LayersWithMask.
    /// </summary>
    public PainterLayerMask GetOrCreateLayerMask(PainterLayerItem layer, int painterWidth, int painterHeight, double painterDpiX, double painterDpiY)
    {
        var identity = PainterLayerController.GetLayerIdentity(layer);
        // Image layers take the rounded element size. Every other kind takes the painter bitmap
        // size.
        GetLayerMaskSize(layer, painterWidth, painterHeight, out var width, out var height);
        if (_session.LayerMasks.TryGetValue(identity, out var existingMask)
            && (layer.Kind == PainterLayerKind.Image || (existingMask.Width == width && existingMask.Height == height)))
        {
            return existingMask;
        }

        // The painter's DPI is used for every new mask, including image-layer masks whose pixel
        // size comes from the element.
        var mask = new PainterLayerMask(width, height, painterDpiX, painterDpiY);
        _session.LayerMasks[identity] = mask;
        _session.LayersWithMask.Add(identity);
        return mask;
    }

    /// <summary>
    /// Returns a new ordinal-keyed dictionary in which every mask has been replaced by its Clone().
    /// RestoreLayerMasks takes the same shape of dictionary and clones each value again on the way
    /// in.
    /// </summary>
    public Dictionary<string, PainterLayerMask> CloneLayerMasks()
    {
        return _session.LayerMasks.ToDictionary(
            static pair => pair.Key,
            static pair => pair.Value.Clone(),
            StringComparer.Ordinal);
    }

    public Dictionary<string, PainterShapeMask> CloneShapeMasks()
    {
        return _session.ShapeMasks.ToDictionary(
            static pair => pair.Key,
            static pair => pair.Value.Clone(),
            StringComparer.Ordinal);
    }

    /// <summary>
    /// A mask counts as active only when IsFullyVisible is false, so masks that exist but hide
    /// nothing are ignored here and in CountActiveLayerMasks.
    /// </summary>
    public bool HasActiveLayerMasks()
    {
        return _session.LayerMasks.Values.Any(static mask => !mask.IsFullyVisible);
    }

    public int CountActiveLayerMasks()
    {
        return _session.LayerMasks.Values.Count(static mask => !mask.IsFullyVisible);
    }

    /// <summary>
    /// Returns false and changes nothing unless SelectMask has set both ActiveMaskLayer and
    /// ActiveMask. Otherwise it starts a stroke, stamps one dab at the press point and flushes it,
    /// so a click without movement still paints.
    /// </summary>
    public bool BeginStroke(
        Point canvasPoint,
        LayerMaskStrokeContext context)
    {
        if (_session.ActiveMaskLayer is null || _session.ActiveMask is null)
            return false;

        _session.IsLayerMaskDrawing = true;
        // For image layers the canvas point is converted into mask pixels. Every other layer keeps
        // canvas coordinates unchanged.
        _session.LayerMaskLastPoint = GetLayerMaskStampPoint(canvasPoint, _session.ActiveMaskLayer, _session.ActiveMask);
        // The carry is zeroed so the first StampLine segment places its first dab one full spacing
        // away from the press point.
        _session.LayerMaskDistanceCarry = 0;
        _session.ActiveMaskStrokeKey = PainterLayerController.GetLayerIdentity(_session.ActiveMaskLayer);
        // Cleared before the first Stamp, because Stamp appends a before/after record whenever
        // IsLayerMaskDrawing is true.
        _session.LayerMaskStrokeChanges.Clear();
        context.CaptureMouse();
        PainterDebug.Write(() =>
            $"[Painter][LayerMask][Begin] key={_session.ActiveMaskStrokeKey} layer={_session.ActiveMaskLayer.Kind} " +
            $"point={FormatPoint(_session.LayerMaskLastPoint)} mask={_session.ActiveMask.Width}x{_session.ActiveMask.Height} " +
            $"bitmap={DescribeLayerMaskBitmap(_session.ActiveMask)} target={context.DescribeTarget(_session.ActiveMaskLayer)} " +
            $"viewScale={context.EffectiveViewScale:0.####} softSize={context.SoftBrushSize:0.##} maskScale={ResolveLayerMaskCoordinateScale(_session.ActiveMaskLayer, _session.ActiveMask):0.####} " +
            $"hardness={context.SoftBrushHardness:0.##} spacing={ResolveLayerMaskSpacing(context):0.##}");

        var dirtyRect = Stamp(_session.LayerMaskLastPoint, context);
        Flush(dirtyRect, context);
        return true;
    }

    /// <summary>
    /// Returns false when no stroke is running. Returns true with no stamp and no change to the
    /// last point when the button is up. Otherwise it stamps along the segment from the last point
    /// to the new point.
    /// </summary>
    public bool ContinueStroke(Point canvasPoint, bool isPressed, LayerMaskStrokeContext context)
    {
        if (!_session.IsLayerMaskDrawing)
            return false;

        if (!isPressed)
            return true;

        // A null ActiveMaskLayer here makes GetLayerMaskStampPoint return the canvas point
        // unchanged.
        var point = GetLayerMaskStampPoint(canvasPoint, _session.ActiveMaskLayer, _session.ActiveMask);
        var dirtyRect = StampLine(_session.LayerMaskLastPoint, point, context);
        if (!dirtyRect.IsEmpty)
        {
            PainterDebug.Write(() =>
                $"[Painter][LayerMask][Move] key={_session.ActiveMaskStrokeKey} from={FormatPoint(_session.LayerMaskLastPoint)} " +
                $"to={FormatPoint(point)} dirty={context.FormatRect(dirtyRect)}");
        }
        // The last point moves even when the segment was shorter than the spacing and placed no
        // dab. LayerMaskDistanceCarry keeps that leftover distance, so dab spacing stays even
        // across moves.
        _session.LayerMaskLastPoint = point;
        Flush(dirtyRect, context);
        return true;
    }

    /// <summary>
    /// Stamps the release point through ContinueStroke while IsLayerMaskDrawing is still true. If
    /// the flag were cleared first, ContinueStroke would return false and the last segment would be
    /// neither painted nor recorded. The collected changes then go to CommitPixels under the stroke
    /// key.
    /// </summary>
    public bool CompleteStroke(Point canvasPoint, bool isPressed, LayerMaskStrokeContext context)
    {
        if (!_session.IsLayerMaskDrawing)
            return false;

        ContinueStroke(canvasPoint, isPressed, context);
        _session.IsLayerMaskDrawing = false;
        _session.LayerMaskDistanceCarry = 0;
        context.ReleaseMouse();
        // ToArray hands over a snapshot. The list itself is cleared only by the next BeginStroke,
        // so the log below still reports its Count.
        if (_session.ActiveMaskStrokeKey is not null)
            context.CommitPixels(_session.ActiveMaskStrokeKey, _session.LayerMaskStrokeChanges.ToArray());
        PainterDebug.Write(() =>
            $"[Painter][LayerMask][Complete] key={_session.ActiveMaskStrokeKey} changes={_session.LayerMaskStrokeChanges.Count} " +
            $"activeMasks={CountActiveLayerMasks()} target={(_session.ActiveMaskLayer is null ? "none" : context.DescribeTarget(_session.ActiveMaskLayer))}");
        // Cleared after the log so the log can still show which mask the stroke belonged to.
        _session.ActiveMaskStrokeKey = null;
        context.RefreshPreview();
        return true;
    }

    /// <summary>
    /// The three lookups below return null for an unknown identity and never create a mask.
    /// </summary>
    public PainterLayerMask? GetExistingLayerMask(PainterLayerItem layer)
    {
        return _session.LayerMasks.TryGetValue(PainterLayerController.GetLayerIdentity(layer), out var mask)
            ? mask
            : null;
    }

    public PainterLayerMask? GetExistingLayerMask(string identity)
    {
        return _session.LayerMasks.TryGetValue(identity, out var mask)
            ? mask
            : null;
    }

    public PainterShapeMask? GetExistingShapeMask(string identity)
    {
        return _session.ShapeMasks.TryGetValue(identity, out var mask)
            ? mask
            : null;
    }

    /// <summary>
    /// Removes the identity from both layer-mask collections. Shape masks and the session's
    /// ActiveMask reference are left as they are.
    /// </summary>
    public void RemoveLayerMask(string identity)
    {
        _session.LayersWithMask.Remove(identity);
        _session.LayerMasks.Remove(identity);
    }

    /// <summary>
    /// When isSelected is false it only acts if this layer is the active mask layer, and then drops
    /// the active mask. When it is true but the layer has no mask, the mask selection flag is
    /// turned back off. Otherwise the layer becomes the single active layer with its mask as the
    /// editing target, and the tool switches to a black soft brush.
    /// </summary>
    public void SelectMask(
        PainterLayerItem? selectedLayer,
        bool isSelected,
        IReadOnlyList<PainterLayerItem> painterLayers,
        LayerMaskSelectionContext context)
    {
        if (!isSelected)
        {
            if (ReferenceEquals(_session.ActiveMaskLayer, selectedLayer))
            {
                _session.ActiveMaskLayer = null;
                _session.ActiveMask = null;
                context.RefreshActiveDrawingLayerVisibility();
                context.UpdateEditingState();
            }

            return;
        }

        // selectedLayer has to be non-null whenever isSelected is true. The null-forgiving
        // operator means a null here throws at the HasMask read.
        if (!selectedLayer!.HasMask)
        {
            // The sync flag is held only around the property writes and reset in finally, so an
            // exception from a setter cannot leave it set.
            _session.IsSyncingLayerSelection = true;
            try
            {
                selectedLayer.IsMaskSelected = false;
            }
            finally
            {
                _session.IsSyncingLayerSelection = false;
            }

            return;
        }

        _session.IsSyncingLayerSelection = true;
        try
        {
            // Every other layer loses its mask selection. Every layer, including the selected one,
            // loses shape-mask selection. IsActive ends up true only for the selected layer.
            foreach (var item in painterLayers)
            {
                if (!ReferenceEquals(item, selectedLayer))
                    item.IsMaskSelected = false;
                item.IsShapeMaskSelected = false;
                item.IsActive = ReferenceEquals(item, selectedLayer);
            }
        }
        finally
        {
            _session.IsSyncingLayerSelection = false;
        }

        _session.ActiveMainLayerIdentity = PainterLayerController.GetLayerIdentity(selectedLayer);
        _session.ActiveMaskLayer = selectedLayer;
        // Painter bitmap dimensions are passed here, but image layers still get a mask sized from
        // their element (see GetLayerMaskSize).
        _session.ActiveMask = GetOrCreateLayerMask(
            selectedLayer,
            context.PainterBitmapWidth,
            context.PainterBitmapHeight,
            context.PainterDpiX,
            context.PainterDpiY);
        // Selecting a layer mask ends any shape-mask editing target.
        _session.ActiveShapeMaskLayer = null;

        // True for any drawing layer backed by a PainterDrawingLayer, whether or not it is the
        // session's active drawing layer. That distinction is made in the branch below.
        var hasActiveDrawingTarget = selectedLayer.Kind == PainterLayerKind.Drawing && selectedLayer.Target is PainterDrawingLayer;
        if (hasActiveDrawingTarget && selectedLayer.Target is PainterDrawingLayer drawingLayer)
        {
            PainterDebug.Write(() =>
                $"[Painter][LayerMask][SelectActiveDrawing] key={PainterLayerController.GetLayerIdentity(selectedLayer)} " +
                $"drawing={drawingLayer.Name} wasActive={ReferenceEquals(drawingLayer, _session.ActiveDrawingLayer)} " +
                $"currentActive={(_session.ActiveDrawingLayer is null ? "null" : $"drawing:{_session.ActiveDrawingLayer.Id}")} " +
                $"target={context.DescribeTarget(selectedLayer)}");
            // If this is already the active drawing layer, it is set again and layer order is
            // reapplied. If not, the mask goes straight onto its own visual. If the context then
            // reports no mask target for it, the drawing visuals are refreshed and the mask is
            // applied once more.
            if (ReferenceEquals(drawingLayer, _session.ActiveDrawingLayer))
            {
                context.SetActiveDrawingLayer(drawingLayer);
                context.ApplyLayerOrder();
            }
            else
            {
                context.ApplyLayerMask(selectedLayer);
                if (!context.HasLayerMaskTarget(selectedLayer))
                {
                    context.RefreshDrawingLayerVisuals();
                    context.ApplyLayerMask(selectedLayer);
                    PainterDebug.Write(() =>
                        $"[Painter][LayerMask][SelectRefreshVisual] key={PainterLayerController.GetLayerIdentity(selectedLayer)} " +
                        $"target={context.DescribeTarget(selectedLayer)}");
                }
            }
        }

        // Non-drawing selections still need the active drawing layer's visibility refreshed, which
        // the drawing branch leaves out.
        if (!hasActiveDrawingTarget)
        {
            context.RefreshActiveDrawingLayerVisibility();
        }
        context.UpdateEditingState();
        // Set after GetOrCreateLayerMask, so the thumbnail shows the mask instance that strokes
        // will now paint into.
        selectedLayer.MaskPreview = _session.ActiveMask.Preview;
        // Black has luminance 0, below the 128 threshold of IsMaskRevealColor, so strokes start
        // out hiding pixels. A colour at or above 128, such as white, reveals them.
        context.SetSoftBrushColor(Colors.Black);
        context.SetToolbarTool(DrawingTool.SoftBrush);
        PainterDebug.Write(() =>
            $"[Painter][LayerMask][Select] selected={selectedLayer.Kind} key={PainterLayerController.GetLayerIdentity(selectedLayer)} " +
            $"mask={_session.ActiveMask.Width}x{_session.ActiveMask.Height} fullyVisible={_session.ActiveMask.IsFullyVisible} " +
            $"target={context.DescribeTarget(selectedLayer)} activeMasks={CountActiveLayerMasks()}");
    }

    /// <summary>
    /// Replaces every layer mask with a clone of the given ones and registers each key again in
    /// LayersWithMask. ActiveMask is then bound to the restored instance for the active layer, or
    /// to null when that layer has none. Without this rebinding, later strokes would paint into the
    /// mask object from before the restore.
    /// </summary>
    public void RestoreLayerMasks(Dictionary<string, PainterLayerMask> masks)
    {
        _session.LayerMasks.Clear();
        _session.LayersWithMask.Clear();
        foreach (var pair in masks)
        {
            _session.LayerMasks[pair.Key] = pair.Value.Clone();
            _session.LayersWithMask.Add(pair.Key);
        }

        _session.ActiveMask = _session.ActiveMaskLayer is not null && _session.LayerMasks.TryGetValue(PainterLayerController.GetLayerIdentity(_session.ActiveMaskLayer), out var activeMask)
            ? activeMask
            : null;
    }

    /// <summary>
    /// Clones the given shape masks into the session. The active shape-mask layer is cleared when
    /// its identity has no shape mask after the restore.
    /// </summary>
    public void RestoreShapeMasks(Dictionary<string, PainterShapeMask> shapeMasks)
    {
        _session.ShapeMasks.Clear();
        foreach (var pair in shapeMasks)
            _session.ShapeMasks[pair.Key] = pair.Value.Clone();

        if (_session.ActiveShapeMaskLayer is not null && !_session.ShapeMasks.ContainsKey(PainterLayerController.GetLayerIdentity(_session.ActiveShapeMaskLayer)))
            _session.ActiveShapeMaskLayer = null;
    }

    /// <summary>
    /// Clears every mask collection and every active mask reference. The stroke flag, stroke key
    /// and change list are not touched.
    /// </summary>
    public void ResetLayerMasks()
    {
        _session.LayerMasks.Clear();
        _session.LayersWithMask.Clear();
        _session.ShapeMasks.Clear();
        _session.ActiveMaskLayer = null;
        _session.ActiveMask = null;
        _session.ActiveShapeMaskLayer = null;
    }

    /// <summary>
    /// First clears the opacity mask on the shared soft-brush and ink surfaces. Then it applies
    /// each layer in list order, and the active drawing layer puts its own brush back on those
    /// surfaces when the loop reaches it. The clear phase and the per-layer phase are timed
    /// separately with Stopwatch ticks for a performance log.
    /// </summary>
    public void ApplyLayerMasks(
        IReadOnlyList<PainterLayerItem> painterLayers,
        LayerMaskVisualContext context)
    {
        var totalStart = Stopwatch.GetTimestamp();
        PainterDebug.Write(() =>
            $"[Painter][LayerMask][ApplyAll][Begin] layers={painterLayers.Count} activeDrawing={(_session.ActiveDrawingLayer is null ? "null" : $"drawing:{_session.ActiveDrawingLayer.Id}")} " +
            $"activeMaskLayer={(_session.ActiveMaskLayer is null ? "null" : PainterLayerController.GetLayerIdentity(_session.ActiveMaskLayer))} masks={_session.LayerMasks.Count} activeMasks={CountActiveLayerMasks()} " +
            $"softMaskBefore={DescribeOpacityMask(context.SoftBrushLayer)} inkMaskBefore={DescribeOpacityMask(context.Ink)}");
        var clearActiveDrawingStart = Stopwatch.GetTimestamp();
        // Without this clear, when no layer in the list is the active drawing layer, the shared
        // surfaces would keep the mask of whichever layer last used them.
        ApplyDrawingLayerMask(null, context);
        var drawingTicks = Stopwatch.GetTimestamp() - clearActiveDrawingStart;
        long layerTicks = 0;
        foreach (var layer in painterLayers)
        {
            var start = Stopwatch.GetTimestamp();
            ApplyLayerMask(layer, context);
            layerTicks += Stopwatch.GetTimestamp() - start;
        }
        PainterDebug.Write(() =>
            $"[Painter][LayerMask][ApplyAll][End] activeDrawing={(_session.ActiveDrawingLayer is null ? "null" : $"drawing:{_session.ActiveDrawingLayer.Id}")} " +
            $"softMaskAfter={DescribeOpacityMask(context.SoftBrushLayer)} inkMaskAfter={DescribeOpacityMask(context.Ink)}");
        PainterDebug.Write(() =>
            $"[Painter][LayerPerf][ApplyMasks] totalMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - totalStart):0.###} " +
            $"clearActiveMs={TicksToMilliseconds(drawingTicks):0.###} layerMasksMs={TicksToMilliseconds(layerTicks):0.###} " +
            $"layers={painterLayers.Count} masks={_session.LayerMasks.Count} activeMasks={CountActiveLayerMasks()} shapeMasks={_session.ShapeMasks.Count}");
    }

    /// <summary>
    /// Puts the layer's effective mask brush on the right visual, or clears it. Active drawing
    /// layers use the shared soft-brush and ink surfaces. Inactive drawing layers use their own
    /// visual. Images use ImageOpacityMask or a baked source preview. Any other UIElement target
    /// uses OpacityMask.
    /// </summary>
    public void ApplyLayerMask(
        PainterLayerItem layer,
        LayerMaskVisualContext context)
    {
        var identity = PainterLayerController.GetLayerIdentity(layer);
        var mask = GetExistingLayerMask(identity);
        var shapeMask = GetExistingShapeMask(identity);
        // HasShapeMask reports whether a shape mask entry exists at all. The local hasShapeMask is
        // true only when its alpha data is complete enough to render.
        var hasShapeMask = HasRenderedShapeMask(shapeMask);
        layer.HasShapeMask = shapeMask is not null;
        layer.ShapeMaskPreview = shapeMask?.Preview;
        // A mask that exists but is fully visible skips this clearing branch. Further down,
        // CreateEffectiveLayerMaskBrush returns null for it, which clears the target's mask
        // anyway.
        if (mask is null && !hasShapeMask)
        {
            layer.MaskPreview = null;
            if (layer.Kind == PainterLayerKind.Drawing)
            {
                // The active drawing layer is shown through the shared SoftBrushLayer and Ink
                // surfaces rather than its own visual, so those are the surfaces that get cleared.
                if (IsActiveDrawingLayer(layer))
                {
                    ApplyDrawingLayerMask(null, context);
                    PainterDebug.Write(() => $"[Painter][LayerMask][ClearActiveDrawing] key={identity} target={DescribeLayerMaskTarget(layer, context)}");
                    return;
                }

                var inactiveDrawingTarget = GetLayerMaskTarget(layer, context);
                if (inactiveDrawingTarget is not null)
                {
                    inactiveDrawingTarget.OpacityMask = null;
                    PainterDebug.WriteVerbose(() =>
                        $"[Painter][LayerMask][ClearInactiveDrawing] key={identity} target={DescribeLayerMaskTarget(layer, context)} " +
                        $"opacityMask={DescribeOpacityMask(inactiveDrawingTarget)}");
                }

                return;
            }

            if (layer.Target is ImageItem imageWithoutMask)
            {
                imageWithoutMask.ImageOpacityMask = null;
                // Document-source images may be showing a preview with the mask baked into Source.
                // Putting OriginalSource back removes that preview.
                if (imageWithoutMask.IsDocumentSource && imageWithoutMask.OriginalSource is not null)
                {
                    imageWithoutMask.Source = imageWithoutMask.OriginalSource;
                }
                PainterDebug.Write(() => $"[Painter][LayerMask][ClearImage] key={identity} target={DescribeLayerMaskTarget(layer, context)}");
                return;
            }

            var target = GetLayerMaskTarget(layer, context);
            if (target is not null)
            {
                target.OpacityMask = null;
                PainterDebug.Write(() =>
                    $"[Painter][LayerMask][ClearElement] key={identity} target={DescribeLayerMaskTarget(layer, context)} " +
                    $"opacityMask={DescribeOpacityMask(target)}");
            }

            return;
        }

        // Null when only a shape mask exists for this identity.
        layer.MaskPreview = mask?.Preview;
        if (layer.Kind == PainterLayerKind.Drawing)
        {
            if (IsActiveDrawingLayer(layer))
            {
                ApplyDrawingLayerMask(CreateEffectiveLayerMaskBrush(layer, mask, shapeMask), context);
                PainterDebug.Write(() =>
                    $"[Painter][LayerMask][ApplyDrawing] key={identity} mask={(mask is null ? "none" : $"{mask.Width}x{mask.Height}")} " +
                    $"shape={(hasShapeMask ? $"{shapeMask!.AlphaWidth}x{shapeMask.AlphaHeight}" : "none")} softOpacityMask={DescribeOpacityMask(context.SoftBrushLayer)} inkOpacityMask={DescribeOpacityMask(context.Ink)} " +
                    $"activeMasks={CountActiveLayerMasks()}");
            }
            else
            {
                var brush = CreateEffectiveLayerMaskBrush(layer, mask, shapeMask);
                var inactiveDrawingTarget = GetLayerMaskTarget(layer, context);
                if (inactiveDrawingTarget is not null)
                {
                    inactiveDrawingTarget.OpacityMask = brush;
                    PainterDebug.Write(() =>
                        $"[Painter][LayerMask][ApplyInactiveDrawing] key={identity} mask={(mask is null ? "none" : $"{mask.Width}x{mask.Height}")} " +
                        $"shape={(hasShapeMask ? $"{shapeMask!.AlphaWidth}x{shapeMask.AlphaHeight}" : "none")} target={DescribeLayerMaskTarget(layer, context)} opacityMask={DescribeOpacityMask(inactiveDrawingTarget)} " +
                        $"activeMasks={CountActiveLayerMasks()}");
                }
            }

            return;
        }

        // For images, a document-source image with only a layer mask gets the mask baked into its
        // Source; a true result means nothing else is needed. In every other image case,
        // OpacityMask is cleared and ImageOpacityMask carries the brush. Non-image layers whose
        // Target is not a UIElement return without logging.
        var brushForLayer = CreateEffectiveLayerMaskBrush(layer, mask, shapeMask);
        var element = GetLayerMaskTarget(layer, context);
        if (layer.Target is ImageItem image)
        {
            if (mask is not null && !hasShapeMask && ApplySourceImageMaskPreview(image, mask, context, "Apply"))
            {
                return;
            }

            image.OpacityMask = null;
            image.ImageOpacityMask = brushForLayer;
        }
        else
        {
            if (element is null)
                return;

            element.OpacityMask = brushForLayer;
        }

        PainterDebug.Write(() =>
            $"[Painter][LayerMask][Apply] key={identity} layer={layer.Kind} mask={(mask is null ? "none" : $"{mask.Width}x{mask.Height}")} " +
            $"shape={(hasShapeMask ? $"{shapeMask!.AlphaWidth}x{shapeMask.AlphaHeight}" : "none")} target={DescribeLayerMaskTarget(layer, context)} opacityMask={DescribeOpacityMask(element)} " +
            $"activeMasks={CountActiveLayerMasks()}");
    }

    /// <summary>
    /// Refreshes one layer's brush after painting. The optional dirty rect is in mask pixels and
    /// only affects the document-source preview and the combined-bitmap update. When there is no
    /// renderable shape mask, a target that already has a brush keeps it unchanged.
    /// </summary>
    public void EnsureLayerMaskBrush(
        PainterLayerItem layer,
        LayerMaskVisualContext context,
        Int32Rect? dirtyRect = null)
    {
        var identity = PainterLayerController.GetLayerIdentity(layer);
        var shapeMask = GetExistingShapeMask(identity);
        var hasShapeMask = HasRenderedShapeMask(shapeMask);
        var element = GetLayerMaskTarget(layer, context);
        if (layer.Target is ImageItem image)
        {
            if (image.IsDocumentSource && !hasShapeMask)
            {
                // This creates a mask entry for the image layer if none exists yet, even when
                // nothing has been painted.
                var maskForPreview = GetOrCreateLayerMask(layer, context.PainterBitmapWidth, context.PainterBitmapHeight, context.PainterDpiX, context.PainterDpiY);
                ApplySourceImageMaskPreview(image, maskForPreview, context, "Ensure", dirtyRect);
                return;
            }

            if (!hasShapeMask && image.ImageOpacityMask is not null)
            {
                return;
            }
        }
        else if (!hasShapeMask && element?.OpacityMask is not null)
        {
            return;
        }

        var mask = GetOrCreateLayerMask(layer, context.PainterBitmapWidth, context.PainterBitmapHeight, context.PainterDpiX, context.PainterDpiY);
        // A fully visible mask with no shape mask returns here without removing any brush already
        // on the target.
        if (mask.IsFullyVisible && !hasShapeMask)
            return;

        // Only the combined layer-and-shape path uses dirtyRect, to patch the cached combined
        // bitmap instead of rebuilding it.
        var brush = CreateEffectiveLayerMaskBrush(layer, mask, shapeMask, dirtyRect);
        if (layer.Kind == PainterLayerKind.Drawing)
        {
            if (IsActiveDrawingLayer(layer))
            {
                ApplyDrawingLayerMask(brush, context);
                PainterDebug.Write(() =>
                    $"[Painter][LayerMask][EnsureDrawingBrush] key={identity} mask={mask.Width}x{mask.Height} fullyVisible={mask.IsFullyVisible} " +
                    $"shape={(hasShapeMask ? $"{shapeMask!.AlphaWidth}x{shapeMask.AlphaHeight}" : "none")} softOpacityMask={DescribeOpacityMask(context.SoftBrushLayer)} inkOpacityMask={DescribeOpacityMask(context.Ink)}");
            }
            else if (element is not null)
            {
                element.OpacityMask = brush;
                PainterDebug.Write(() =>
                    $"[Painter][LayerMask][EnsureInactiveDrawingBrush] key={identity} mask={mask.Width}x{mask.Height} fullyVisible={mask.IsFullyVisible} " +
                    $"shape={(hasShapeMask ? $"{shapeMask!.AlphaWidth}x{shapeMask.AlphaHeight}" : "none")} target={DescribeLayerMaskTarget(layer, context)} opacityMask={DescribeOpacityMask(element)}");
            }

            return;
        }

        if (layer.Target is ImageItem imageBrush)
        {
            if (!hasShapeMask && ApplySourceImageMaskPreview(imageBrush, mask, context, "Ensure", dirtyRect))
            {
                return;
            }

            imageBrush.OpacityMask = null;
            imageBrush.ImageOpacityMask = brush;
        }
        else if (element is not null)
        {
            element.OpacityMask = brush;
        }
        else
        {
            return;
        }

        PainterDebug.Write(() =>
            $"[Painter][LayerMask][EnsureBrush] key={identity} layer={layer.Kind} mask={mask.Width}x{mask.Height} fullyVisible={mask.IsFullyVisible} " +
            $"shape={(hasShapeMask ? $"{shapeMask!.AlphaWidth}x{shapeMask.AlphaHeight}" : "none")} target={DescribeLayerMaskTarget(layer, context)} opacityMask={DescribeOpacityMask(element)}");
    }

    /// <summary>
    /// Returns when there is no active mask or no active mask layer. Otherwise the mask refreshes
    /// its preview and the layer's MaskPreview is set to it.
    /// </summary>
    public void RefreshActiveMaskPreview()
    {
        if (_session.ActiveMask is null || _session.ActiveMaskLayer is null)
            return;

        _session.ActiveMask.RefreshPreview();
        _session.ActiveMaskLayer.MaskPreview = _session.ActiveMask.Preview;
    }

    /// <summary>
    /// The active drawing layer maps to the shared SoftBrushLayer. Other drawing layers map to
    /// their visual from the context. Every other kind maps to its Target cast to UIElement, which
    /// is null for non-UI targets.
    /// </summary>
    public UIElement? GetLayerMaskTarget(PainterLayerItem layer, LayerMaskVisualContext context)
    {
        if (layer.Kind == PainterLayerKind.Drawing && layer.Target is PainterDrawingLayer drawingLayer)
        {
            return ReferenceEquals(drawingLayer, _session.ActiveDrawingLayer)
                ? context.SoftBrushLayer
                : context.GetDrawingLayerVisual(drawingLayer);
        }

        return layer.Target as UIElement;
    }

    /// <summary>
    /// Debug text only: the target's type name plus size, visibility and z-index when it is a
    /// FrameworkElement, or "null" when there is no target.
    /// </summary>
    public string DescribeLayerMaskTarget(PainterLayerItem layer, LayerMaskVisualContext context)
    {
        var target = GetLayerMaskTarget(layer, context);
        return target is FrameworkElement element
            ? $"{target.GetType().Name} actual={element.ActualWidth:0.##}x{element.ActualHeight:0.##} desired={element.DesiredSize.Width:0.##}x{element.DesiredSize.Height:0.##} " +
              $"visibility={element.Visibility} z={Panel.GetZIndex(element)}"
            : target?.GetType().Name ?? "null";
    }

    /// <summary>
    /// Makes a fresh brush for rendering, with no caching on the layer-mask-only path. There are
    /// three cases: without a renderable shape mask it returns the layer-mask brush, or null if the
    /// mask is missing or fully visible; a shape mask alone gives the shape brush; both together
    /// give the combined brush. The optional viewbox is in absolute bitmap units and picks a
    /// sub-region.
    /// </summary>
    public Brush? CreateRenderingLayerMaskBrush(string identity, Rect? viewbox = null)
    {
        var mask = GetExistingLayerMask(identity);
        var shapeMask = GetExistingShapeMask(identity);
        if (!HasRenderedShapeMask(shapeMask))
        {
            return mask is not null && !mask.IsFullyVisible
                ? PainterWpfRenderHelpers.CreateRenderingLayerMaskBrush(mask.Bitmap, viewbox)
                : null;
        }

        if (mask is null || mask.IsFullyVisible)
            return CreateShapeMaskBrush(shapeMask!, viewbox);

        return CreateCombinedMaskBrush(mask, shapeMask!, viewbox);
    }

    /// <summary>
    /// Returns a shape-mask brush only when the alpha data is renderable, and null otherwise.
    /// </summary>
    public Brush? CreateRenderingShapeMaskBrush(string identity, Rect? viewbox = null)
    {
        var shapeMask = GetExistingShapeMask(identity);
        return HasRenderedShapeMask(shapeMask)
            ? CreateShapeMaskBrush(shapeMask!, viewbox)
            : null;
    }

    /// <summary>
    /// Rec. 601 luma weights that add up to 1.0, so a grey of value g has luminance g. Pure red
    /// (255,0,0) gives 76.2 and hides. Grey 128 gives exactly 128 and reveals.
    /// </summary>
    public static bool IsMaskRevealColor(Color color) => color.R * 0.299 + color.G * 0.587 + color.B * 0.114 >= 128;

    /// <summary>
    /// False for a null mask, an empty alpha array, a zero dimension, or a length that does not
    /// match the dimensions. A 100x50 shape mask needs exactly 5000 alpha bytes.
    /// </summary>
    private static bool HasRenderedShapeMask(PainterShapeMask? shapeMask)
    {
        var alpha = shapeMask?.Alpha;
        return alpha is not null
               && alpha.Length > 0
               && shapeMask!.AlphaWidth > 0
               && shapeMask.AlphaHeight > 0
               && alpha.Length == shapeMask.AlphaWidth * shapeMask.AlphaHeight;
    }

    /// <summary>
    /// Makes the same three-way choice as CreateRenderingLayerMaskBrush, without a viewbox. It can
    /// reuse brushes cached on the shape mask and can pass dirtyRect on to the combined-bitmap
    /// update.
    /// </summary>
    private static Brush? CreateEffectiveLayerMaskBrush(
        PainterLayerItem layer,
        PainterLayerMask? mask,
        PainterShapeMask? shapeMask,
        Int32Rect? dirtyRect = null)
    {
        if (!HasRenderedShapeMask(shapeMask))
        {
            return mask is not null && !mask.IsFullyVisible
                ? CreateLayerMaskBrush(mask, layer)
                : null;
        }

        return mask is null || mask.IsFullyVisible
            ? CreateShapeMaskBrush(shapeMask!)
            : CreateCombinedMaskBrush(mask, shapeMask!, dirtyRect: dirtyRect);
    }

    /// <summary>
    /// A shape mask with a preview translation gets a new VisualBrush on every call. A viewbox gets
    /// a new ImageBrush. Otherwise the brush is built once and kept in CachedBrush.
    /// </summary>
    private static Brush CreateShapeMaskBrush(PainterShapeMask shapeMask, Rect? viewbox = null)
    {
        if (shapeMask.HasPreviewTranslation)
        {
            return CreateTranslatedShapeMaskBrush(shapeMask, null, viewbox);
        }

        var bitmap = GetOrCreateShapeMaskBitmap(shapeMask);
        if (viewbox.HasValue)
            return CreateLayerMaskBrush(bitmap, viewbox);

        return shapeMask.CachedBrush ??= CreateLayerMaskBrush(bitmap);
    }

    /// <summary>
    /// Built once from the alpha array at 96 DPI, frozen, and kept in CachedBitmap.
    /// </summary>
    private static BitmapSource GetOrCreateShapeMaskBitmap(PainterShapeMask shapeMask)
    {
        return shapeMask.CachedBitmap ??= CreateMaskBitmapFromAlpha(
            shapeMask.Alpha,
            shapeMask.AlphaWidth,
            shapeMask.AlphaHeight,
            ShapeMaskDpi,
            ShapeMaskDpi);
    }

    /// <summary>
    /// With a preview translation, the layer bitmap is composed as an opacity mask inside a
    /// VisualBrush. Otherwise a multiplied bitmap is used. CachedCombinedBrush is nulled whenever a
    /// new combined bitmap is built, so the ??= below wraps the current bitmap.
    /// </summary>
    private static Brush CreateCombinedMaskBrush(PainterLayerMask mask, PainterShapeMask shapeMask, Rect? viewbox = null, Int32Rect? dirtyRect = null)
    {
        if (shapeMask.HasPreviewTranslation)
        {
            return CreateTranslatedShapeMaskBrush(shapeMask, mask.Bitmap, viewbox);
        }

        var bitmap = GetOrCreateCombinedMaskBitmap(mask, shapeMask, dirtyRect);
        if (viewbox.HasValue)
            return CreateLayerMaskBrush(bitmap, viewbox);

        return shapeMask.CachedCombinedBrush ??= CreateLayerMaskBrush(bitmap);
    }

    /// <summary>
    /// Draws the shape bitmap stretched over a canvas of the larger of the two mask sizes and
    /// shifts it by PreviewTranslation scaled into canvas units. The canvas clips whatever is
    /// shifted outside. The layer bitmap, when given, multiplies the result as the canvas opacity
    /// mask. Example: a 500x400 shape with a 1000x800 layer mask gives a 1000x800 canvas, scale 2,
    /// and a translation of (10,5) becomes (20,10).
    /// </summary>
    private static VisualBrush CreateTranslatedShapeMaskBrush(PainterShapeMask shapeMask, BitmapSource? layerMaskBitmap, Rect? viewbox)
    {
        var shapeBitmap = GetOrCreateShapeMaskBitmap(shapeMask);
        var width = Math.Max(shapeMask.AlphaWidth, layerMaskBitmap?.PixelWidth ?? 0);
        var height = Math.Max(shapeMask.AlphaHeight, layerMaskBitmap?.PixelHeight ?? 0);
        // A minimum of 1 keeps the canvas from having zero size when both sources report zero.
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        var scaleX = width / (double)Math.Max(1, shapeMask.AlphaWidth);
        var scaleY = height / (double)Math.Max(1, shapeMask.AlphaHeight);
        var image = new Image
        {
            Source = shapeBitmap,
            Width = width,
            Height = height,
            Stretch = Stretch.Fill,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            RenderTransform = new TranslateTransform(
                shapeMask.PreviewTranslation.X * scaleX,
                shapeMask.PreviewTranslation.Y * scaleY)
        };
        var canvas = new Canvas
        {
            Width = width,
            Height = height,
            ClipToBounds = true,
            Background = Brushes.Transparent,
            IsHitTestVisible = false,
            Children = { image }
        };
        if (layerMaskBitmap is not null)
        {
            canvas.OpacityMask = CreateLayerMaskBrush(layerMaskBitmap);
        }

        var size = new Size(width, height);
        // The canvas has no parent, so it is measured and arranged here to give the image a size
        // and position before the VisualBrush draws it.
        canvas.Measure(size);
        canvas.Arrange(new Rect(size));
        // The absolute viewbox defaults to the whole canvas.
        var brush = new VisualBrush(canvas)
        {
            Stretch = Stretch.Fill,
            ViewboxUnits = BrushMappingMode.Absolute,
            Viewbox = viewbox ?? new Rect(0, 0, width, height),
            AlignmentX = AlignmentX.Left,
            AlignmentY = AlignmentY.Top
        };
        return brush;
    }

    /// <summary>
    /// Returns the cached combined bitmap unchanged when its recorded version equals mask.Version.
    /// When a non-empty dirty rect is given and the cache is a WriteableBitmap of the current
    /// combined size, only that region is rewritten in place. Otherwise the whole bitmap is
    /// rebuilt.
    /// </summary>
    private static BitmapSource GetOrCreateCombinedMaskBitmap(PainterLayerMask mask, PainterShapeMask shapeMask, Int32Rect? dirtyRect = null)
    {
        if (shapeMask.CachedCombinedBitmap is not null && shapeMask.CachedCombinedMaskVersion == mask.Version)
            return shapeMask.CachedCombinedBitmap;

        if (dirtyRect is { } targetDirtyRect
            && !targetDirtyRect.IsEmpty
            && shapeMask.CachedCombinedBitmap is WriteableBitmap writeable
            && shapeMask.CachedCombinedMaskVersion >= 0
            && writeable.PixelWidth == Math.Max(mask.Width, shapeMask.AlphaWidth)
            && writeable.PixelHeight == Math.Max(mask.Height, shapeMask.AlphaHeight))
        {
            UpdateCombinedMaskBitmapDirtyRect(writeable, mask, shapeMask, targetDirtyRect);
            // Recording the version makes the next call with no new strokes return at the first
            // check.
            shapeMask.CachedCombinedMaskVersion = mask.Version;
            return writeable;
        }

        shapeMask.CachedCombinedBitmap = CreateCombinedMaskBitmap(mask, shapeMask);
        // The old cached brush wraps the replaced bitmap, so it is dropped and rebuilt by
        // CreateCombinedMaskBrush.
        shapeMask.CachedCombinedBrush = null;
        shapeMask.CachedCombinedMaskVersion = mask.Version;
        return shapeMask.CachedCombinedBitmap;
    }

    /// <summary>
    /// Samples both masks into a grid of the larger width and height by nearest neighbour and
    /// multiplies their alphas. For example, 200 and 128 give 200*128/255 = 100 after integer
    /// truncation. A 0 in either mask gives 0, and 255 in both gives 255.
    /// </summary>
    private static BitmapSource CreateCombinedMaskBitmap(PainterLayerMask mask, PainterShapeMask shapeMask)
    {
        var width = Math.Max(mask.Width, shapeMask.AlphaWidth);
        var height = Math.Max(mask.Height, shapeMask.AlphaHeight);
        var alpha = new byte[width * height];
        for (var y = 0; y < height; y++)
        {
            var maskY = ScaleCoordinate(y, height, mask.Height);
            var shapeY = ScaleCoordinate(y, height, shapeMask.AlphaHeight);
            for (var x = 0; x < width; x++)
            {
                var maskX = ScaleCoordinate(x, width, mask.Width);
                var shapeX = ScaleCoordinate(x, width, shapeMask.AlphaWidth);
                var layerAlpha = mask.GetAlpha(maskX, maskY);
                var shapeAlpha = shapeMask.Alpha[shapeY * shapeMask.AlphaWidth + shapeX];
                alpha[y * width + x] = (byte)(layerAlpha * shapeAlpha / 255);
            }
        }

        // Pbgra32 with B, G, R and A all equal to the alpha value is premultiplied white at that
        // opacity, so only the alpha matters to an opacity mask.
        var bitmap = new WriteableBitmap(width, height, mask.DpiX, mask.DpiY, PixelFormats.Pbgra32, null);
        bitmap.WritePixels(
            new Int32Rect(0, 0, width, height),
            CreatePbgraMaskPixels(alpha, width, new Int32Rect(0, 0, width, height)),
            width * 4,
            0);
        return bitmap;
    }

    /// <summary>
    /// Scales the mask-pixel dirty rect onto the combined bitmap, recomputes only that region and
    /// writes it into the bitmap in place. It returns early when the scaled rect is empty, and logs
    /// timing only when the update takes 8 ms or more.
    /// </summary>
    private static void UpdateCombinedMaskBitmapDirtyRect(WriteableBitmap bitmap, PainterLayerMask mask, PainterShapeMask shapeMask, Int32Rect maskDirtyRect)
    {
        var start = Stopwatch.GetTimestamp();
        var rect = ScaleRect(maskDirtyRect, mask.Width, mask.Height, bitmap.PixelWidth, bitmap.PixelHeight);
        if (rect.IsEmpty)
            return;

        var pixelsStart = Stopwatch.GetTimestamp();
        var pixels = CreateCombinedMaskPbgraPixels(mask, shapeMask, rect, bitmap.PixelWidth, bitmap.PixelHeight);
        var pixelsTicks = Stopwatch.GetTimestamp() - pixelsStart;
        var writeStart = Stopwatch.GetTimestamp();
        bitmap.WritePixels(
            rect,
            pixels,
            rect.Width * 4,
            0);
        var writeTicks = Stopwatch.GetTimestamp() - writeStart;
        var totalTicks = Stopwatch.GetTimestamp() - start;
        if (TicksToMilliseconds(totalTicks) >= 8)
        {
            PainterDebug.Write(() =>
                $"[Painter][LayerPerf][CombinedMaskDirty] totalMs={TicksToMilliseconds(totalTicks):0.###} pixelsMs={TicksToMilliseconds(pixelsTicks):0.###} " +
                $"writeMs={TicksToMilliseconds(writeTicks):0.###} rect={FormatRect(rect)} maskDirty={FormatRect(maskDirtyRect)} mask={mask.Width}x{mask.Height} shape={shapeMask.AlphaWidth}x{shapeMask.AlphaHeight} " +
                $"bitmap={bitmap.PixelWidth}x{bitmap.PixelHeight} fastSameSize={mask.Width == bitmap.PixelWidth && mask.Height == bitmap.PixelHeight && shapeMask.AlphaWidth == bitmap.PixelWidth && shapeMask.AlphaHeight == bitmap.PixelHeight}");
        }
    }

    /// <summary>
    /// When both masks match the combined size, it indexes their buffers directly. Otherwise every
    /// pixel in the rect is mapped back into each mask with ScaleCoordinate.
    /// </summary>
    private static byte[] CreateCombinedMaskPbgraPixels(PainterLayerMask mask, PainterShapeMask shapeMask, Int32Rect rect, int combinedWidth, int combinedHeight)
    {
        if (mask.Width == combinedWidth
            && mask.Height == combinedHeight
            && shapeMask.AlphaWidth == combinedWidth
            && shapeMask.AlphaHeight == combinedHeight)
        {
            return CreateCombinedMaskPbgraPixelsSameSize(mask, shapeMask, rect);
        }

        var pixels = new byte[rect.Width * rect.Height * 4];
        var destination = 0;
        for (var y = 0; y < rect.Height; y++)
        {
            var combinedY = rect.Y + y;
            var maskY = ScaleCoordinate(combinedY, combinedHeight, mask.Height);
            var shapeY = ScaleCoordinate(combinedY, combinedHeight, shapeMask.AlphaHeight);
            for (var x = 0; x < rect.Width; x++)
            {
                var combinedX = rect.X + x;
                var maskX = ScaleCoordinate(combinedX, combinedWidth, mask.Width);
                var shapeX = ScaleCoordinate(combinedX, combinedWidth, shapeMask.AlphaWidth);
                var alpha = (byte)(mask.GetAlpha(maskX, maskY) * shapeMask.Alpha[shapeY * shapeMask.AlphaWidth + shapeX] / 255);
                pixels[destination++] = alpha;
                pixels[destination++] = alpha;
                pixels[destination++] = alpha;
                pixels[destination++] = alpha;
            }
        }

        return pixels;
    }

    /// <summary>
    /// Relies on both alpha buffers being laid out row by row with mask.Width bytes per row, which
    /// the caller guarantees by checking that all sizes are equal. The mask buffer is only read
    /// here.
    /// </summary>
    private static byte[] CreateCombinedMaskPbgraPixelsSameSize(PainterLayerMask mask, PainterShapeMask shapeMask, Int32Rect rect)
    {
        var pixels = new byte[rect.Width * rect.Height * 4];
        var maskAlpha = mask.GetAlphaBufferForReadOnly();
        var shapeAlpha = shapeMask.Alpha;
        var destination = 0;
        for (var y = 0; y < rect.Height; y++)
        {
            var source = (rect.Y + y) * mask.Width + rect.X;
            for (var x = 0; x < rect.Width; x++)
            {
                var alpha = (byte)(maskAlpha[source + x] * shapeAlpha[source + x] / 255);
                pixels[destination++] = alpha;
                pixels[destination++] = alpha;
                pixels[destination++] = alpha;
                pixels[destination++] = alpha;
            }
        }

        return pixels;
    }

    /// <summary>
    /// Expands each alpha byte of the rect into four equal Pbgra32 bytes. stride is the row width
    /// of the alpha array in bytes.
    /// </summary>
    private static byte[] CreatePbgraMaskPixels(byte[] alpha, int stride, Int32Rect rect)
    {
        var pixels = new byte[rect.Width * rect.Height * 4];
        var destination = 0;
        for (var y = 0; y < rect.Height; y++)
        {
            var source = (rect.Y + y) * stride + rect.X;
            for (var x = 0; x < rect.Width; x++)
            {
                var value = alpha[source + x];
                pixels[destination++] = value;
                pixels[destination++] = value;
                pixels[destination++] = value;
                pixels[destination++] = value;
            }
        }

        return pixels;
    }

    /// <summary>
    /// The result is frozen, which lets it be stored in the shape mask's bitmap cache and shared by
    /// the brushes built on it.
    /// </summary>
    private static BitmapSource CreateMaskBitmapFromAlpha(byte[] alpha, int width, int height, double dpiX, double dpiY)
    {
        var bgra = new byte[width * height * 4];
        for (var i = 0; i < alpha.Length; i++)
        {
            var value = alpha[i];
            var destination = i * 4;
            bgra[destination] = value;
            bgra[destination + 1] = value;
            bgra[destination + 2] = value;
            bgra[destination + 3] = value;
        }

        var source = BitmapSource.Create(width, height, dpiX, dpiY, PixelFormats.Pbgra32, null, bgra, width * 4);
        source.Freeze();
        return source;
    }

    /// <summary>
    /// Maps a coordinate proportionally, truncates, and clamps to the target range. For example,
    /// 999 of 1000 onto 500 gives 499.5, then 499. A source size of 0 is treated as 1, and a target
    /// size of 0 always gives 0.
    /// </summary>
    private static int ScaleCoordinate(int value, int sourceSize, int targetSize)
    {
        return Math.Clamp((int)(value / (double)Math.Max(1, sourceSize) * targetSize), 0, Math.Max(0, targetSize - 1));
    }

    /// <summary>
    /// ImageBrush.Freeze also freezes its ImageSource, so brushes over a WriteableBitmap stay
    /// unfrozen to keep WritePixels updates working. Other bitmaps get a frozen brush.
    /// </summary>
    public static Brush CreateLayerMaskBrush(BitmapSource bitmap, Rect? viewbox = null)
    {
        var freeze = bitmap is not WriteableBitmap;
        if (viewbox.HasValue)
        {
            var viewboxBrush = new ImageBrush(bitmap)
            {
                Stretch = Stretch.Fill,
                ViewboxUnits = BrushMappingMode.Absolute,
                Viewbox = viewbox.Value,
                AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Top
            };
            if (freeze && viewboxBrush.CanFreeze)
                viewboxBrush.Freeze();

            return viewboxBrush;
        }

        var brush = new ImageBrush(bitmap)
        {
            Stretch = Stretch.Fill,
            AlignmentX = AlignmentX.Left,
            AlignmentY = AlignmentY.Top
        };
        if (freeze && brush.CanFreeze)
            brush.Freeze();

        return brush;
    }

    /// <summary>
    /// Debug text: ImageBrush details when the element's OpacityMask is an ImageBrush, otherwise
    /// the brush type name or "null".
    /// </summary>
    public static string DescribeOpacityMask(UIElement? element)
    {
        return element?.OpacityMask is ImageBrush imageBrush
            ? $"ImageBrush source={DescribeImageSource(imageBrush.ImageSource)} stretch={imageBrush.Stretch} viewport={imageBrush.Viewport} viewportUnits={imageBrush.ViewportUnits} tile={imageBrush.TileMode} align={imageBrush.AlignmentX}/{imageBrush.AlignmentY}"
            : element?.OpacityMask?.GetType().Name ?? "null";
    }

    public static string DescribeImageSource(ImageSource? source)
    {
        return source is BitmapSource bitmap
            ? $"{source.GetType().Name} {bitmap.PixelWidth}x{bitmap.PixelHeight} dpi={bitmap.DpiX:0.##}x{bitmap.DpiY:0.##} frozen={bitmap.IsFrozen}"
            : source?.GetType().Name ?? "null";
    }

    private static string DescribeImage(ImageItem image)
    {
        return $"ImageItem actual={image.ActualWidth:0.##}x{image.ActualHeight:0.##} desired={image.DesiredSize.Width:0.##}x{image.DesiredSize.Height:0.##} " +
               $"size={image.Width:0.##}x{image.Height:0.##} visibility={image.Visibility} z={Panel.GetZIndex(image)}";
    }

    public static string DescribeBitmap(BitmapSource bitmap)
    {
        return $"{bitmap.GetType().Name} {bitmap.PixelWidth}x{bitmap.PixelHeight} dpi={bitmap.DpiX:0.##}x{bitmap.DpiY:0.##} frozen={bitmap.IsFrozen}";
    }

    /// <summary>
    /// Fully visible masks are described with a fixed label, so mask.Bitmap is not read for them.
    /// </summary>
    public static string DescribeLayerMaskBitmap(PainterLayerMask mask)
    {
        return mask.IsFullyVisible
            ? "lazy fully-visible"
            : DescribeBitmap(mask.Bitmap);
    }

    public static string FormatPoint(Point point) => $"{point.X:0.##},{point.Y:0.##}";

    public static string FormatRect(Int32Rect rect) => rect.IsEmpty
        ? "empty"
        : $"{rect.X},{rect.Y},{rect.Width}x{rect.Height}";

    /// <summary>
    /// For image layers this subtracts the element's Canvas offset and scales by the mask size over
    /// the element size. Other layers return the canvas point unchanged. Example: a 400-pixel mask
    /// on an element at left 100 that has been resized to 800 wide maps canvas x 500 to
    /// (500-100)*400/800 = 200.
    /// </summary>
    public static Point GetLayerMaskStampPoint(Point canvasPoint, PainterLayerItem? activeMaskLayer, PainterLayerMask? activeMask)
    {
        if (activeMaskLayer?.Kind != PainterLayerKind.Image || activeMaskLayer.Target is not ImageItem image)
            return canvasPoint;

        return new Point(
            (canvasPoint.X - GetCanvasLeft(image)) * (activeMask?.Width ?? 1) / Math.Max(1, image.Width > 0 ? image.Width : image.ActualWidth),
            (canvasPoint.Y - GetCanvasTop(image)) * (activeMask?.Height ?? 1) / Math.Max(1, image.Height > 0 ? image.Height : image.ActualHeight));
    }

    /// <summary>
    /// The ratio of mask pixels to element units for image layers, and 1 otherwise. With a
    /// 400-pixel mask on an 800-wide element it is 0.5, so a 40-unit brush stamps 20 mask pixels
    /// and covers the same area on screen.
    /// </summary>
    public static double ResolveLayerMaskCoordinateScale(PainterLayerItem? activeMaskLayer, PainterLayerMask? activeMask)
    {
        if (activeMaskLayer?.Kind != PainterLayerKind.Image || activeMaskLayer.Target is not ImageItem image || activeMask is null)
            return 1;

        return activeMask.Width / Math.Max(1, image.Width > 0 ? image.Width : image.ActualWidth);
    }

    /// <summary>
    /// Places dabs at equal spacing along the segment and carries the distance left after the last
    /// dab into the next call. Example: spacing 4, carry 1, distance 10 gives dabs at 3 and 7, and
    /// the carry becomes 10-7 = 3. The next segment's first dab is then at 4-3 = 1, keeping the gap
    /// across the joint at 4.
    /// </summary>
    private Int32Rect StampLine(Point from, Point to, LayerMaskStrokeContext context)
    {
        var delta = to - from;
        var distance = delta.Length;
        // Segments shorter than 0.001 return before the carry is touched.
        if (distance < 0.001)
            return Int32Rect.Empty;

        var direction = delta;
        direction.Normalize();
        var spacing = ResolveLayerMaskSpacing(context);
        var t = spacing - _session.LayerMaskDistanceCarry;
        var dirty = Int32Rect.Empty;
        while (t <= distance)
        {
            dirty = SoftBrushEngine.UnionDirtyRects(dirty, Stamp(from + (direction * t), context));
            t += spacing;
        }

        _session.LayerMaskDistanceCarry = Math.Max(0, distance - (t - spacing));
        return dirty;
    }

    /// <summary>
    /// Colour brightness picks reveal or hide. The brush size is scaled into mask pixels, and dabs
    /// whose bounds fall fully outside the mask are skipped. While a stroke is running, the pixels
    /// of the region are copied before and after the stamp so the change can be undone.
    /// </summary>
    private Int32Rect Stamp(Point center, LayerMaskStrokeContext context)
    {
        if (_session.ActiveMask is null)
            return Int32Rect.Empty;

        var reveal = IsMaskRevealColor(context.SoftBrushColor);
        var brush = context.GetSoftBrushMask(context.SoftBrushSize * ResolveLayerMaskCoordinateScale(_session.ActiveMaskLayer, _session.ActiveMask));
        var dirtyRect = _session.ActiveMask.GetStampBounds(center, brush);
        if (dirtyRect.IsEmpty)
        {
            PainterDebug.Write(() =>
                $"[Painter][LayerMask][StampSkip] center={FormatPoint(center)} brush={brush.Width}x{brush.Height} " +
                $"radius={brush.Radius:0.##} mask={_session.ActiveMask.Width}x{_session.ActiveMask.Height}");
            return Int32Rect.Empty;
        }

        // Outside a stroke no change is recorded, and the before copy is an empty array.
        var before = _session.IsLayerMaskDrawing
            ? _session.ActiveMask.CopyPixels(dirtyRect)
            : [];
        dirtyRect = _session.ActiveMask.Stamp(center, brush, reveal);
        if (_session.IsLayerMaskDrawing)
            _session.LayerMaskStrokeChanges.Add(new BitmapPixelChange(dirtyRect, before, _session.ActiveMask.CopyPixels(dirtyRect)));
        PainterDebug.Write(() =>
            $"[Painter][LayerMask][Stamp] key={_session.ActiveMaskStrokeKey} center={FormatPoint(center)} reveal={reveal} dirty={context.FormatRect(dirtyRect)} " +
            $"brush={brush.Width}x{brush.Height} activePixels={brush.ActivePixels} {DescribeMaskPixelsForDebug(_session.ActiveMask, dirtyRect)}");
        return dirtyRect;
    }

    /// <summary>
    /// Does nothing for an empty rect or a missing active mask or layer. Otherwise the mask flushes
    /// the region, then the context is asked to refresh the layer's brush for that same rect.
    /// </summary>
    private void Flush(Int32Rect dirtyRect, LayerMaskStrokeContext context)
    {
        if (_session.ActiveMask is null || _session.ActiveMaskLayer is null || dirtyRect.IsEmpty)
            return;

        _session.ActiveMask.Flush(dirtyRect);
        context.EnsureBrush(_session.ActiveMaskLayer, dirtyRect);
        PainterDebug.Write(() =>
            $"[Painter][LayerMask][Flush] key={PainterLayerController.GetLayerIdentity(_session.ActiveMaskLayer)} dirty={context.FormatRect(dirtyRect)} " +
            $"mask={_session.ActiveMask.Width}x{_session.ActiveMask.Height} bitmap={DescribeLayerMaskBitmap(_session.ActiveMask)} target={context.DescribeTarget(_session.ActiveMaskLayer)} " +
            $"opacityMask={DescribeOpacityMask(context.GetTarget(_session.ActiveMaskLayer))} {DescribeMaskPixelsForDebug(_session.ActiveMask, dirtyRect)}");
    }

    /// <summary>
    /// Returns an empty string when debugging is off. Pixel statistics are skipped for areas above
    /// 250000 pixels, so a 600x600 rect (360000 pixels) only reports its area.
    /// </summary>
    private static string DescribeMaskPixelsForDebug(PainterLayerMask mask, Int32Rect rect)
    {
        if (!PainterDebug.Enabled)
        {
            return string.Empty;
        }

        var area = rect.Width * rect.Height;
        return area <= 250000 ? mask.DescribePixels(rect) : $"alphaStatsSkipped area={area}";
    }

    /// <summary>
    /// Spacing is scaled into mask pixels with a floor of 0.25. StampLine adds spacing on each
    /// pass, so a spacing of 0 would keep its loop from ever ending.
    /// </summary>
    private double ResolveLayerMaskSpacing(LayerMaskStrokeContext context)
    {
        return Math.Max(0.25, context.ResolveSoftBrushSpacing() * ResolveLayerMaskCoordinateScale(_session.ActiveMaskLayer, _session.ActiveMask));
    }

    /// <summary>
    /// Image layers use the rounded element Width, or ActualWidth when Width is not positive or is
    /// NaN, and the same for height, with a minimum of 1; 399.6 becomes 400. Every other kind uses
    /// the painter bitmap size.
    /// </summary>
    private static void GetLayerMaskSize(PainterLayerItem layer, int painterWidth, int painterHeight, out int width, out int height)
    {
        if (layer.Kind == PainterLayerKind.Image && layer.Target is ImageItem image)
        {
            width = Math.Max(1, (int)Math.Round(image.Width > 0 ? image.Width : image.ActualWidth));
            height = Math.Max(1, (int)Math.Round(image.Height > 0 ? image.Height : image.ActualHeight));
            return;
        }

        width = painterWidth;
        height = painterHeight;
    }

    /// <summary>
    /// Wraps the mask's bitmap in a brush that fills the target.
    /// </summary>
    private static Brush CreateLayerMaskBrush(PainterLayerMask mask, PainterLayerItem layer)
    {
        return CreateLayerMaskBrush(mask.Bitmap);
    }

    /// <summary>
    /// Applies only to document-source images. It bakes the mask into a resampled copy of the
    /// original bitmap and shows that as Source, instead of using an opacity brush. Returns false
    /// when the image is not a document source, or when its original is not a BitmapSource or the
    /// pixels cannot be copied, so the caller falls back to ImageOpacityMask. The cached preview is
    /// reused when the mask version matches and patched when a dirty rect is given.
    /// </summary>
    private static bool ApplySourceImageMaskPreview(ImageItem image, PainterLayerMask mask, LayerMaskVisualContext context, string reason, Int32Rect? dirtyRect = null)
    {
        if (!image.IsDocumentSource)
        {
            return false;
        }

        // Cleared before the OriginalSource check, so a false return from that check still leaves
        // both masks null until the caller sets ImageOpacityMask.
        image.OpacityMask = null;
        image.ImageOpacityMask = null;
        if (image.OriginalSource is not BitmapSource sourceBitmap)
        {
            PainterDebug.Write(() =>
                $"[Painter][LayerMask][SourcePreviewSkip] reason={reason} base={DescribeImageSource(image.OriginalSource)} " +
                $"mask={mask.Width}x{mask.Height} fullyVisible={mask.IsFullyVisible}");
            return false;
        }

        // A fully visible mask needs no preview: the original bitmap is shown again and the cache
        // is emptied.
        if (mask.IsFullyVisible)
        {
            image.Source = sourceBitmap;
            ClearSourceMaskPreviewCache(image);
            PainterDebug.Write(() =>
                $"[Painter][LayerMask][SourcePreviewClear] reason={reason} source={DescribeImageSource(sourceBitmap)} " +
                $"target={DescribeImage(image)} opacityMask={DescribeOpacityMask(image)} imageOpacityMask=null");
            return true;
        }

        var width = Math.Max(1, (int)Math.Round(image.Width > 0 ? image.Width : image.ActualWidth));
        var height = Math.Max(1, (int)Math.Round(image.Height > 0 ? image.Height : image.ActualHeight));
        // The preview resolution follows the view zoom, so a zoom change can change the size and
        // force a rebuild through the check below.
        ResolveSourceMaskPreviewSize(width, height, context.EffectiveViewScale, out var previewWidth, out var previewHeight);
        if (!HasReusableSourceMaskPreview(image, sourceBitmap, previewWidth, previewHeight))
        {
            return CreateSourceMaskPreview(image, sourceBitmap, mask, previewWidth, previewHeight, context, reason);
        }

        // Same mask version as the cached preview, so the cached bitmap is shown as it is.
        if (image.SourceMaskPreviewMaskVersion == mask.Version)
        {
            image.Source = image.SourceMaskPreviewBitmap;
            return true;
        }

        if (dirtyRect is { } targetDirtyRect && !targetDirtyRect.IsEmpty)
        {
            // The dirty rect is in mask pixels and is scaled onto the preview using the mask's own
            // size.
            UpdateSourceMaskPreviewDirtyRect(image, mask, targetDirtyRect, mask.Width, mask.Height);
            image.SourceMaskPreviewMaskVersion = mask.Version;
            image.Source = image.SourceMaskPreviewBitmap;
            PainterDebug.Write(() =>
                $"[Painter][LayerMask][SourcePreviewUpdate] reason={reason} mode=dirty dirty={FormatRect(targetDirtyRect)} source={DescribeImageSource(sourceBitmap)} " +
                $"preview={DescribeImageSource(image.SourceMaskPreviewBitmap)} mask={mask.Width}x{mask.Height} version={mask.Version} " +
                $"target={DescribeImage(image)} opacityMask={DescribeOpacityMask(image)} imageOpacityMask=null painter={context.PainterBitmapWidth}x{context.PainterBitmapHeight}");
            return true;
        }

        CreateSourceMaskPreview(image, sourceBitmap, mask, width, height, context, reason);
        return true;
    }

    /// <summary>
    /// The cache is reusable only for the same original bitmap object, a preview of exactly the
    /// requested size, and stored base pixels packed at four bytes per pixel.
    /// </summary>
    private static bool HasReusableSourceMaskPreview(ImageItem image, BitmapSource sourceBitmap, int width, int height)
    {
        return ReferenceEquals(image.SourceMaskPreviewBaseSource, sourceBitmap)
               && image.SourceMaskPreviewBitmap is not null
               && image.SourceMaskPreviewBitmap.PixelWidth == width
               && image.SourceMaskPreviewBitmap.PixelHeight == height
               && image.SourceMaskPreviewBasePixels is not null
               && image.SourceMaskPreviewBaseStride == width * 4;
    }

    /// <summary>
    /// Resamples the original once into base pixels and keeps them unmasked in the cache. A copy of
    /// them gets the mask and becomes the shown WriteableBitmap. Later dirty updates restart from
    /// the unmasked base, so revealing strokes can bring back pixels that an earlier hide darkened.
    /// </summary>
    private static bool CreateSourceMaskPreview(
        ImageItem image,
        BitmapSource sourceBitmap,
        PainterLayerMask mask,
        int previewWidth,
        int previewHeight,
        LayerMaskVisualContext context,
        string reason)
    {
        if (!TryCreatePreviewBasePixels(sourceBitmap, previewWidth, previewHeight, out var basePixels, out var stride))
        {
            return false;
        }

        // A copy is needed because, at equal sizes, basePixels is the array returned by the pixel
        // copy itself, and it has to stay unmasked for later dirty updates.
        var previewPixels = new byte[basePixels.Length];
        Buffer.BlockCopy(basePixels, 0, previewPixels, 0, previewPixels.Length);
        ApplyMaskToSourcePreviewPixels(previewPixels, previewWidth, previewHeight, stride, mask, new Int32Rect(0, 0, previewWidth, previewHeight), previewWidth, previewHeight);
        var preview = new WriteableBitmap(previewWidth, previewHeight, sourceBitmap.DpiX, sourceBitmap.DpiY, PixelFormats.Pbgra32, null);
        preview.WritePixels(new Int32Rect(0, 0, previewWidth, previewHeight), previewPixels, stride, 0);

        image.SourceMaskPreviewBaseSource = sourceBitmap;
        image.SourceMaskPreviewBasePixels = basePixels;
        image.SourceMaskPreviewBaseStride = stride;
        image.SourceMaskPreviewBitmap = preview;
        image.SourceMaskPreviewMaskVersion = mask.Version;
        image.Source = preview;
        PainterDebug.Write(() =>
            $"[Painter][LayerMask][SourcePreviewCreate] reason={reason} mode=full source={DescribeImageSource(sourceBitmap)} preview={DescribeImageSource(preview)} " +
            $"mask={mask.Width}x{mask.Height} version={mask.Version} target={DescribeImage(image)} opacityMask={DescribeOpacityMask(image)} " +
            $"imageOpacityMask=null painter={context.PainterBitmapWidth}x{context.PainterBitmapHeight}");
        return true;
    }

    private static void UpdateSourceMaskPreviewDirtyRect(
        ImageItem image,
        PainterLayerMask mask,
        Int32Rect dirtyRect,
        int targetWidth,
        int targetHeight)
    {
        // The null-forgiving reads depend on HasReusableSourceMaskPreview having already confirmed
        // these cache fields.
        var preview = image.SourceMaskPreviewBitmap!;
        var basePixels = image.SourceMaskPreviewBasePixels!;
        var baseStride = image.SourceMaskPreviewBaseStride;
        // The dirty rect is in mask pixels and is scaled from the mask size passed by the caller.
        var previewRect = ScaleRect(dirtyRect, targetWidth, targetHeight, preview.PixelWidth, preview.PixelHeight);
        if (previewRect.IsEmpty)
            return;

        // Each row of the region is restored from the unmasked base pixels before the current mask
        // is applied, so the result does not depend on earlier strokes.
        var pixels = new byte[previewRect.Width * previewRect.Height * 4];
        for (var y = 0; y < previewRect.Height; y++)
        {
            var sourceOffset = (previewRect.Y + y) * baseStride + previewRect.X * 4;
            var destinationOffset = y * previewRect.Width * 4;
            Buffer.BlockCopy(
                basePixels,
                sourceOffset,
                pixels,
                destinationOffset,
                previewRect.Width * 4);
        }

        // The buffer covers only the region, while previewRect and the full preview size let each
        // pixel sample the mask at its absolute position.
        ApplyMaskToSourcePreviewPixels(
            pixels,
            previewRect.Width,
            previewRect.Height,
            previewRect.Width * 4,
            mask,
            previewRect,
            preview.PixelWidth,
            preview.PixelHeight);
        preview.WritePixels(previewRect, pixels, previewRect.Width * 4, 0);
    }

    /// <summary>
    /// Scale is view scale times 1.35, clamped to 0.18 to 1.0, and never exceeds the element size.
    /// At view 0.5 a 1000x800 image gets a 675x540 preview. At view 0.1 the scale is clamped to
    /// 0.18, giving 180x144. At view 1 or above it is full size.
    /// </summary>
    private static void ResolveSourceMaskPreviewSize(int targetWidth, int targetHeight, double effectiveViewScale, out int width, out int height)
    {
        var maskPreviewScale = Math.Clamp(effectiveViewScale * 1.35, 0.18, 1.0);
        width = Math.Max(1, Math.Min(targetWidth, (int)Math.Ceiling(targetWidth * maskPreviewScale)));
        height = Math.Max(1, Math.Min(targetHeight, (int)Math.Ceiling(targetHeight * maskPreviewScale)));
    }

    /// <summary>
    /// Copies the source as Pbgra32 and returns that array directly when sizes already match.
    /// Otherwise it resamples by nearest neighbour at pixel centres. Halving 1000 to 500, preview
    /// x=0 reads source 1 and x=1 reads source 3.
    /// </summary>
    private static bool TryCreatePreviewBasePixels(BitmapSource sourceBitmap, int width, int height, out byte[] pixels, out int stride)
    {
        if (!PainterPixelCompositor.TryCopyPbgraPixels(sourceBitmap, out var sourcePixels, out var sourceStride))
        {
            pixels = [];
            stride = 0;
            return false;
        }

        stride = width * 4;
        if (sourceBitmap.PixelWidth == width && sourceBitmap.PixelHeight == height)
        {
            pixels = sourcePixels;
            return true;
        }

        pixels = new byte[height * stride];
        for (var y = 0; y < height; y++)
        {
            var sourceY = Math.Clamp((int)Math.Floor((y + 0.5) * sourceBitmap.PixelHeight / height), 0, sourceBitmap.PixelHeight - 1);
            var destination = y * stride;
            for (var x = 0; x < width; x++)
            {
                var sourceX = Math.Clamp((int)Math.Floor((x + 0.5) * sourceBitmap.PixelWidth / width), 0, sourceBitmap.PixelWidth - 1);
                var source = sourceY * sourceStride + sourceX * 4;
                pixels[destination] = sourcePixels[source];
                pixels[destination + 1] = sourcePixels[source + 1];
                pixels[destination + 2] = sourcePixels[source + 2];
                pixels[destination + 3] = sourcePixels[source + 3];
                destination += 4;
            }
        }

        return true;
    }

    /// <summary>
    /// Samples the mask at the centre of each preview pixel and scales all four premultiplied
    /// channels by its alpha, which keeps colour and alpha consistent. Pixels with alpha 255 are
    /// left as they are.
    /// </summary>
    private static void ApplyMaskToSourcePreviewPixels(
        byte[] pixels,
        int width,
        int height,
        int stride,
        PainterLayerMask mask,
        Int32Rect previewRect,
        int previewWidth,
        int previewHeight)
    {
        for (var y = 0; y < height; y++)
        {
            var scaledY = Math.Clamp((int)Math.Floor((previewRect.Y + y + 0.5) * mask.Height / Math.Max(1, previewHeight)), 0, mask.Height - 1);
            var destination = y * stride;
            for (var x = 0; x < width; x++)
            {
                var scaledX = Math.Clamp((int)Math.Floor((previewRect.X + x + 0.5) * mask.Width / Math.Max(1, previewWidth)), 0, mask.Width - 1);
                var alpha = mask.GetAlpha(scaledX, scaledY);
                if (alpha != 255)
                {
                    pixels[destination] = PainterPixelCompositor.ScaleByte(pixels[destination], alpha);
                    pixels[destination + 1] = PainterPixelCompositor.ScaleByte(pixels[destination + 1], alpha);
                    pixels[destination + 2] = PainterPixelCompositor.ScaleByte(pixels[destination + 2], alpha);
                    pixels[destination + 3] = PainterPixelCompositor.ScaleByte(pixels[destination + 3], alpha);
                }

                destination += 4;
            }
        }
    }

    /// <summary>
    /// Floors the start and ceils the end, so the result covers every target pixel the source rect
    /// touches, then clips it. Example: x=3, width 2 in 10 pixels mapped onto 4 gives left
    /// floor(1.2) = 1 and right ceil(2.0) = 2, so x=1, width 1.
    /// </summary>
    private static Int32Rect ScaleRect(Int32Rect rect, int sourceWidth, int sourceHeight, int targetWidth, int targetHeight)
    {
        var left = (int)Math.Floor(rect.X * targetWidth / (double)Math.Max(1, sourceWidth));
        var top = (int)Math.Floor(rect.Y * targetHeight / (double)Math.Max(1, sourceHeight));
        var right = (int)Math.Ceiling((rect.X + rect.Width) * targetWidth / (double)Math.Max(1, sourceWidth));
        var bottom = (int)Math.Ceiling((rect.Y + rect.Height) * targetHeight / (double)Math.Max(1, sourceHeight));
        return ClipRect(new Int32Rect(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top)), targetWidth, targetHeight);
    }

    /// <summary>
    /// Clamps both edges into the bounds and returns Empty when nothing is left, for example a rect
    /// lying wholly to the right.
    /// </summary>
    private static Int32Rect ClipRect(Int32Rect rect, int width, int height)
    {
        var left = Math.Clamp(rect.X, 0, width);
        var top = Math.Clamp(rect.Y, 0, height);
        var right = Math.Clamp(rect.X + rect.Width, 0, width);
        var bottom = Math.Clamp(rect.Y + rect.Height, 0, height);
        return right > left && bottom > top
            ? new Int32Rect(left, top, right - left, bottom - top)
            : Int32Rect.Empty;
    }

    /// <summary>
    /// With these fields reset, HasReusableSourceMaskPreview fails on the next masked apply and the
    /// preview is rebuilt from the original.
    /// </summary>
    private static void ClearSourceMaskPreviewCache(ImageItem image)
    {
        image.SourceMaskPreviewBaseSource = null;
        image.SourceMaskPreviewBitmap = null;
        image.SourceMaskPreviewBasePixels = null;
        image.SourceMaskPreviewBaseStride = 0;
        image.SourceMaskPreviewMaskVersion = -1;
    }

    /// <summary>
    /// The soft-brush layer and ink of the active drawing layer get the same brush. Null clears
    /// both. Either surface may be missing and is then skipped.
    /// </summary>
    private static void ApplyDrawingLayerMask(Brush? maskBrush, LayerMaskVisualContext context)
    {
        if (context.SoftBrushLayer is not null)
            context.SoftBrushLayer.OpacityMask = maskBrush;
        if (context.Ink is not null)
            context.Ink.OpacityMask = maskBrush;
    }

    private bool IsActiveDrawingLayer(PainterLayerItem layer)
    {
        return layer.Kind == PainterLayerKind.Drawing
               && layer.Target is PainterDrawingLayer drawingLayer
               && ReferenceEquals(drawingLayer, _session.ActiveDrawingLayer);
    }

    /// <summary>
    /// Canvas.GetLeft returns NaN when no left is set, and that is read as 0 here.
    /// </summary>
    private static double GetCanvasLeft(UIElement element)
    {
        var value = Canvas.GetLeft(element);
        return double.IsNaN(value) ? 0 : value;
    }

    private static double GetCanvasTop(UIElement element)
    {
        var value = Canvas.GetTop(element);
        return double.IsNaN(value) ? 0 : value;
    }

    /// <summary>
    /// Converts Stopwatch ticks to milliseconds using Stopwatch.Frequency, which is ticks per
    /// second.
    /// </summary>
    private static double TicksToMilliseconds(long ticks)
    {
        return ticks * 1000.0 / Stopwatch.Frequency;
    }
}
