/*
 * Builds and logs diagnostics for an image move interaction and for the painter scene.
 * EndImageMoveDiagnostics takes a last memory sample and derives averages, rates and deltas from
 * the _imageMoveDiagnostics counters and start values. It writes them as one PainterDebug line and
 * then clears the session flags, identity and image. The context and visual helpers add the view
 * scale, cache modes, render tier and effect-target geometry to that line.
 * ResetRenderDiagnosticsWindow clears the separate render frame counters, and
 * BuildPainterSceneDiagnostics summarizes layers, masks and canvas children as one string.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Shapes;
using DrawingPoint = System.Windows.Point;
using NorbeTo.UserControls.Painter.Rendering;
using Image = System.Windows.Controls.Image;
using Path = System.Windows.Shapes.Path;

namespace NorbeTo.UserControls.Painter;

public partial class PainterView
{
    /// <summary>
    /// The now value is a tick stamp on the same clock as _imageMoveDiagnosticsStartedTicks, and
    /// TicksToMilliseconds turns their difference into the logged duration.
    /// </summary>
    private void EndImageMoveDiagnostics(long now)
    {
        // Sampling first makes the printed peaks include a reading taken at the end of the
        // session.
        SampleImageMoveMemory();

        // These clamped copies serve only as divisors, so a session with zero updates or batches
        // logs averages of 0 instead of NaN, while the raw counts are still printed unclamped.
        var updates = Math.Max(1, _imageMoveDiagnosticsUpdates);
        var renderedBatches = Math.Max(1, _imageMoveDiagnosticsRenderedBatches);
        var durationMs = TicksToMilliseconds(now - _imageMoveDiagnosticsStartedTicks);
        // Dividing bytes by 1,048,576 gives megabytes, so 524,288,000 bytes is logged as 500.0.
        var workingSetMb = Environment.WorkingSet / (1024d * 1024d);
        // The using declaration disposes the Process object when the method returns.
        using var currentProcess = Process.GetCurrentProcess();
        var privateMemoryMb = currentProcess.PrivateMemorySize64 / (1024d * 1024d);
        // Passing false means that taking the reading does not force a collection, so it does not
        // inflate the gcDelta counts.
        var managedMemoryMb = GC.GetTotalMemory(forceFullCollection: false) / (1024d * 1024d);

        // Rates divide by the duration clamped to at least 1 ms, so 120 updates over 2000 ms give
        // updatesPerSec=60.0. The coalesced count is input updates minus handled updates, floored
        // at 0, so 150 inputs and 120 updates give 30. gcDelta prints the gen0/gen1/gen2
        // collection counts since the start.
        PainterDebug.Write(
            $"[Painter][ImageMovePerf][End] key={_imageMoveDiagnosticsIdentity} " +
            $"interaction={_imageMoveDiagnosticsInteraction} " +
            $"adjustmentTarget={_imageMoveDiagnosticsHadAdjustment} " +
            $"maskMappingUpdated={_imageMoveDiagnosticsRefreshedMasks} " +
            $"compositeCacheSuspended={_imageMoveDiagnosticsSuspendedCompositeCache} " +
            $"compositeCacheKeptForZoom={_imageMoveDiagnosticsKeptCompositeCacheForZoom} " +
            $"durationMs={durationMs:0.###} " +
            $"inputUpdates={_imageMoveDiagnosticsInputUpdates} " +
            $"updates={_imageMoveDiagnosticsUpdates} " +
            $"coalescedInputUpdates={Math.Max(0, _imageMoveDiagnosticsInputUpdates - _imageMoveDiagnosticsUpdates)} " +
            $"frames={_imageMoveDiagnosticsFrames} " +
            $"renderedBatches={_imageMoveDiagnosticsRenderedBatches} " +
            $"updatesPerSec={_imageMoveDiagnosticsUpdates * 1000d / Math.Max(1d, durationMs):0.#} " +
            $"renderedBatchesPerSec={_imageMoveDiagnosticsRenderedBatches * 1000d / Math.Max(1d, durationMs):0.#} " +
            $"slowFrames={_imageMoveDiagnosticsSlowFrames} " +
            $"maxFrameGapMs={_imageMoveDiagnosticsFrameGapMaxMs:0.###} " +
            $"handlerAvgMs={_imageMoveDiagnosticsUpdateTotalMs / updates:0.###} " +
            $"handlerMaxMs={_imageMoveDiagnosticsUpdateMaxMs:0.###} " +
            $"snapAvgMs={_imageMoveDiagnosticsSnapTotalMs / updates:0.###} " +
            $"snapMaxMs={_imageMoveDiagnosticsSnapMaxMs:0.###} " +
            $"maskMapAvgMs={_imageMoveDiagnosticsMaskTotalMs / updates:0.###} " +
            $"maskMapMaxMs={_imageMoveDiagnosticsMaskMaxMs:0.###} " +
            $"updateToFrameAvgMs={_imageMoveDiagnosticsLatencyTotalMs / renderedBatches:0.###} " +
            $"updateToFrameMaxMs={_imageMoveDiagnosticsLatencyMaxMs:0.###} " +
            $"oldestPendingMaxMs={_imageMoveDiagnosticsOldestLatencyMaxMs:0.###} " +
            $"layoutPasses={_imageMoveDiagnosticsLayoutPasses} " +
            $"layoutLatestAvgMs={_imageMoveDiagnosticsLayoutLatencyTotalMs / Math.Max(1, _imageMoveDiagnosticsLayoutPasses):0.###} " +
            $"layoutLatestMaxMs={_imageMoveDiagnosticsLayoutLatencyMaxMs:0.###} " +
            $"layoutOldestMaxMs={_imageMoveDiagnosticsLayoutOldestLatencyMaxMs:0.###} " +
            $"layoutCoalescedMax={_imageMoveDiagnosticsLayoutCoalescedMax} " +
            $"layoutActual={_imageMoveDiagnosticsLayoutActualWidth:0.##}x{_imageMoveDiagnosticsLayoutActualHeight:0.##} " +
            $"workingSetMb={_imageMoveDiagnosticsStartWorkingSetMb:0.#}->{workingSetMb:0.#} max={_imageMoveDiagnosticsMaxWorkingSetMb:0.#} " +
            $"privateMb={_imageMoveDiagnosticsStartPrivateMemoryMb:0.#}->{privateMemoryMb:0.#} max={_imageMoveDiagnosticsMaxPrivateMemoryMb:0.#} " +
            $"managedMb={_imageMoveDiagnosticsStartManagedMemoryMb:0.#}->{managedMemoryMb:0.#} max={_imageMoveDiagnosticsMaxManagedMemoryMb:0.#} " +
            $"gcDelta={GC.CollectionCount(0) - _imageMoveDiagnosticsStartGen0Collections}/" +
            $"{GC.CollectionCount(1) - _imageMoveDiagnosticsStartGen1Collections}/" +
            $"{GC.CollectionCount(2) - _imageMoveDiagnosticsStartGen2Collections} " +
            BuildImageMoveDiagnosticsContext());

        // Clearing the image reference means a later call to BuildImageMoveVisualDiagnostics
        // reports visual=null until a new image is set.
        _imageMoveDiagnosticsActive = false;
        _imageMoveDiagnosticsEndPending = false;
        _imageMoveDiagnosticsIdentity = null;
        _imageMoveDiagnosticsImage = null;
    }

    /// <summary>
    /// Keeps running peaks only, because Math.Max never lowers a stored maximum, so each call can
    /// only raise the three values.
    /// </summary>
    private void SampleImageMoveMemory()
    {
        var workingSetMb = Environment.WorkingSet / (1024d * 1024d);
        _imageMoveDiagnosticsMaxWorkingSetMb = Math.Max(_imageMoveDiagnosticsMaxWorkingSetMb, workingSetMb);
        using var currentProcess = Process.GetCurrentProcess();
        _imageMoveDiagnosticsMaxPrivateMemoryMb = Math.Max(
            _imageMoveDiagnosticsMaxPrivateMemoryMb,
            currentProcess.PrivateMemorySize64 / (1024d * 1024d));
        _imageMoveDiagnosticsMaxManagedMemoryMb = Math.Max(
            _imageMoveDiagnosticsMaxManagedMemoryMb,
            GC.GetTotalMemory(forceFullCollection: false) / (1024d * 1024d));
    }

    /// <summary>
    /// RenderCapability.Tier holds the rendering tier in its high word, so shifting right by 16
    /// yields the tier number 0, 1 or 2.
    /// </summary>
    private string BuildImageMoveDiagnosticsContext() =>
        $"sourcePx={_imageMoveDiagnosticsPixelWidth}x{_imageMoveDiagnosticsPixelHeight} " +
        $"display={_imageMoveDiagnosticsWidth:0.##}x{_imageMoveDiagnosticsHeight:0.##} " +
        $"position={_imageMoveDiagnosticsLastLeft:0.##},{_imageMoveDiagnosticsLastTop:0.##} " +
        $"surface={PainterBitmapWidth}x{PainterBitmapHeight} " +
        $"scale={EffectiveViewScale:0.####} " +
        $"contentCache={DescribeDiagnosticCache(ImageCanvas.CacheMode)} " +
        $"effectTargets={_adjustmentVisualController.ActiveEffectTargetCount} " +
        $"renderTier={RenderCapability.Tier >> 16} " +
        BuildImageMoveVisualDiagnostics();

    /// <summary>
    /// Estimates how many physical pixels the adjustment effect covers, both at full zoomed size
    /// and clipped to the scroll viewport.
    /// </summary>
    private string BuildImageMoveVisualDiagnostics()
    {
        if (_imageMoveDiagnosticsImage is not { } image)
        {
            return "visual=null";
        }

        // The DPI scale converts device-independent units to physical pixels: a width of 800 at
        // view scale 2 and DpiScaleX 1.5 gives 2400 px.
        var dpi = VisualTreeHelper.GetDpi(image);
        var zoomedPixelWidth = _imageMoveDiagnosticsWidth * EffectiveViewScale * dpi.DpiScaleX;
        var zoomedPixelHeight = _imageMoveDiagnosticsHeight * EffectiveViewScale * dpi.DpiScaleY;
        // For example, 2400 by 1800 physical pixels gives 4.32 megapixels.
        var zoomedPixelMegapixels = zoomedPixelWidth * zoomedPixelHeight / 1_000_000d;
        var effectTarget = image.GetAdjustmentEffectTarget();
        var effectRect = effectTarget is null
            ? "null"
            : $"{effectTarget.RenderSize.Width:0.##}x{effectTarget.RenderSize.Height:0.##}";
        // These defaults stay in the output when there is no effect target or it is not connected
        // to a presentation source.
        var boundsValue = "unavailable";
        var visibleValue = "unavailable";
        double visibleMegapixels = 0d;

        // The effect target must be attached to a presentation source before it is measured
        // against the scroller, so a detached target is skipped.
        if (effectTarget is not null && PresentationSource.FromVisual(effectTarget) is not null)
        {
            try
            {
                // Maps the effect target's render rectangle into PainterScroller coordinates, so
                // the result can be compared with the viewport that starts at 0,0.
                var bounds = effectTarget.TransformToVisual(PainterScroller).TransformBounds(
                    new Rect(new DrawingPoint(), effectTarget.RenderSize));
                // The viewport width and height are clamped to be non-negative.
                var viewport = new Rect(
                    0d,
                    0d,
                    Math.Max(0d, PainterScroller.ViewportWidth),
                    Math.Max(0d, PainterScroller.ViewportHeight));
                // Rect is a value type, so intersecting this copy leaves bounds unchanged for
                // logging; Intersect turns the copy into Rect.Empty when the two rectangles do not
                // overlap.
                var visible = bounds;
                visible.Intersect(viewport);
                boundsValue = DescribeDiagnosticRect(bounds);
                visibleValue = visible.IsEmpty ? "empty" : DescribeDiagnosticRect(visible);
                if (!visible.IsEmpty)
                {
                    visibleMegapixels = visible.Width * dpi.DpiScaleX *
                                       visible.Height * dpi.DpiScaleY / 1_000_000d;
                }
            }
            catch (InvalidOperationException)
            {
                // TransformToVisual throws InvalidOperationException when the two visuals share no
                // common ancestor, and the log then records the failure instead of throwing.
                boundsValue = "transform-failed";
                visibleValue = "transform-failed";
            }
        }

        return $"dpiScale={dpi.DpiScaleX:0.###}x{dpi.DpiScaleY:0.###} " +
               $"zoomedEffectPx={zoomedPixelWidth:0.#}x{zoomedPixelHeight:0.#} " +
               $"zoomedEffectMp={zoomedPixelMegapixels:0.###} " +
               $"effectRender={effectRect} " +
               $"effectCache={DescribeDiagnosticCache(effectTarget?.CacheMode)} " +
               $"effectViewportBounds={boundsValue} " +
               $"effectVisibleBounds={visibleValue} " +
               $"effectVisibleMp={visibleMegapixels:0.###} " +
               $"measureValid={image.IsMeasureValid} " +
               $"arrangeValid={image.IsArrangeValid}";
    }

    /// <summary>
    /// This overload resets the window with a start tick of 0.
    /// </summary>
    private void ResetRenderDiagnosticsWindow() => ResetRenderDiagnosticsWindow(0L);

    /// <summary>
    /// Zeroes every counter of the render frame window and sets its start to the given tick.
    /// </summary>
    private void ResetRenderDiagnosticsWindow(long now)
    {
        _renderDiagnosticsWindowStartTicks = now;
        _lastRenderDiagnosticsFrameTicks = 0L;
        _renderDiagnosticsFrames = 0;
        _renderDiagnosticsSlowFrames = 0;
        _renderDiagnosticsMaxFrameMs = 0d;
    }

    /// <summary>
    /// Produces a one-line summary of layer, mask and canvas-child counts, meant for diagnostic
    /// logging.
    /// </summary>
    private string BuildPainterSceneDiagnostics()
    {
        var drawingLayers = _session.DrawingLayers;
        var visibleLayers = PainterLayers.Count(layer => layer.IsVisible);
        var visibleDrawingLayers = drawingLayers.Count(layer => layer.IsVisible);
        var contentDrawingLayers = drawingLayers.Count(layer => layer.HasContent);
        var pixelLayers = drawingLayers.Count(layer => layer.Pixels is not null);
        var strokeLayers = drawingLayers.Count(layer => layer.Strokes.Count > 0);
        var processingLayers = drawingLayers.Count(layer => layer.Status == PainterLayerStatus.Processing);
        var errorLayers = drawingLayers.Count(layer => layer.Status == PainterLayerStatus.Error);
        // When ImageCanvas is null, the null-conditional access makes each canvas count 0 instead
        // of throwing.
        var imageHostItems = ImageCanvas?.Children.OfType<ImageItem>().Count() ?? 0;
        var drawingHostImages = ImageCanvas?.Children
            .OfType<Image>()
            .Count(image => image.Tag is PainterDrawingLayer) ?? 0;
        // Run visuals are recognized by the type name of their Tag, compared as a string.
        var drawingRunVisuals = ImageCanvas?.Children
            .OfType<Image>()
            .Count(image => image.Tag?.GetType().Name == "DrawingLayerRunVisualTag") ?? 0;
        var imageChildren = ImageCanvas?.Children.Count ?? 0;
        // activeMasks counts only masks that are not fully visible, and activeDrawing prints the
        // active layer's Id or null.
        return $"layers={PainterLayers.Count} visibleLayers={visibleLayers} " +
               $"drawingLayers={drawingLayers.Count} visibleDrawingLayers={visibleDrawingLayers} " +
               $"contentDrawingLayers={contentDrawingLayers} pixelLayers={pixelLayers} " +
               $"strokeLayers={strokeLayers} processingLayers={processingLayers} errorLayers={errorLayers} " +
               $"masks={_session.LayerMasks.Count} activeMasks={_session.LayerMasks.Values.Count(mask => !mask.IsFullyVisible)} " +
               $"shapeMasks={_session.ShapeMasks.Count} imageItems={imageHostItems} " +
               $"imageChildren={imageChildren} drawingVisuals={drawingHostImages} " +
               $"drawingRunVisuals={drawingRunVisuals} " +
               $"fullCache={drawingLayers.Count(layer => layer.FullBitmap is not null)} " +
               $"pixelCache={drawingLayers.Count(layer => layer.PixelDisplayBitmap is not null)} " +
               $"activeDrawing={(_session.ActiveDrawingLayer is null ? "null" : $"drawing:{_session.ActiveDrawingLayer.Id}")} " +
               $"surface={PainterBitmapWidth}x{PainterBitmapHeight}";
    }
}
