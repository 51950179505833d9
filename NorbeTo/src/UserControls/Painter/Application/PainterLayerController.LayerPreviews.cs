/*
 * Builds the preview bitmaps shown for each entry in the painter's layer list, and renders a
 * drawing layer to a bitmap at full or bounded size. The refresh methods first sync the active
 * drawing layer from the painter surface, then set each item's Preview and MaskPreview from a
 * source chosen by layer kind. Drawing thumbnails are cached on each layer's ThumbnailPreview and
 * the annotation thumbnail on the session, so clearing those fields is what forces a re-render.
 * Rendering copies raw layer pixels directly when there are no strokes and sizes match; otherwise
 * it composites ink over scaled pixels, then applies the layer mask unless it is absent or fully
 * visible.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using NorbeTo.UserControls.Painter.Application;
using NorbeTo.UserControls.Painter.Rendering;

namespace NorbeTo.UserControls.Painter.Application;

internal sealed partial class PainterLayerController
{
    /// <summary>
    /// Queues RefreshDrawingLayerVisuals on the context's dispatcher at ContextIdle priority, so it
    /// runs after pending higher-priority dispatcher work rather than inside the caller's call
    /// stack.
    /// </summary>
    public void ScheduleDrawingLayerVisualsRefresh(DrawingLayerContext context)
    {
        // Taken before BeginInvoke so the queued callback can log how long it waited before
        // starting (queuedMs) and the total time including its own run.
        long queuedAt = Stopwatch.GetTimestamp();
        PainterDebug.Write(
            $"[Painter][LayerPerf][ScheduleVisualRefresh] activeDrawing={(session.ActiveDrawingLayer is null ? "null" : GetDrawingLayerIdentity(session.ActiveDrawingLayer))} priority={DispatcherPriority.ContextIdle} painterLayers={context.PainterLayers().Count}");
        context.Dispatcher.BeginInvoke(() =>
        {
            PainterDebug.Write(
                $"[Painter][LayerPerf][ScheduledVisualRefresh][Begin] queuedMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - queuedAt):0.###} activeDrawing={(session.ActiveDrawingLayer is null ? "null" : GetDrawingLayerIdentity(session.ActiveDrawingLayer))}");
            // The layer collection is fetched again inside the callback, so the refresh uses
            // whatever context.PainterLayers() returns when the callback runs, not when it was
            // queued.
            RefreshDrawingLayerVisuals(context.PainterLayers(), null, context);
            PainterDebug.Write(
                $"[Painter][LayerPerf][ScheduledVisualRefresh][End] totalSinceQueuedMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - queuedAt):0.###}");
        }, DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// Sets Preview and MaskPreview on every item in painterLayers, optionally rebuilding the layer
    /// list first; sync, rebuild and per-item preview times are measured separately and logged
    /// together at the end.
    /// </summary>
    public void RefreshLayerPreviews(ObservableCollection<PainterLayerItem> painterLayers, bool rebuildLayers, DrawingLayerContext context)
    {
        long totalStart = Stopwatch.GetTimestamp();
        long syncElapsed = 0;
        long rebuildElapsed = 0;
        long previewElapsed = 0;
        long syncStart = Stopwatch.GetTimestamp();
        // The pending-refresh flag is cleared before any work, so it no longer reports a refresh
        // as scheduled once this one has started.
        context.SetLayerPreviewRefreshScheduled(false);
        // Syncing before any preview is built lets the active layer's thumbnail reflect what is
        // currently on the surface.
        SyncActiveDrawingLayerFromSurface(force: false, context: context);
        syncElapsed = Stopwatch.GetTimestamp() - syncStart;

        // Without a surface every Preview is nulled and the method returns before any rebuild;
        // MaskPreview values are left as they were, and previewMs is logged as 0.
        if (!context.HasPainterSurface)
        {
            foreach (PainterLayerItem item in painterLayers)
            {
                item.Preview = null;
            }

            PainterDebug.Write(
                $"[Painter][LayerPerf][RefreshPreviews] totalMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - totalStart):0.###} syncMs={TicksToMilliseconds(syncElapsed):0.###} rebuildMs={TicksToMilliseconds(rebuildElapsed):0.###} previewMs=0 rebuild={rebuildLayers} hasSurface=False layers={painterLayers.Count}");
            return;
        }

        // The rebuild runs before the preview loop, so its cost is reported as rebuildMs and never
        // counted in previewMs.
        if (rebuildLayers)
        {
            long rebuildStart = Stopwatch.GetTimestamp();
            context.RebuildPainterLayers();
            rebuildElapsed = Stopwatch.GetTimestamp() - rebuildStart;
        }

        int drawingPreviews = 0;
        int imagePreviews = 0;
        int annotationPreviews = 0;
        int cachedPreviews = 0;
        foreach (PainterLayerItem item in painterLayers)
        {
            // Read before the switch below, which may fill ThumbnailPreview; cacheHits therefore
            // counts drawing layers that already held a thumbnail when the refresh began.
            bool hadDrawingCache = item.Target is PainterDrawingLayer drawingLayer && drawingLayer.ThumbnailPreview is not null;
            long itemStart = Stopwatch.GetTimestamp();
            // Drawing layers use the cached thumbnail, images are rendered on every refresh,
            // Adjustment and any unmatched kind get null, and every ArrowTextGroup item shares one
            // session thumbnail built once from the annotation canvas. A Drawing item whose Target
            // is not a PainterDrawingLayer falls through to null.
            item.Preview = item.Kind switch
            {
                PainterLayerKind.Drawing when item.Target is PainterDrawingLayer layer => GetDrawingLayerThumbnailCached(layer, context),
                PainterLayerKind.Image when item.Target is ImageItem image => RenderImagePreview(image),
                PainterLayerKind.Adjustment => null,
                PainterLayerKind.ArrowTextGroup => session.AnnotationLayerThumbnailPreview ??= PainterWpfRenderHelpers.RenderVisualToBitmap(PainterWpfRenderHelpers.BuildAnnotationSnapshot(context.AnnotationCanvas, context.LayerPreviewMaxPixels, context.LayerPreviewMaxPixels), context.PainterDpiX, context.PainterDpiY),
                _ => null
            };
            long itemElapsed = Stopwatch.GetTimestamp() - itemStart;
            previewElapsed += itemElapsed;
            double itemMs = TicksToMilliseconds(itemElapsed);
            // Items taking 25 ms or more are logged individually; for example an item costing 30
            // ms is logged, one costing 24.9 ms is not.
            if (itemMs >= 25)
            {
                PainterDebug.Write(
                    $"[Painter][LayerPerf][PreviewSlow] layer={item.DisplayName}:{item.Kind} key={GetLayerIdentity(item)} elapsedMs={itemMs:0.###} hadCache={hadDrawingCache} mask={item.HasMask} active={item.Target is PainterDrawingLayer checkedLayer && ReferenceEquals(checkedLayer, session.ActiveDrawingLayer)}");
            }

            if (hadDrawingCache)
            {
                cachedPreviews++;
            }

            // Only drawing, image and annotation items are counted; adjustment items add to
            // previewMs but to none of these counters.
            if (item.Kind == PainterLayerKind.Drawing)
            {
                drawingPreviews++;
            }
            else if (item.Kind == PainterLayerKind.Image)
            {
                imagePreviews++;
            }
            else if (item.Kind == PainterLayerKind.ArrowTextGroup)
            {
                annotationPreviews++;
            }
            // Set for every item, including those whose Preview is null; it becomes null when no
            // existing mask is found for the item.
            item.MaskPreview = context.GetExistingLayerMaskForLayer(item)?.Preview;
        }

        PainterDebug.Write(
            $"[Painter][LayerPerf][RefreshPreviews] totalMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - totalStart):0.###} syncMs={TicksToMilliseconds(syncElapsed):0.###} rebuildMs={TicksToMilliseconds(rebuildElapsed):0.###} previewMs={TicksToMilliseconds(previewElapsed):0.###} rebuild={rebuildLayers} layers={painterLayers.Count} drawingPreviews={drawingPreviews} imagePreviews={imagePreviews} annotationPreviews={annotationPreviews} cacheHits={cachedPreviews} drawingLayers={session.DrawingLayers.Count} activeDrawing={(session.ActiveDrawingLayer is null ? "null" : GetDrawingLayerIdentity(session.ActiveDrawingLayer))}");
    }

    /// <summary>
    /// Updates only the list item showing the active drawing layer, instead of walking every layer
    /// as RefreshLayerPreviews does.
    /// </summary>
    public void RefreshActiveDrawingLayerPreview(ObservableCollection<PainterLayerItem> painterLayers, DrawingLayerContext context)
    {
        context.SetLayerPreviewRefreshScheduled(false);
        SyncActiveDrawingLayerFromSurface(force: false, context: context);

        if (!context.HasPainterSurface || session.ActiveDrawingLayer is null)
        {
            return;
        }

        // Clearing the cache forces GetDrawingLayerThumbnail to render anew, since it only renders
        // when ThumbnailPreview is null. This happens before the item lookup, so the cache is
        // dropped even when no list item shows the layer.
        session.ActiveDrawingLayer.ThumbnailPreview = null;
        // The item is matched by reference to the active layer and by Drawing kind, so another
        // layer with equal contents or name cannot be picked.
        PainterLayerItem? activeAppearanceItem = painterLayers.FirstOrDefault(item =>
            item.Kind == PainterLayerKind.Drawing &&
            ReferenceEquals(item.Target, session.ActiveDrawingLayer));

        if (activeAppearanceItem is null)
        {
            return;
        }

        // GetDrawingLayerThumbnail syncs the active layer from the surface once more before
        // rendering.
        activeAppearanceItem.Preview = GetDrawingLayerThumbnail(session.ActiveDrawingLayer, context);
        activeAppearanceItem.MaskPreview = context.GetExistingLayerMaskForLayer(activeAppearanceItem)?.Preview;
    }

    /// <summary>
    /// Returns the layer's cached thumbnail, rendering it first at a size bounded by
    /// LayerPreviewMaxPixels in both directions when none is cached. If rendering yields null,
    /// nothing is cached and the next call tries again.
    /// </summary>
    public BitmapSource? GetDrawingLayerThumbnail(PainterDrawingLayer layer, DrawingLayerContext context)
    {
        if (ReferenceEquals(layer, session.ActiveDrawingLayer))
        {
            SyncActiveDrawingLayerFromSurface(force: false, context: context);
        }

        PainterDebug.WriteVerbose(
            $"[Painter][LayerPreview][Drawing] request layer={layer.Name} id={layer.Id} active={ReferenceEquals(layer, session.ActiveDrawingLayer)} strokes={layer.Strokes.Count} hasPixels={layer.Pixels is not null} hasContent={layer.HasContent} cached={layer.ThumbnailPreview is not null} painter={context.PainterBitmapWidth}x{context.PainterBitmapHeight}");
        layer.ThumbnailPreview ??= RenderDrawingLayerBitmap(layer, context, context.LayerPreviewMaxPixels, context.LayerPreviewMaxPixels);
        PainterDebug.WriteVerbose(
            $"[Painter][LayerPreview][Drawing] result layer={layer.Name} id={layer.Id} bitmap={PainterMaskController.DescribeImageSource(layer.ThumbnailPreview)}");
        return layer.ThumbnailPreview;
    }

    /// <summary>
    /// Inactive layers with a thumbnail return it without touching the surface; the active layer
    /// always goes through GetDrawingLayerThumbnail so it is synced from the surface first.
    /// </summary>
    private BitmapSource? GetDrawingLayerThumbnailCached(PainterDrawingLayer layer, DrawingLayerContext context)
    {
        if (!ReferenceEquals(layer, session.ActiveDrawingLayer) && layer.ThumbnailPreview is not null)
        {
            return layer.ThumbnailPreview;
        }

        return GetDrawingLayerThumbnail(layer, context);
    }

    /// <summary>
    /// Renders a drawing layer at canvas size, or scaled to fit inside maxWidth by maxHeight when
    /// both are given; returns null when there is no surface or the layer has no content.
    /// </summary>
    public BitmapSource? RenderDrawingLayerBitmap(PainterDrawingLayer layer, DrawingLayerContext context, int? maxWidth = null, int? maxHeight = null)
    {
        long totalStart = Stopwatch.GetTimestamp();
        if (!context.HasPainterSurface || !layer.HasContent)
        {
            PainterDebug.Write(
                $"[Painter][LayerPreview][Drawing] skip layer={layer.Name} id={layer.Id} hasSurface={context.HasPainterSurface} hasContent={layer.HasContent} strokes={layer.Strokes.Count} hasPixels={layer.Pixels is not null}");
            PainterDebug.Write(
                $"[Painter][LayerPerf][RenderDrawing][Skip] layer={layer.Name}/{GetDrawingLayerIdentity(layer)} totalMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - totalStart):0.###} hasSurface={context.HasPainterSurface} hasContent={layer.HasContent}");
            return null;
        }

        int targetWidth = context.PainterBitmapWidth;
        int targetHeight = context.PainterBitmapHeight;
        // Both bounds are needed to scale; the smaller ratio is used so aspect ratio is kept. For
        // a 1920x1080 canvas and 64x64 bounds, scale is min(0.0333, 0.0593), giving 64x36. The
        // scale is not capped at 1, so bounds larger than the canvas enlarge it. Math.Max keeps
        // each side at least 1: a 4000x10 canvas gives a height of 0.16, which rounds to 0 and
        // becomes 1.
        if (maxWidth.HasValue && maxHeight.HasValue)
        {
            double scale = Math.Min(maxWidth.Value / (double)targetWidth, maxHeight.Value / (double)targetHeight);
            targetWidth = Math.Max(1, (int)Math.Round(targetWidth * scale));
            targetHeight = Math.Max(1, (int)Math.Round(targetHeight * scale));
        }

        // The mask is found by the same identity string used in the log lines, and may be null.
        PainterLayerMask? mask = context.GetExistingLayerMask(GetDrawingLayerIdentity(layer));
        // The direct path needs no strokes and stored pixels exactly the target size, so no
        // scaling or ink compositing is required.
        if (layer.Strokes.Count == 0 &&
            layer.Pixels is not null &&
            layer.Pixels.Width == targetWidth &&
            layer.Pixels.Height == targetHeight)
        {
            long materializeStart = Stopwatch.GetTimestamp();
            // The materialized array is a working buffer that the alpha mask below modifies in
            // place before it becomes the bitmap.
            byte[] pixels = PainterWpfRenderHelpers.MaterializePainterLayerPixels(layer.Pixels);
            long renderElapsed = Stopwatch.GetTimestamp() - materializeStart;
            long maskElapsed = 0;

            // A mask that is absent or fully visible would leave pixels unchanged, so it is
            // skipped.
            if (mask is not null && !mask.IsFullyVisible)
            {
                long maskStart = Stopwatch.GetTimestamp();
                byte[] maskPixels = mask.CopyPixels();
                // Same-size masks are applied in place, using the layer's stride for pixel rows
                // and the mask width as the mask's row length. Other sizes build an unmasked
                // bitmap first and let ApplyLayerMaskToBitmap fit the mask to the target,
                // returning early with its own log line.
                if (mask.Width == targetWidth && mask.Height == targetHeight)
                {
                    PainterPixelCompositor.ApplyAlphaMask(pixels, targetWidth, targetHeight, layer.Pixels.Stride, maskPixels, mask.Width);
                }
                else
                {
                    BitmapSource unmasked = PainterWpfRenderHelpers.CreateFrozenBitmap(targetWidth, targetHeight, context.PainterDpiX, context.PainterDpiY, pixels, layer.Pixels.Stride);
                    BitmapSource scaledResult = PainterPixelCompositor.ApplyLayerMaskToBitmap(unmasked, mask, targetWidth, targetHeight);
                    PainterDebug.Write(
                        $"[Painter][LayerRender][Drawing][PixelOnlyFastPathScaledMask] layer={layer.Name} key={GetDrawingLayerIdentity(layer)} target={targetWidth}x{targetHeight} mask={mask.Width}x{mask.Height}");
                    PainterDebug.Write(
                        $"[Painter][LayerPerf][RenderDrawing] layer={layer.Name}/{GetDrawingLayerIdentity(layer)} totalMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - totalStart):0.###} renderMs={TicksToMilliseconds(renderElapsed):0.###} maskMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - maskStart):0.###} target={targetWidth}x{targetHeight} fullSize={!maxWidth.HasValue && !maxHeight.HasValue} strokes=0 hasPixels=True mask=fullyVisible={mask.IsFullyVisible} version={mask.Version} result={PainterMaskController.DescribeImageSource(scaledResult)}");
                    return scaledResult;
                }

                // Reached only after the in-place mask, since the differing-size case has already
                // returned.
                maskElapsed = Stopwatch.GetTimestamp() - maskStart;
            }

            // The layer's own stride is passed because the materialized buffer keeps the row
            // layout of layer.Pixels.
            BitmapSource result = PainterWpfRenderHelpers.CreateFrozenBitmap(targetWidth, targetHeight, context.PainterDpiX, context.PainterDpiY, pixels, layer.Pixels.Stride);
            PainterDebug.Write(
                $"[Painter][LayerRender][Drawing][PixelOnlyFastPath] layer={layer.Name} key={GetDrawingLayerIdentity(layer)} target={targetWidth}x{targetHeight} mask={(mask is null ? "null" : $"{mask.Width}x{mask.Height} fullyVisible={mask.IsFullyVisible} version={mask.Version}")}");
            PainterDebug.Write(
                $"[Painter][LayerPerf][RenderDrawing] layer={layer.Name}/{GetDrawingLayerIdentity(layer)} totalMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - totalStart):0.###} renderMs={TicksToMilliseconds(renderElapsed):0.###} maskMs={TicksToMilliseconds(maskElapsed):0.###} target={targetWidth}x{targetHeight} fullSize={!maxWidth.HasValue && !maxHeight.HasValue} strokes=0 hasPixels=True mask={(mask is null ? "null" : $"fullyVisible={mask.IsFullyVisible} version={mask.Version}")} result={PainterMaskController.DescribeImageSource(result)}");
            return result;
        }
        // On the general path, stored pixels are scaled to the target size, or left null when the
        // layer has none.
        BitmapSource? pixelsBitmap = layer.Pixels is not null
            ? PainterWpfRenderHelpers.CreateLayerPixelsBitmap(layer.Pixels, targetWidth, targetHeight)
            : null;

        PainterDebug.Write(
            $"[Painter][LayerPreview][Drawing] render layer={layer.Name} id={layer.Id} target={targetWidth}x{targetHeight} strokes={layer.Strokes.Count} hasPixels={pixelsBitmap is not null}");
        long inkElapsed = 0;
        BitmapSource rendered;
        // With no strokes the scaled pixels are the whole result, so ink rendering is skipped.
        if (layer.Strokes.Count == 0 && pixelsBitmap is not null)
        {
            rendered = pixelsBitmap;
            PainterDebug.Write(
                $"[Painter][LayerRender][Drawing][PixelOnlyFastPath] layer={layer.Name} key={GetDrawingLayerIdentity(layer)} target={targetWidth}x{targetHeight} hasPixels=True");
        }
        else
        {
            long inkStart = Stopwatch.GetTimestamp();
            // The ink snapshot is built at full canvas size and RenderInkOnly draws it over the
            // pixel bitmap, which may be null, at the target size.
            rendered = PainterWpfRenderHelpers.RenderInkOnly(
                pixelsBitmap,
                PainterWpfRenderHelpers.BuildInkCanvasSnapshot(layer.Strokes, context.PainterBitmapWidth, context.PainterBitmapHeight),
                context.PainterDpiX,
                context.PainterDpiY,
                targetWidth,
                targetHeight);
            inkElapsed = Stopwatch.GetTimestamp() - inkStart;
        }
        PainterDebug.Write(
            $"[Painter][LayerRender][Drawing] layer={layer.Name} key={GetDrawingLayerIdentity(layer)} target={targetWidth}x{targetHeight} max={maxWidth?.ToString() ?? "null"}x{maxHeight?.ToString() ?? "null"} strokes={layer.Strokes.Count} hasPixels={layer.Pixels is not null} mask={(mask is null ? "null" : $"{mask.Width}x{mask.Height} fullyVisible={mask.IsFullyVisible} version={mask.Version} preview={PainterMaskController.DescribeImageSource(mask.Preview)}")}");
        long maskApplyElapsed = 0;
        BitmapSource finalResult;
        // Both rendering branches share this step, so masking is applied in one place for the
        // general path.
        if (mask is null || mask.IsFullyVisible)
        {
            finalResult = rendered;
        }
        else
        {
            long maskApplyStart = Stopwatch.GetTimestamp();
            finalResult = PainterPixelCompositor.ApplyLayerMaskToBitmap(rendered, mask, targetWidth, targetHeight);
            maskApplyElapsed = Stopwatch.GetTimestamp() - maskApplyStart;
        }

        PainterDebug.Write(
            $"[Painter][LayerPerf][RenderDrawing] layer={layer.Name}/{GetDrawingLayerIdentity(layer)} totalMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - totalStart):0.###} renderMs={TicksToMilliseconds(inkElapsed):0.###} maskMs={TicksToMilliseconds(maskApplyElapsed):0.###} target={targetWidth}x{targetHeight} fullSize={!maxWidth.HasValue && !maxHeight.HasValue} strokes={layer.Strokes.Count} hasPixels={layer.Pixels is not null} mask={(mask is null ? "null" : $"fullyVisible={mask.IsFullyVisible} version={mask.Version}")} result={PainterMaskController.DescribeImageSource(finalResult)}");
        return finalResult;
    }
}
