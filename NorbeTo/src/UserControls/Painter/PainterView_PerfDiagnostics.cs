/*
 * Collects timing and memory diagnostics for panning, shape moves and image moves or resizes on
 * the painter view, and writes them through PainterDebug. It also holds two helpers that refresh
 * adjustment masks and shape-mask overlays while an image is dragged or resized. Each shape or
 * image session follows the same order: Begin resets counters, Record…PreviewUpdate bumps a
 * request serial for every preview update, and Record…RenderedFrame catches a rendered serial up
 * to it, measuring latency and how many updates one frame absorbed. Ending is deferred: RequestEnd
 * only sets an end-pending flag, and the next rendered frame writes the summary and clears the
 * session. Both frame recorders measure frame gaps against the shared
 * _lastRenderDiagnosticsFrameTicks value.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NorbeTo.UserControls.Painter.Adjustments;

namespace NorbeTo.UserControls.Painter;

public partial class PainterView
{
    /// <summary>
    /// Writes the pan summary and closes the pan session. Clearing both flags afterwards stops a
    /// later rendered frame from writing the summary a second time.
    /// </summary>
    private void EndPanRenderDiagnostics(long now)
    {
        var durationMs = TicksToMilliseconds(now - _panRenderDiagnosticsStartedTicks);
        // Clamping the divisor to at least 1 means a pan that rendered no batch prints the zero
        // total as its average instead of dividing by zero.
        var latencyDivisor = Math.Max(1, _panRenderDiagnosticsRenderedBatches);
        PainterDebug.Write(
            $"[Painter][PanRender][End] durationMs={durationMs:0.###} " +
            $"requests={_panRenderDiagnosticsRequests} renderedFrames={_panRenderDiagnosticsFrames} " +
            $"slowFrames={_panRenderDiagnosticsSlowFrames} maxFrameGapMs={_panRenderDiagnosticsFrameGapMaxMs:0.###} " +
            $"handlerTotalMs={_panRenderDiagnosticsHandlerTotalMs:0.###} handlerMaxMs={_panRenderDiagnosticsHandlerMaxMs:0.###} " +
            $"latestRequestLatencyAvgMs={_panRenderDiagnosticsLatestLatencyTotalMs / latencyDivisor:0.###} " +
            $"latestRequestLatencyMaxMs={_panRenderDiagnosticsLatestLatencyMaxMs:0.###} " +
            $"oldestPendingLatencyMaxMs={_panRenderDiagnosticsOldestLatencyMaxMs:0.###} " +
            $"finalOffset={PainterScroller.HorizontalOffset:0.##},{PainterScroller.VerticalOffset:0.##} " +
            BuildViewportVisualDiagnostics());
        _panRenderDiagnosticsActive = false;
        _panRenderDiagnosticsEndPending = false;
    }

    /// <summary>
    /// Builds one line describing the current layout and render state: scroller viewport and
    /// extent, the sizes, layout slots and descendant bounds of the scale host and canvas, the
    /// scale transform, the cache modes, the render tier, and the working set. The adjustment
    /// controller's active-effect details are appended at the end.
    /// </summary>
    private string BuildViewportVisualDiagnostics()
    {
        var canvasBounds = VisualTreeHelper.GetDescendantBounds(CanvasHost);
        var imageBounds = VisualTreeHelper.GetDescendantBounds(ImageCanvas);
        var canvasSlot = LayoutInformation.GetLayoutSlot(CanvasHost);
        var scaleSlot = LayoutInformation.GetLayoutSlot(CanvasScaleHost);
        var canvasCacheMode = DescribeDiagnosticCache(CanvasHost.CacheMode);
        var imageCacheMode = DescribeDiagnosticCache(ImageCanvas.CacheMode);
        // RenderCapability.Tier keeps the WPF rendering tier in its high word, so shifting right
        // by 16 yields the tier number 0, 1 or 2. Dividing the working set by 1048576 converts
        // bytes to megabytes, so 524288000 bytes prints as 500.
        return $"scale={EffectiveViewScale:0.####} " +
               $"tier={RenderCapability.Tier >> 16} " +
               $"ps30={RenderCapability.IsPixelShaderVersionSupported(3, 0)} " +
               $"renderMode={RenderOptions.ProcessRenderMode} " +
               $"viewport={PainterScroller.ViewportWidth:0.##}x{PainterScroller.ViewportHeight:0.##} " +
               $"extent={PainterScroller.ExtentWidth:0.##}x{PainterScroller.ExtentHeight:0.##} " +
               $"content={PainterContentHost.ActualWidth:0.##}x{PainterContentHost.ActualHeight:0.##} " +
               $"scaleHost={CanvasScaleHost.ActualWidth:0.##}x{CanvasScaleHost.ActualHeight:0.##} " +
               $"scaleHostSlot={DescribeDiagnosticRect(scaleSlot)} " +
               $"canvas={CanvasHost.ActualWidth:0.##}x{CanvasHost.ActualHeight:0.##} " +
               $"canvasRender={CanvasHost.RenderSize.Width:0.##}x{CanvasHost.RenderSize.Height:0.##} " +
               $"canvasSlot={DescribeDiagnosticRect(canvasSlot)} " +
               $"canvasBounds={DescribeDiagnosticRect(canvasBounds)} " +
               $"imageBounds={DescribeDiagnosticRect(imageBounds)} " +
               $"transform={PainterScaleTransform.ScaleX:0.####},{PainterScaleTransform.ScaleY:0.####} " +
               $"canvasCache={canvasCacheMode} contentCache={imageCacheMode} " +
               $"workingSetMb={Environment.WorkingSet / 1048576d:0.#} " +
               $"{_adjustmentVisualController.BuildActiveEffectDiagnostics()}";
    }

    /// <summary>
    /// Formats a rect as "x,y,widthxheight" with at most two decimals, so Rect(10, 20, 300.456, 40)
    /// becomes "10,20,300.46x40".
    /// </summary>
    private static string DescribeDiagnosticRect(Rect rect)
        => $"{rect.X:0.##},{rect.Y:0.##},{rect.Width:0.##}x{rect.Height:0.##}";

    /// <summary>
    /// A BitmapCache reports its RenderAtScale, any other cache mode reports its type name, and no
    /// cache mode prints "null".
    /// </summary>
    private static string DescribeDiagnosticCache(CacheMode cacheMode)
        => cacheMode is BitmapCache bitmapCache
            ? $"BitmapCache(scale={bitmapCache.RenderAtScale:0.###})"
            : cacheMode?.GetType().Name ?? "null";

    /// <summary>
    /// Starts a shape-move session. When debug output is disabled it returns before touching any
    /// field, so the session stays inactive and every record method returns at once.
    /// </summary>
    private void BeginShapeMoveDiagnostics(
        string identity,
        bool usesLivePreview)
    {
        if (!PainterDebug.Enabled)
        {
            return;
        }

        var now = Stopwatch.GetTimestamp();
        _shapeMoveDiagnosticsActive = true;
        _shapeMoveDiagnosticsEndPending = false;
        // Whether adjustment layers are visible is captured once here and is not checked again
        // later in the session.
        _shapeMoveDiagnosticsHadAdjustment = HasVisibleAdjustmentLayers();
        _shapeMoveDiagnosticsUsesLivePreview = usesLivePreview;
        _shapeMoveDiagnosticsIdentity = identity;
        _shapeMoveDiagnosticsStartedTicks = now;
        // Zero last-request ticks and equal serials mean no update is pending, so the first
        // rendered frame does not count as a batch.
        _shapeMoveDiagnosticsLastRequestTicks = 0;
        _shapeMoveDiagnosticsOldestPendingTicks = 0;
        _shapeMoveDiagnosticsRequestSerial = 0;
        _shapeMoveDiagnosticsRenderedSerial = 0;
        _shapeMoveDiagnosticsUpdates = 0;
        _shapeMoveDiagnosticsRenderedBatches = 0;
        _shapeMoveDiagnosticsFrames = 0;
        _shapeMoveDiagnosticsSlowFrames = 0;
        _shapeMoveDiagnosticsUpdateTotalMs = 0;
        _shapeMoveDiagnosticsUpdateMaxMs = 0;
        _shapeMoveDiagnosticsBrushTotalMs = 0;
        _shapeMoveDiagnosticsBrushMaxMs = 0;
        _shapeMoveDiagnosticsSamplerTotalMs = 0;
        _shapeMoveDiagnosticsSamplerMaxMs = 0;
        _shapeMoveDiagnosticsLatencyTotalMs = 0;
        _shapeMoveDiagnosticsLatencyMaxMs = 0;
        _shapeMoveDiagnosticsFrameGapMaxMs = 0;
        // The starting working set is kept so the End summary can print it as "start->end".
        _shapeMoveDiagnosticsStartWorkingSetMb = Environment.WorkingSet / 1048576d;

        PainterDebug.Write(
            $"[Painter][ShapeMovePerf][Begin] key={identity} " +
            $"adjustmentVisible={_shapeMoveDiagnosticsHadAdjustment} " +
            $"livePreview={usesLivePreview} " +
            BuildShapeMoveDiagnosticsContext());
    }

    /// <summary>
    /// Adds one preview update to the shape-move session. The three tick arguments are the
    /// durations the caller measured for the whole update, the brush work and the sampler work;
    /// each adds to a total used for the average and may raise its maximum.
    /// </summary>
    private void RecordShapeMovePreviewUpdate(
        long updateTicks,
        long brushTicks,
        long samplerTicks)
    {
        if (!PainterDebug.Enabled || !_shapeMoveDiagnosticsActive)
        {
            return;
        }

        var now = Stopwatch.GetTimestamp();
        // Equal serials mean every earlier update has already been rendered, so this update opens
        // a new batch and stamps the oldest pending time. For example, with three updates before
        // the next frame, the first stamps the oldest time, the third sets the last request time,
        // and the frame sees 3 coalesced updates.
        if (_shapeMoveDiagnosticsRequestSerial == _shapeMoveDiagnosticsRenderedSerial)
        {
            _shapeMoveDiagnosticsOldestPendingTicks = now;
        }

        _shapeMoveDiagnosticsLastRequestTicks = now;
        _shapeMoveDiagnosticsRequestSerial++;
        _shapeMoveDiagnosticsUpdates++;
        var updateMs = TicksToMilliseconds(updateTicks);
        var brushMs = TicksToMilliseconds(brushTicks);
        var samplerMs = TicksToMilliseconds(samplerTicks);
        _shapeMoveDiagnosticsUpdateTotalMs += updateMs;
        _shapeMoveDiagnosticsUpdateMaxMs = Math.Max(
            _shapeMoveDiagnosticsUpdateMaxMs,
            updateMs);
        _shapeMoveDiagnosticsBrushTotalMs += brushMs;
        _shapeMoveDiagnosticsBrushMaxMs = Math.Max(
            _shapeMoveDiagnosticsBrushMaxMs,
            brushMs);
        _shapeMoveDiagnosticsSamplerTotalMs += samplerMs;
        _shapeMoveDiagnosticsSamplerMaxMs = Math.Max(
            _shapeMoveDiagnosticsSamplerMaxMs,
            samplerMs);
    }

    /// <summary>
    /// Called for each rendered frame while a shape session is active. It counts the frame, tracks
    /// the gap since the previous frame, closes any pending batch, and finishes the session if an
    /// end was requested.
    /// </summary>
    private void RecordShapeMoveRenderedFrame(long now)
    {
        if (!_shapeMoveDiagnosticsActive)
        {
            return;
        }

        _shapeMoveDiagnosticsFrames++;
        // A zero previous-frame timestamp means there is no earlier frame, so no gap is measured.
        if (_lastRenderDiagnosticsFrameTicks != 0)
        {
            var gapMs = TicksToMilliseconds(
                now - _lastRenderDiagnosticsFrameTicks);
            _shapeMoveDiagnosticsFrameGapMaxMs = Math.Max(
                _shapeMoveDiagnosticsFrameGapMaxMs,
                gapMs);
            if (gapMs > RenderDiagnosticsSlowFrameThresholdMs)
            {
                _shapeMoveDiagnosticsSlowFrames++;
            }
        }

        // A frame only counts as a rendered batch when updates are waiting; frames with nothing
        // pending add to the frame count but not to the latency figures.
        if (_shapeMoveDiagnosticsRequestSerial !=
                _shapeMoveDiagnosticsRenderedSerial &&
            _shapeMoveDiagnosticsLastRequestTicks != 0)
        {
            var latestLatencyMs = TicksToMilliseconds(
                now - _shapeMoveDiagnosticsLastRequestTicks);
            // If no oldest timestamp was recorded, the oldest latency falls back to the latest
            // one.
            var oldestLatencyMs = _shapeMoveDiagnosticsOldestPendingTicks != 0
                ? TicksToMilliseconds(now - _shapeMoveDiagnosticsOldestPendingTicks)
                : latestLatencyMs;
            var coalescedUpdates = _shapeMoveDiagnosticsRequestSerial -
                                   _shapeMoveDiagnosticsRenderedSerial;
            _shapeMoveDiagnosticsRenderedBatches++;
            _shapeMoveDiagnosticsLatencyTotalMs += latestLatencyMs;
            _shapeMoveDiagnosticsLatencyMaxMs = Math.Max(
                _shapeMoveDiagnosticsLatencyMaxMs,
                latestLatencyMs);
            // Moving the rendered serial up to the request serial marks every pending update as
            // shown, so the next frame without new updates does not count the same batch again.
            _shapeMoveDiagnosticsRenderedSerial =
                _shapeMoveDiagnosticsRequestSerial;
            _shapeMoveDiagnosticsOldestPendingTicks = 0;

            // The slow-frame line is judged by the update-to-render latency, not by the frame gap,
            // and it also records how many updates were merged into this frame.
            if (latestLatencyMs > RenderDiagnosticsSlowFrameThresholdMs)
            {
                PainterDebug.Write(
                    $"[Painter][ShapeMovePerf][SlowFrame] key={_shapeMoveDiagnosticsIdentity} " +
                    $"adjustmentVisible={_shapeMoveDiagnosticsHadAdjustment} " +
                    $"latestUpdateToRenderingMs={latestLatencyMs:0.###} " +
                    $"oldestPendingMs={oldestLatencyMs:0.###} " +
                    $"coalescedUpdates={coalescedUpdates} " +
                    BuildShapeMoveDiagnosticsContext());
            }
        }

        // The deferred end runs only after this frame's figures have been added, so the summary
        // includes the frame that showed the last update.
        if (_shapeMoveDiagnosticsEndPending)
        {
            EndShapeMoveDiagnostics(now);
        }
    }

    /// <summary>
    /// Marks the shape session to end on the next rendered frame instead of ending it now, and logs
    /// how many updates are still waiting to be rendered.
    /// </summary>
    private void RequestEndShapeMoveDiagnostics(string reason)
    {
        if (!PainterDebug.Enabled || !_shapeMoveDiagnosticsActive)
        {
            return;
        }

        _shapeMoveDiagnosticsEndPending = true;
        PainterDebug.Write(
            $"[Painter][ShapeMovePerf][EndRequested] key={_shapeMoveDiagnosticsIdentity} " +
            $"reason={reason} pendingUpdates={_shapeMoveDiagnosticsRequestSerial - _shapeMoveDiagnosticsRenderedSerial}");
    }

    /// <summary>
    /// Writes the shape-move summary and clears the session. Averages for update, brush and sampler
    /// time are divided by the update count, while the latency average is divided by the number of
    /// rendered batches; both divisors are clamped to at least 1.
    /// </summary>
    private void EndShapeMoveDiagnostics(long now)
    {
        var updateDivisor = Math.Max(1, _shapeMoveDiagnosticsUpdates);
        var renderedDivisor = Math.Max(1, _shapeMoveDiagnosticsRenderedBatches);
        var endWorkingSetMb = Environment.WorkingSet / 1048576d;
        PainterDebug.Write(
            $"[Painter][ShapeMovePerf][End] key={_shapeMoveDiagnosticsIdentity} " +
            $"adjustmentVisible={_shapeMoveDiagnosticsHadAdjustment} " +
            $"livePreview={_shapeMoveDiagnosticsUsesLivePreview} " +
            $"durationMs={TicksToMilliseconds(now - _shapeMoveDiagnosticsStartedTicks):0.###} " +
            $"updates={_shapeMoveDiagnosticsUpdates} frames={_shapeMoveDiagnosticsFrames} " +
            $"renderedBatches={_shapeMoveDiagnosticsRenderedBatches} " +
            $"slowFrames={_shapeMoveDiagnosticsSlowFrames} " +
            $"maxFrameGapMs={_shapeMoveDiagnosticsFrameGapMaxMs:0.###} " +
            $"updateAvgMs={_shapeMoveDiagnosticsUpdateTotalMs / updateDivisor:0.###} " +
            $"updateMaxMs={_shapeMoveDiagnosticsUpdateMaxMs:0.###} " +
            $"brushAvgMs={_shapeMoveDiagnosticsBrushTotalMs / updateDivisor:0.###} " +
            $"brushMaxMs={_shapeMoveDiagnosticsBrushMaxMs:0.###} " +
            $"samplerAvgMs={_shapeMoveDiagnosticsSamplerTotalMs / updateDivisor:0.###} " +
            $"samplerMaxMs={_shapeMoveDiagnosticsSamplerMaxMs:0.###} " +
            $"updateToFrameAvgMs={_shapeMoveDiagnosticsLatencyTotalMs / renderedDivisor:0.###} " +
            $"updateToFrameMaxMs={_shapeMoveDiagnosticsLatencyMaxMs:0.###} " +
            $"workingSetMb={_shapeMoveDiagnosticsStartWorkingSetMb:0.#}->{endWorkingSetMb:0.#} " +
            BuildShapeMoveDiagnosticsContext());
        _shapeMoveDiagnosticsActive = false;
        _shapeMoveDiagnosticsEndPending = false;
        // Clearing the identity along with both flags leaves nothing from this session in the next
        // one's log lines.
        _shapeMoveDiagnosticsIdentity = null;
    }

    /// <summary>
    /// Shorter context suffix than BuildViewportVisualDiagnostics, used on every shape-move log
    /// line: scale, cache modes, effect target count, render tier and working set.
    /// </summary>
    private string BuildShapeMoveDiagnosticsContext()
        => $"scale={EffectiveViewScale:0.####} " +
           $"canvasCache={DescribeDiagnosticCache(CanvasHost.CacheMode)} " +
           $"contentCache={DescribeDiagnosticCache(ImageCanvas.CacheMode)} " +
           $"effectTargets={_adjustmentVisualController.ActiveEffectTargetCount} " +
           $"renderTier={RenderCapability.Tier >> 16} " +
           $"workingSetMb={Environment.WorkingSet / 1048576d:0.#}";

    /// <summary>
    /// Returns false when the image has no adjustment effect target; otherwise it returns whatever
    /// the controller's mask refresh reports for the image's new bounds.
    /// </summary>
    internal bool UpdateImageDragAdjustmentPreview(
        ImageItem image,
        double left,
        double top,
        double width,
        double height)
    {
        var target = image.GetAdjustmentEffectTarget();
        if (target is null)
        {
            return false;
        }

        // Width and height are clamped to at least 1, so a collapsed drag such as width 0 still
        // passes a 1-unit-wide rect.
        return _adjustmentVisualController.TryRefreshTargetMasks(
            target,
            new Rect(left, top, Math.Max(1, width), Math.Max(1, height)),
            CreateLayerMaskBrush);
    }

    /// <summary>
    /// Keeps mask overlays in step with an image resize. The shape-mask resize preview is rebuilt
    /// only when this image owns the active shape mask, and the shown layer mask is refreshed
    /// independently whenever it targets this image.
    /// </summary>
    internal void UpdateImageResizeOverlays(
        ImageItem image,
        double beforeLeft,
        double beforeTop,
        double beforeWidth,
        double beforeHeight,
        double left,
        double top,
        double width,
        double height)
    {
        // A zero or negative prior size skips the shape-mask preview entirely.
        if (IsShapeMaskEditing &&
            _session.ActiveShapeMaskLayer?.Target == image &&
            beforeWidth > 0 &&
            beforeHeight > 0)
        {
            _imageShapeMaskResizePreview = new ImageShapeMaskResizePreview(
                image,
                beforeLeft,
                beforeTop,
                beforeWidth,
                beforeHeight,
                left,
                top,
                width,
                height);
            RefreshShapeEditorVisuals();
        }

        if (_shownLayerMask?.Target == image)
        {
            RefreshShownLayerMaskDisplay();
        }
    }

    /// <summary>
    /// Starts an image move or resize. Deciding on the composite cache and cancelling preview
    /// rendering happen even when debug output is disabled; only the diagnostics state after the
    /// early return depends on it.
    /// </summary>
    internal void BeginImageMoveDiagnostics(
        ImageItem image,
        string interaction = "move")
    {
        var dpi = VisualTreeHelper.GetDpi(image);
        // Sharp content is kept when any effect target is active and the view scale times the DPI
        // scale reaches 1 on either axis. For example, scale 0.8 at DPI 1.25 gives 1.0 and keeps
        // the cache, while scale 0.5 at DPI 1.5 gives 0.75 on both axes and suspends it.
        var canvasZoomNeedsSharpContent = _adjustmentVisualController.ActiveEffectTargetCount > 0 &&
                                          (EffectiveViewScale * dpi.DpiScaleX >= 1.0 ||
                                           EffectiveViewScale * dpi.DpiScaleY >= 1.0);
        // When the cache is kept, no suspension is attempted and false is recorded; otherwise the
        // controller's own result is stored.
        var suspendedCompositeCache = canvasZoomNeedsSharpContent
            ? false
            : _adjustmentVisualController.SuspendCompositeCacheForContentMove();
        // Preview rendering is cancelled before the debug check so it happens whether or not
        // diagnostics run.
        _previewRenderService.Cancel(false, "ImageMoveBegin");
        if (!PainterDebug.Enabled)
        {
            return;
        }

        var layer = PainterLayers.FirstOrDefault(item => item.Target == image);
        var bitmap = image.Source as BitmapSource;
        var target = image.GetAdjustmentEffectTarget();
        var now = Stopwatch.GetTimestamp();
        _imageMoveDiagnosticsActive = true;
        _imageMoveDiagnosticsEndPending = false;
        _imageMoveDiagnosticsHadAdjustment = target?.Effect is PainterAdjustmentStackEffect;
        _imageMoveDiagnosticsRefreshedMasks = false;
        _imageMoveDiagnosticsSuspendedCompositeCache = suspendedCompositeCache;
        _imageMoveDiagnosticsKeptCompositeCacheForZoom = canvasZoomNeedsSharpContent;
        // Images that belong to no painter layer are identified by their hash code.
        _imageMoveDiagnosticsIdentity = layer is null
            ? $"image:{image.GetHashCode()}"
            : GetLayerIdentity(layer);
        _imageMoveDiagnosticsInteraction = interaction;
        _imageMoveDiagnosticsImage = image;
        _imageMoveDiagnosticsStartedTicks = now;
        _imageMoveDiagnosticsLastRequestTicks = 0;
        _imageMoveDiagnosticsOldestPendingTicks = 0;
        _imageMoveDiagnosticsRequestSerial = 0;
        _imageMoveDiagnosticsRenderedSerial = 0;
        _imageMoveDiagnosticsUpdates = 0;
        _imageMoveDiagnosticsInputUpdates = 0;
        _imageMoveDiagnosticsRenderedBatches = 0;
        _imageMoveDiagnosticsFrames = 0;
        _imageMoveDiagnosticsSlowFrames = 0;
        // A source that is not a BitmapSource records a pixel size of 0 by 0.
        _imageMoveDiagnosticsPixelWidth = bitmap?.PixelWidth ?? 0;
        _imageMoveDiagnosticsPixelHeight = bitmap?.PixelHeight ?? 0;
        _imageMoveDiagnosticsLayoutPasses = 0;
        _imageMoveDiagnosticsLayoutCoalescedMax = 0;
        _imageMoveDiagnosticsWidth = image.Width;
        _imageMoveDiagnosticsHeight = image.Height;
        _imageMoveDiagnosticsLastLeft = Canvas.GetLeft(image);
        _imageMoveDiagnosticsLastTop = Canvas.GetTop(image);
        _imageMoveDiagnosticsUpdateTotalMs = 0;
        _imageMoveDiagnosticsUpdateMaxMs = 0;
        _imageMoveDiagnosticsSnapTotalMs = 0;
        _imageMoveDiagnosticsSnapMaxMs = 0;
        _imageMoveDiagnosticsMaskTotalMs = 0;
        _imageMoveDiagnosticsMaskMaxMs = 0;
        _imageMoveDiagnosticsLatencyTotalMs = 0;
        _imageMoveDiagnosticsLatencyMaxMs = 0;
        _imageMoveDiagnosticsOldestLatencyMaxMs = 0;
        _imageMoveDiagnosticsFrameGapMaxMs = 0;
        _imageMoveDiagnosticsLayoutLatencyTotalMs = 0;
        _imageMoveDiagnosticsLayoutLatencyMaxMs = 0;
        _imageMoveDiagnosticsLayoutOldestLatencyMaxMs = 0;
        _imageMoveDiagnosticsLayoutActualWidth = image.ActualWidth;
        _imageMoveDiagnosticsLayoutActualHeight = image.ActualHeight;
        _imageMoveDiagnosticsStartWorkingSetMb = Environment.WorkingSet / 1048576d;
        // Each maximum starts at its starting value and can only be raised later by
        // SampleImageMoveMemory.
        _imageMoveDiagnosticsMaxWorkingSetMb = _imageMoveDiagnosticsStartWorkingSetMb;
        // The Process object is disposed right after reading its private memory size.
        using (var process = Process.GetCurrentProcess())
        {
            _imageMoveDiagnosticsStartPrivateMemoryMb =
                process.PrivateMemorySize64 / 1048576d;
        }
        _imageMoveDiagnosticsMaxPrivateMemoryMb = _imageMoveDiagnosticsStartPrivateMemoryMb;
        _imageMoveDiagnosticsStartManagedMemoryMb = GC.GetTotalMemory(false) / 1048576d;
        _imageMoveDiagnosticsMaxManagedMemoryMb = _imageMoveDiagnosticsStartManagedMemoryMb;
        // Per-generation GC counts are stored as a baseline taken at the start of the move.
        _imageMoveDiagnosticsStartGen0Collections = GC.CollectionCount(0);
        _imageMoveDiagnosticsStartGen1Collections = GC.CollectionCount(1);
        _imageMoveDiagnosticsStartGen2Collections = GC.CollectionCount(2);

        PainterDebug.Write(
            $"[Painter][ImageMovePerf][Begin] key={_imageMoveDiagnosticsIdentity} " +
            $"interaction={interaction} " +
            $"adjustmentTarget={_imageMoveDiagnosticsHadAdjustment} " +
            $"compositeCacheSuspended={suspendedCompositeCache} " +
            $"compositeCacheKeptForZoom={canvasZoomNeedsSharpContent} " +
            BuildImageMoveDiagnosticsContext());
    }

    /// <summary>
    /// Adds one preview update to the image session, using the same serial and batch scheme as the
    /// shape recorder, and also stores the latest position and size.
    /// </summary>
    internal void RecordImageMovePreviewUpdate(
        long updateTicks,
        long snapTicks,
        long maskTicks,
        bool adjustmentMasksUpdated,
        double left,
        double top,
        double width,
        double height)
    {
        if (!PainterDebug.Enabled || !_imageMoveDiagnosticsActive)
        {
            return;
        }

        var now = Stopwatch.GetTimestamp();
        if (_imageMoveDiagnosticsRequestSerial == _imageMoveDiagnosticsRenderedSerial)
        {
            _imageMoveDiagnosticsOldestPendingTicks = now;
        }

        _imageMoveDiagnosticsLastRequestTicks = now;
        _imageMoveDiagnosticsRequestSerial++;
        _imageMoveDiagnosticsUpdates++;
        // Input updates are counted here only for interactions other than "resize", compared
        // exactly and case-sensitively; resize input is counted through
        // RecordImageResizeInputUpdate.
        if (!string.Equals(
                _imageMoveDiagnosticsInteraction,
                "resize",
                StringComparison.Ordinal))
        {
            _imageMoveDiagnosticsInputUpdates++;
        }

        // OR-assignment makes the flag stay true once any update has refreshed adjustment masks.
        _imageMoveDiagnosticsRefreshedMasks |= adjustmentMasksUpdated;
        _imageMoveDiagnosticsLastLeft = left;
        _imageMoveDiagnosticsLastTop = top;
        _imageMoveDiagnosticsWidth = width;
        _imageMoveDiagnosticsHeight = height;

        var updateMs = TicksToMilliseconds(updateTicks);
        var snapMs = TicksToMilliseconds(snapTicks);
        var maskMs = TicksToMilliseconds(maskTicks);
        _imageMoveDiagnosticsUpdateTotalMs += updateMs;
        _imageMoveDiagnosticsUpdateMaxMs = Math.Max(
            _imageMoveDiagnosticsUpdateMaxMs,
            updateMs);
        _imageMoveDiagnosticsSnapTotalMs += snapMs;
        _imageMoveDiagnosticsSnapMaxMs = Math.Max(
            _imageMoveDiagnosticsSnapMaxMs,
            snapMs);
        _imageMoveDiagnosticsMaskTotalMs += maskMs;
        _imageMoveDiagnosticsMaskMaxMs = Math.Max(
            _imageMoveDiagnosticsMaskMaxMs,
            maskMs);
    }

    /// <summary>
    /// Counts one resize input event; during a resize these are counted apart from preview updates.
    /// </summary>
    internal void RecordImageResizeInputUpdate()
    {
        if (!PainterDebug.Enabled || !_imageMoveDiagnosticsActive)
        {
            return;
        }

        _imageMoveDiagnosticsInputUpdates++;
    }

    /// <summary>
    /// Records one layout pass during a resize, using latencies and a coalesced count that the
    /// caller has already measured. Totals and maximums accumulate, while the actual width and
    /// height are overwritten with the latest pass.
    /// </summary>
    internal void RecordImageResizeLayoutUpdate(
        long latestLatencyTicks,
        long oldestLatencyTicks,
        long coalescedUpdates,
        double actualWidth,
        double actualHeight)
    {
        if (!PainterDebug.Enabled || !_imageMoveDiagnosticsActive)
        {
            return;
        }

        var latestMs = TicksToMilliseconds(latestLatencyTicks);
        var oldestMs = TicksToMilliseconds(oldestLatencyTicks);
        _imageMoveDiagnosticsLayoutPasses++;
        _imageMoveDiagnosticsLayoutCoalescedMax = Math.Max(
            _imageMoveDiagnosticsLayoutCoalescedMax,
            coalescedUpdates);
        _imageMoveDiagnosticsLayoutLatencyTotalMs += latestMs;
        _imageMoveDiagnosticsLayoutLatencyMaxMs = Math.Max(
            _imageMoveDiagnosticsLayoutLatencyMaxMs,
            latestMs);
        _imageMoveDiagnosticsLayoutOldestLatencyMaxMs = Math.Max(
            _imageMoveDiagnosticsLayoutOldestLatencyMaxMs,
            oldestMs);
        _imageMoveDiagnosticsLayoutActualWidth = actualWidth;
        _imageMoveDiagnosticsLayoutActualHeight = actualHeight;
    }

    /// <summary>
    /// Image counterpart of the shape frame recorder. It also samples memory periodically and logs
    /// up to three render stalls with memory peaks.
    /// </summary>
    private void RecordImageMoveRenderedFrame(long now)
    {
        if (!_imageMoveDiagnosticsActive)
        {
            return;
        }

        _imageMoveDiagnosticsFrames++;
        // The bit mask samples memory on every 64th frame (64, 128, …), which keeps process memory
        // queries off most frames.
        if ((_imageMoveDiagnosticsFrames & 63) == 0)
        {
            SampleImageMoveMemory();
        }
        if (_lastRenderDiagnosticsFrameTicks != 0)
        {
            var gapMs = TicksToMilliseconds(
                now - _lastRenderDiagnosticsFrameTicks);
            _imageMoveDiagnosticsFrameGapMaxMs = Math.Max(
                _imageMoveDiagnosticsFrameGapMaxMs,
                gapMs);
            if (gapMs > RenderDiagnosticsSlowFrameThresholdMs)
            {
                _imageMoveDiagnosticsSlowFrames++;
                // The slow-frame counter is incremented before this test, so only the first three
                // slow frames with gaps over 50 ms write a stall line.
                if (gapMs > 50 && _imageMoveDiagnosticsSlowFrames <= 3)
                {
                    SampleImageMoveMemory();
                    PainterDebug.Write(
                        $"[Painter][ImageMovePerf][RenderStall] key={_imageMoveDiagnosticsIdentity} " +
                        $"interaction={_imageMoveDiagnosticsInteraction} " +
                        $"frameGapMs={gapMs:0.###} " +
                        $"workingSetMaxMb={_imageMoveDiagnosticsMaxWorkingSetMb:0.#} " +
                        $"privateMaxMb={_imageMoveDiagnosticsMaxPrivateMemoryMb:0.#} " +
                        BuildImageMoveDiagnosticsContext());
                }
            }
        }

        if (_imageMoveDiagnosticsRequestSerial !=
                _imageMoveDiagnosticsRenderedSerial &&
            _imageMoveDiagnosticsLastRequestTicks != 0)
        {
            var latestLatencyMs = TicksToMilliseconds(
                now - _imageMoveDiagnosticsLastRequestTicks);
            var oldestLatencyMs = _imageMoveDiagnosticsOldestPendingTicks != 0
                ? TicksToMilliseconds(now - _imageMoveDiagnosticsOldestPendingTicks)
                : latestLatencyMs;
            var coalescedUpdates = _imageMoveDiagnosticsRequestSerial -
                                   _imageMoveDiagnosticsRenderedSerial;
            _imageMoveDiagnosticsRenderedBatches++;
            _imageMoveDiagnosticsLatencyTotalMs += latestLatencyMs;
            _imageMoveDiagnosticsLatencyMaxMs = Math.Max(
                _imageMoveDiagnosticsLatencyMaxMs,
                latestLatencyMs);
            // Unlike the shape session, the worst oldest-pending latency is kept here as a
            // maximum.
            _imageMoveDiagnosticsOldestLatencyMaxMs = Math.Max(
                _imageMoveDiagnosticsOldestLatencyMaxMs,
                oldestLatencyMs);
            _imageMoveDiagnosticsRenderedSerial =
                _imageMoveDiagnosticsRequestSerial;
            _imageMoveDiagnosticsOldestPendingTicks = 0;

            // This line requires more than 100 ms latency and shares the frame-gap slow counter,
            // so once more than three slow gaps have occurred it stops writing even for high
            // latency.
            if (latestLatencyMs > 100 &&
                _imageMoveDiagnosticsSlowFrames <= 3)
            {
                PainterDebug.Write(
                    $"[Painter][ImageMovePerf][SlowFrame] key={_imageMoveDiagnosticsIdentity} " +
                    $"latestUpdateToRenderingMs={latestLatencyMs:0.###} " +
                    $"oldestPendingMs={oldestLatencyMs:0.###} " +
                    $"coalescedUpdates={coalescedUpdates} " +
                    BuildImageMoveDiagnosticsContext());
            }
        }

        if (_imageMoveDiagnosticsEndPending)
        {
            EndImageMoveDiagnostics(now);
        }
    }

    /// <summary>
    /// Always resumes the composite cache, before the debug check, as the counterpart of the
    /// suspension in BeginImageMoveDiagnostics. The summary itself waits for the next rendered
    /// frame.
    /// </summary>
    internal void RequestEndImageMoveDiagnostics(string reason)
    {
        _adjustmentVisualController.ResumeCompositeCacheAfterContentMove();
        if (!PainterDebug.Enabled || !_imageMoveDiagnosticsActive)
        {
            return;
        }

        _imageMoveDiagnosticsEndPending = true;
        PainterDebug.Write(
            $"[Painter][ImageMovePerf][EndRequested] key={_imageMoveDiagnosticsIdentity} " +
            $"reason={reason} pendingUpdates={_imageMoveDiagnosticsRequestSerial - _imageMoveDiagnosticsRenderedSerial}");
    }
}
