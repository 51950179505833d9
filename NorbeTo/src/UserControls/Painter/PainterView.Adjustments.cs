/*
 * Adjustment layers (brightness/contrast, color balance, hue/saturation) get two preview paths.
 * The fast path applies a visual effect to the live canvases through _adjustmentVisualController.
 * If that path cannot be used, the full layer stack is rendered into one bitmap shown in
 * AdjustmentCompositeDisplay, and the source canvases are faded to zero opacity while it is shown.
 * Property changes on adjustment layers, and the drag start and end events from their editing
 * windows, feed ScheduleAdjustmentPreview, which merges interactive updates into one per render
 * pass. Saving is held back until an interactive edit completes. The same partial class also
 * tracks dirty state and layer preview refresh scheduling, plus debug-only viewport, frame-rate
 * and pan latency diagnostics built on Stopwatch timestamps.
 */
using NodeEditor.ViewModels;
using NorbeTo.Core;
using NorbeTo.UserControls;
using NorbeTo.UserControls.Painter.Adjustments;
using NorbeTo.UserControls.Painter.Application;
using NorbeTo.UserControls.Painter.History;
using NorbeTo.UserControls.Painter.History.Commands;
using NorbeTo.UserControls.Painter.Rendering;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Wpf.Ui.Controls;

namespace NorbeTo.UserControls.Painter
{
    public partial class PainterView : UserControl, IPainterHistoryTarget
    {
        /// <summary>
        /// Listens to every adjustment layer in the session for property changes through the
        /// weak-event manager. An empty property name subscribes to all properties.
        /// </summary>
        private void SubscribeAdjustmentLayers()
        {
            foreach (PainterAdjustmentLayer adjustment in _session.AdjustmentLayers)
            {
                // Removing before adding keeps the subscription single when this runs again for
                // layers that were already hooked, because AddHandler would otherwise register a
                // second handler.
                PropertyChangedEventManager.RemoveHandler(adjustment, AdjustmentLayer_PropertyChanged, string.Empty);
                PropertyChangedEventManager.AddHandler(adjustment, AdjustmentLayer_PropertyChanged, string.Empty);
            }
        }

        private void AdjustmentLayer_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is not PainterAdjustmentLayer adjustment)
                return;

            // Visibility changes made while _isApplyingLayerVisibility is set are ignored here, so
            // applying visibility does not also mark the drawing dirty, schedule a preview and
            // queue a save from this handler.
            if (_isApplyingLayerVisibility && e.PropertyName == nameof(PainterAdjustmentLayer.IsVisible))
                return;

            // The layer list item wraps the adjustment as its Target. IsClipped is copied onto the
            // item matched by reference identity so the list stays in sync with the model.
            if (e.PropertyName == nameof(PainterAdjustmentLayer.IsClipped))
            {
                PainterLayerItem? adjustmentLayer = PainterLayers.FirstOrDefault(layer =>
                    ReferenceEquals(layer.Target, adjustment));
                if (adjustmentLayer is not null)
                    adjustmentLayer.IsClipped = adjustment.IsClipped;
            }

            // An id is in _interactiveAdjustmentEdits only between a window's
            // InteractiveEditStarted and InteractiveEditCompleted, or until that window closes.
            bool isInteractive = _interactiveAdjustmentEdits.Contains(adjustment.Id);
            // Passing false avoids the Final "Dirty" adjustment preview. That preview would abort
            // the pending interactive update, and the next call already schedules the preview in
            // the right mode.
            MarkDrawingDirty(scheduleAdjustmentPreview: false);
            ScheduleAdjustmentPreview(
                "Adjustment:" + (e.PropertyName ?? "Unknown"),
                isInteractive
                    ? PainterAdjustmentPreviewMode.Interactive
                    : PainterAdjustmentPreviewMode.Final);
            // During an interactive edit the save is deferred.
            // AdjustmentWindow_InteractiveEditCompleted schedules it once the edit ends.
            if (!isInteractive)
                ScheduleActiveDrawingSave();
        }

        private void OpenAdjustmentWindow(PainterAdjustmentLayer adjustment)
        {
            // Closes every other adjustment window first, so at most one adjustment window is open
            // at a time.
            CloseAdjustmentWindowsExcept(adjustment.Id);

            // If a window for this adjustment already exists, it is restored from minimized and
            // brought forward instead of creating a duplicate.
            if (_adjustmentWindows.TryGetValue(adjustment.Id, out PainterAdjustmentWindowBase? existing))
            {
                if (existing.WindowState == WindowState.Minimized)
                    existing.WindowState = WindowState.Normal;
                existing.Activate();
                return;
            }

            // Any kind other than BrightnessContrast or ColorBalance falls through to the
            // hue/saturation window.
            PainterAdjustmentWindowBase window = adjustment.Kind switch
            {
                PainterAdjustmentKind.BrightnessContrast => new BrightnessContrastAdjustmentWindow(adjustment),
                PainterAdjustmentKind.ColorBalance => new ColorBalanceAdjustmentWindow(adjustment),
                _ => new HueSaturationAdjustmentWindow(adjustment)
            };
            window.Owner = Window.GetWindow(this);
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            window.InteractiveEditStarted += AdjustmentWindow_InteractiveEditStarted;
            window.InteractiveEditCompleted += AdjustmentWindow_InteractiveEditCompleted;
            // On close the window is dropped from the lookup and from the interactive set. An edit
            // interrupted by closing therefore does not leave the adjustment stuck in interactive
            // mode.
            window.Closed += (_, _) =>
            {
                _interactiveAdjustmentEdits.Remove(adjustment.Id);
                _adjustmentWindows.Remove(adjustment.Id);
            };
            _adjustmentWindows[adjustment.Id] = window;
            window.Show();
        }

        /// <summary>
        /// Closing goes through the Closed handler set up in OpenAdjustmentWindow, which removes
        /// the dictionary entry. Unknown ids are ignored.
        /// </summary>
        private void CloseAdjustmentWindow(Guid adjustmentId)
        {
            if (_adjustmentWindows.TryGetValue(adjustmentId, out PainterAdjustmentWindowBase? window))
                window.Close();
        }

        /// <summary>
        /// Marks the window's adjustment as being edited interactively. It also cancels and clears
        /// the bitmap composite preview, so a stale composite is not left on screen while the live
        /// visual preview follows the drag.
        /// </summary>
        private void AdjustmentWindow_InteractiveEditStarted(object? sender, EventArgs e)
        {
            if (sender is PainterAdjustmentWindowBase window)
            {
                _interactiveAdjustmentEdits.Add(window.Adjustment.Id);
                _adjustmentPreviewService.Cancel(clearPreview: true, "AdjustmentWindow_InteractiveEditStarted");
            }
        }

        private void AdjustmentWindow_InteractiveEditCompleted(object? sender, EventArgs e)
        {
            if (sender is not PainterAdjustmentWindowBase window)
                return;

            // Remove returns false when the adjustment was not marked as interactive, for example
            // after a duplicate completion event. Nothing is scheduled in that case.
            if (!_interactiveAdjustmentEdits.Remove(window.Adjustment.Id))
                return;

            // This renders the preview and queues the save that AdjustmentLayer_PropertyChanged
            // skipped while the edit was interactive.
            SchedulePreviewRender("AdjustmentInteractionCompleted");
            ScheduleActiveDrawingSave();
        }

        /// <summary>
        /// Closes every adjustment window except the one with the given id. A null id closes them
        /// all.
        /// </summary>
        private void CloseAdjustmentWindowsExcept(Guid? adjustmentId)
        {
            // The dictionary is copied with ToArray because closing a window runs its Closed
            // handler, which removes entries from _adjustmentWindows during the loop.
            foreach (KeyValuePair<Guid, PainterAdjustmentWindowBase> item in _adjustmentWindows.ToArray())
            {
                if (adjustmentId is null || item.Key != adjustmentId.Value)
                    item.Value.Close();
            }
        }

        private void CloseAllAdjustmentWindows()
        {
            CloseAdjustmentWindowsExcept(null);
        }

        private bool HasVisibleAdjustmentLayers()
        {
            return PainterLayers.Any(layer =>
                layer.Kind == PainterLayerKind.Adjustment &&
                layer.IsVisible);
        }

        /// <summary>
        /// Interactive requests are coalesced. Each call stores the latest reason, and only one
        /// dispatcher operation at Render priority is queued at a time. Ten property changes before
        /// the next render therefore produce a single refresh using the tenth reason.
        /// </summary>
        private void ScheduleAdjustmentPreview(
            string reason,
            PainterAdjustmentPreviewMode mode = PainterAdjustmentPreviewMode.Final)
        {
            if (mode == PainterAdjustmentPreviewMode.Interactive)
            {
                _interactiveAdjustmentVisualReason = reason;
                if (_interactiveAdjustmentVisualUpdate is not null)
                    return;

                _interactiveAdjustmentVisualUpdate = Dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        // The handle is cleared before refreshing, so any change made during or
                        // after the refresh queues a new operation instead of being swallowed.
                        _interactiveAdjustmentVisualUpdate = null;
                        RefreshAdjustmentVisualPreview(
                            _interactiveAdjustmentVisualReason,
                            PainterAdjustmentPreviewMode.Interactive);
                    }),
                    DispatcherPriority.Render);
                return;
            }

            // A Final request supersedes any pending interactive refresh. It first tries the
            // visual-effect path and only falls back to the background composite service when that
            // path reports failure.
            _interactiveAdjustmentVisualUpdate?.Abort();
            _interactiveAdjustmentVisualUpdate = null;
            if (ApplyAdjustmentVisualPreview(reason, mode))
                return;

            _adjustmentPreviewService.Schedule(reason, mode);
        }

        /// <summary>
        /// Tries the cheapest update first: refreshing effect parameters on the effect that is
        /// already applied. When that is not possible it reapplies the effect, and when that also
        /// fails it schedules the bitmap composite.
        /// </summary>
        private void RefreshAdjustmentVisualPreview(
            string reason,
            PainterAdjustmentPreviewMode mode)
        {
            double renderScale = ResolveAdjustmentShaderRenderScale();
            if (_adjustmentVisualController.TryRefreshParameters(
                PainterLayers,
                ImageCanvas,
                renderScale))
            {
                return;
            }

            if (!ApplyAdjustmentVisualPreview(reason, mode))
                _adjustmentPreviewService.Schedule(reason, mode);
        }

        /// <summary>
        /// Returns true when the visual effect was applied to the canvases. In that case the bitmap
        /// composite is cancelled and cleared, because both showing at once would apply the
        /// adjustment twice. On failure the controller's reason is logged, with "Unknown" when it
        /// gave none.
        /// </summary>
        private bool ApplyAdjustmentVisualPreview(
            string reason,
            PainterAdjustmentPreviewMode mode = PainterAdjustmentPreviewMode.Final)
        {
            double renderScale = ResolveAdjustmentShaderRenderScale();
            if (!_adjustmentVisualController.TryApply(
                PainterLayers,
                ImageCanvas,
                DrawingLayersCanvas,
                SoftBrushLayer,
                Ink,
                AnnotationCanvas,
                ImageCanvas,
                _softBrushSurface.HasPixels,
                PainterBitmapWidth,
                PainterBitmapHeight,
                renderScale,
                CreateLayerMaskBrush,
                out string? fallbackReason))
            {
                PainterDebug.Write(
                    $"[Painter][AdjustmentVisual] Fallback " +
                    $"reason={fallbackReason ?? "Unknown"} " +
                    $"trigger={reason}");
                return false;
            }

            _adjustmentPreviewService.Cancel(
                clearPreview: true,
                "VisualEffect:" + reason);
            return true;
        }

        /// <summary>
        /// Records the scale to use and restarts the timer on each call. The scale is applied when
        /// the timer fires, not here.
        /// </summary>
        private void RefreshAdjustmentCompositeCacheScale()
        {
            _pendingAdjustmentCompositeRenderScale = ResolveAdjustmentShaderRenderScale();
            _adjustmentCompositeScaleTimer.Stop();
            _adjustmentCompositeScaleTimer.Start();
        }

        private double ResolveAdjustmentShaderRenderScale()
        {
            // Keep adjustment preview pixel parity with the baked document raster.
            return 1;
        }

        /// <summary>
        /// Builds a reason such as "LayerVisibility:Adjustment:Hide" and always requests a Final
        /// preview.
        /// </summary>
        private void ScheduleLayerVisibilityAdjustmentPreview(PainterLayerItem layer)
        {
            string reason = $"LayerVisibility:{layer.Kind}:{(layer.IsVisible ? "Show" : "Hide")}";
            ScheduleAdjustmentPreview(
                reason,
                PainterAdjustmentPreviewMode.Final);
        }

        /// <summary>
        /// Returns null when no adjustment layer is visible or there is no painter surface, so
        /// callers can hide the composite.
        /// </summary>
        private async Task<BitmapSource?> RenderAdjustmentCompositePreviewAsync(
            PainterAdjustmentPreviewMode mode,
            CancellationToken cancellationToken)
        {
            if (!HasVisibleAdjustmentLayers() || !HasPainterSurface)
                return null;

            // The target size is the larger bitmap dimension, so the composite renders at full
            // document resolution. For example, 1920x1080 gives 1920. The value is clamped to at
            // least 1 for an empty bitmap.
            int targetMaxSize = Math.Max(1, Math.Max(PainterBitmapWidth, PainterBitmapHeight));
            // Strokes still on the live ink canvas are synced into the active drawing layer first,
            // so the render includes them.
            SyncActiveDrawingLayerFromSurface(force: false);
            // Drawing layers, layer masks, shape masks and mask brushes are supplied as callbacks
            // that the renderer invokes as it needs them. ConfigureAwait(true) resumes on the
            // captured UI context, so the result can be applied to WPF elements.
            return await _previewRenderer.RenderAsync(new PainterPreviewRenderRequest(
                    HasPainterSurface,
                    PainterBitmapWidth,
                    PainterBitmapHeight,
                    PainterDpiX,
                    PainterDpiY,
                    targetMaxSize,
                    PainterLayers,
                    ImageCanvas,
                    AnnotationCanvas,
                    (layer, maxWidth, maxHeight) =>
                        RenderDrawingLayerBitmap(layer, maxWidth, maxHeight),
                    _maskController.GetExistingLayerMask,
                    identity => _session.ShapeMasks.TryGetValue(identity, out PainterShapeMask? shapeMask)
                        ? shapeMask
                        : null,
                    identity => CreateLayerMaskBrush(identity)),
                cancellationToken)
                .ConfigureAwait(true);
        }

        private void ApplyAdjustmentCompositePreview(BitmapSource? bitmap)
        {
            // Visible adjustment layers are checked again because visibility may have changed
            // while the bitmap was rendering. A composite with no visible adjustment is not shown.
            bool hasBitmap = bitmap is not null && HasVisibleAdjustmentLayers();
            AdjustmentCompositeDisplay.Source = hasBitmap ? bitmap : null;
            AdjustmentCompositeDisplay.Visibility = hasBitmap ? Visibility.Visible : Visibility.Collapsed;

            // With the composite shown, the original content is set to zero opacity instead of
            // collapsed, so it keeps its layout while the composite replaces it visually. Without
            // a composite, opacity returns to 1.
            double outputOpacity = hasBitmap ? 0 : 1;
            foreach (FrameworkElement child in ImageCanvas.Children.OfType<FrameworkElement>())
            {
                if (ReferenceEquals(child, AdjustmentCompositeDisplay))
                    continue;
                // Only added image items and drawing-layer images, which are Images tagged with a
                // PainterDrawingLayer, are faded. Other children of ImageCanvas keep their
                // opacity.
                if (child is ImageItem ||
                    (child is System.Windows.Controls.Image && child.Tag is PainterDrawingLayer))
                    child.Opacity = outputOpacity;
            }

            DrawingLayersCanvas.Opacity = outputOpacity;
            SoftBrushLayer.Opacity = outputOpacity;
            Ink.Opacity = outputOpacity;
            AnnotationCanvas.Opacity = outputOpacity;

            if (hasBitmap)
            {
                // The composite sits at 990, below the brush preview, marquee, mask display, shape
                // and snap guide overlays, so tools stay visible above it. These z-indexes are not
                // reset when the composite is hidden.
                Panel.SetZIndex(AdjustmentCompositeDisplay, 990);
                Panel.SetZIndex(SoftBrushPreviewCanvas, 991);
                Panel.SetZIndex(MarqueCanvas, 992);
                Panel.SetZIndex(LayerMaskDisplayHost, 997);
                Panel.SetZIndex(ShapeCanvas, 998);
                Panel.SetZIndex(SnapGuideCanvas, 999);
            }
        }

        /// <summary>
        /// The parameterless overload always schedules the adjustment preview as well.
        /// </summary>
        private void MarkDrawingDirty()
        {
            MarkDrawingDirty(scheduleAdjustmentPreview: true);
        }

        /// <summary>
        /// Marks the active drawing unsaved in the session and on the dependency property, then
        /// recomputes the content flags and schedules a preview render. The adjustment preview is
        /// scheduled only when requested.
        /// </summary>
        private void MarkDrawingDirty(bool scheduleAdjustmentPreview)
        {
            _session.MarkActiveDrawingUnsaved();
            SetCurrentValue(HasUnsavedDrawingProperty, true);
            UpdateDrawingGenerationState();
            SchedulePreviewRender("Dirty");
            if (scheduleAdjustmentPreview)
                ScheduleAdjustmentPreview("Dirty");
        }

        /// <summary>
        /// Only clears the unsaved flags. No preview is scheduled and the content flags are not
        /// recomputed.
        /// </summary>
        private void DiscardUnsavedDrawingState()
        {
            _session.MarkActiveDrawingSaved();
            SetCurrentValue(HasUnsavedDrawingProperty, false);
        }

        private void SchedulePreviewRender(string reason)
        {
            _previewRenderService.Schedule(reason);
        }

        private void UpdateDrawingGenerationState()
        {
            // Ink counts as visible content when a visible ink layer has stored content. It also
            // counts when that layer is the active one and the live ink canvas holds strokes not
            // yet synced into it.
            SetCurrentValue(HasVisibleInkLayerContentProperty, PainterLayers.Any(layer =>
                layer.ContentKind == PainterLayerContentKind.Ink &&
                layer.IsVisible &&
                layer.Target is PainterDrawingLayer drawingLayer &&
                (drawingLayer.HasContent ||
                 (ReferenceEquals(drawingLayer, _session.ActiveDrawingLayer) &&
                  Ink.Strokes.Count > 0))));
            SetCurrentValue(HasVisibleAddedImageLayerProperty, PainterLayers.Any(layer =>
                layer.ContentKind == PainterLayerContentKind.AddedImage &&
                layer.IsVisible));
            // Arrow text content requires all of the following: the annotation layer flag set, the
            // annotation canvas visible, a visible arrow text group layer, and at least one arrow
            // item with non-whitespace text.
            SetCurrentValue(HasVisibleArrowTextContentProperty, IsAnnotationLayerVisible &&
                AnnotationCanvas.Visibility == Visibility.Visible &&
                PainterLayers.Any(layer => layer.Kind == PainterLayerKind.ArrowTextGroup && layer.IsVisible) &&
                AnnotationCanvas.Children.OfType<ArrowTextItem>()
                    .Any(item => !string.IsNullOrWhiteSpace(item.Text)));
        }

        private LayerOrderSnapshot CaptureLayerOrder()
        {
            return _layerController.CaptureLayerOrder(PainterLayers);
        }

        /// <summary>
        /// Restores the captured order through the layer controller, passing ApplyLayerOrder and
        /// RefreshLayerPreviews as callbacks for it to apply the order and refresh thumbnails.
        /// </summary>
        internal void RestoreLayerOrder(LayerOrderSnapshot snapshot)
        {
            _layerController.RestoreLayerOrder(
                PainterLayers,
                snapshot,
                ApplyLayerOrder,
                RefreshLayerPreviews);
        }

        private void ScheduleLayerPreviewsRefresh()
        {
            ScheduleLayerPreviewsRefresh(false);
        }

        /// <summary>
        /// The preview render is scheduled on every call. The Background-priority thumbnail refresh
        /// is queued only when the session's TryScheduleLayerPreviewRefresh returns true.
        /// </summary>
        private void ScheduleLayerPreviewsRefresh(bool rebuildLayers)
        {
            SchedulePreviewRender(rebuildLayers
                ? "LayerPreviewsRefreshRebuild"
                : "LayerPreviewsRefresh");
            if (!_session.TryScheduleLayerPreviewRefresh())
                return;

            Dispatcher.BeginInvoke(
                new Action(() => RefreshLayerPreviews(rebuildLayers)),
                DispatcherPriority.Background);
        }

        /// <summary>
        /// Uses the same session gate as ScheduleLayerPreviewsRefresh, so when that gate returns
        /// false neither refresh is queued. This one refreshes only the active drawing layer's
        /// thumbnail, at the lower ContextIdle priority.
        /// </summary>
        private void ScheduleActiveDrawingLayerPreviewRefresh()
        {
            if (!_session.TryScheduleLayerPreviewRefresh())
                return;

            Dispatcher.BeginInvoke(
                new Action(() =>
                    _layerController.RefreshActiveDrawingLayerPreview(
                        PainterLayers,
                        CreateDrawingLayerContext())),
                DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Does nothing unless debug output is enabled. Wheel and pan events and elapsed time
        /// accumulate between log lines.
        /// </summary>
        private void RecordViewportInteraction(
            string kind,
            long elapsedTicks,
            double beforeScale,
            double afterScale,
            double beforeHorizontalOffset,
            double beforeVerticalOffset)
        {
            if (!PainterDebug.Enabled)
                return;

            if (kind == "wheel")
                _viewportWheelEvents++;
            else if (kind == "pan")
                _viewportPanEvents++;

            _viewportInteractionMs += TicksToMilliseconds(elapsedTicks);
            long now = Stopwatch.GetTimestamp();
            // Logging is throttled to at most once per 500 ms. The first call always logs because
            // the last-log timestamp starts at 0.
            if (_lastViewportDiagnosticsLogTicks != 0 &&
                TicksToMilliseconds(now - _lastViewportDiagnosticsLogTicks) < 500)
            {
                return;
            }

            double offsetDeltaX = PainterScroller.HorizontalOffset - beforeHorizontalOffset;
            double offsetDeltaY = PainterScroller.VerticalOffset - beforeVerticalOffset;
            PainterDebug.Write(
                $"[Painter][ViewportPerf] " +
                $"event={kind} " +
                $"elapsedMs={TicksToMilliseconds(elapsedTicks):0.###} " +
                $"wheelEvents={_viewportWheelEvents} panEvents={_viewportPanEvents} " +
                $"scaleUpdates={_viewportScaleUpdates} scaleUpdateMs={_viewportScaleUpdateMs:0.###} " +
                $"interactionMs={_viewportInteractionMs:0.###} " +
                $"scale={beforeScale:0.####}->{afterScale:0.####} " +
                $"offsetDelta={offsetDeltaX:0.##},{offsetDeltaY:0.##} " +
                $"viewport={PainterScroller.ViewportWidth:0.##}x{PainterScroller.ViewportHeight:0.##} " +
                $"extent={PainterScroller.ExtentWidth:0.##}x{PainterScroller.ExtentHeight:0.##} " +
                $"{BuildPainterSceneDiagnostics()}");
            // After each log line the counters are reset, so every line reports only the events
            // since the previous one.
            _lastViewportDiagnosticsLogTicks = now;
            _viewportWheelEvents = 0;
            _viewportPanEvents = 0;
            _viewportScaleUpdates = 0;
            _viewportScaleUpdateMs = 0;
            _viewportInteractionMs = 0;
        }

        /// <summary>
        /// Hooks the per-frame callback once, when debug output is enabled and the control is
        /// loaded. It detaches only when debug output is disabled. An unloaded control with debug
        /// still enabled keeps its current subscription state.
        /// </summary>
        private void UpdateRenderDiagnosticsSubscription()
        {
            if (PainterDebug.Enabled && IsLoaded)
            {
                if (_renderDiagnosticsAttached)
                    return;

                CompositionTarget.Rendering += OnRenderDiagnosticsFrame;
                _renderDiagnosticsAttached = true;
                ResetRenderDiagnosticsWindow();
                PainterDebug.Write($"[Painter][FramePerf][Attached] {BuildPainterSceneDiagnostics()}");
                return;
            }

            if (!PainterDebug.Enabled)
                DetachRenderDiagnostics();
        }

        private void DetachRenderDiagnostics()
        {
            if (!_renderDiagnosticsAttached)
                return;

            CompositionTarget.Rendering -= OnRenderDiagnosticsFrame;
            _renderDiagnosticsAttached = false;
            ResetRenderDiagnosticsWindow();
            PainterDebug.Write("[Painter][FramePerf][Detached]");
        }

        /// <summary>
        /// Runs on every WPF render frame. The pan, shape-move and image-move recorders are called
        /// before _lastRenderDiagnosticsFrameTicks is updated, so they measure their gaps against
        /// the previous frame.
        /// </summary>
        private void OnRenderDiagnosticsFrame(object? sender, EventArgs e)
        {
            if (!PainterDebug.Enabled || !HasPainterSurface)
                return;

            long now = Stopwatch.GetTimestamp();
            RecordPanRenderedFrame(now);
            RecordShapeMoveRenderedFrame(now);
            RecordImageMoveRenderedFrame(now);
            // A zero start tick means no window is open yet, so this frame begins one.
            if (_renderDiagnosticsWindowStartTicks == 0)
                ResetRenderDiagnosticsWindow(now);

            if (_lastRenderDiagnosticsFrameTicks != 0)
            {
                double frameMs = TicksToMilliseconds(now - _lastRenderDiagnosticsFrameTicks);
                _renderDiagnosticsMaxFrameMs = Math.Max(_renderDiagnosticsMaxFrameMs, frameMs);
                if (frameMs > RenderDiagnosticsSlowFrameThresholdMs)
                    _renderDiagnosticsSlowFrames++;
            }

            _lastRenderDiagnosticsFrameTicks = now;
            _renderDiagnosticsFrames++;

            // Statistics are summarised once a window reaches 1000 ms. For example, 55 frames over
            // 1100 ms gives 55 * 1000 / 1100 = 50 fps. Math.Max guards the division.
            double windowMs = TicksToMilliseconds(now - _renderDiagnosticsWindowStartTicks);
            if (windowMs < 1000)
                return;

            double fps = _renderDiagnosticsFrames * 1000.0 / Math.Max(1.0, windowMs);
            // A line is written only when the window had slow frames or fell below the minimum
            // logged frame rate. The window is reset either way.
            if (_renderDiagnosticsSlowFrames > 0 || fps < RenderDiagnosticsMinLoggedFps)
            {
                PainterDebug.Write(
                    $"[Painter][FramePerf] " +
                    $"windowMs={windowMs:0.###} fps={fps:0.#} frames={_renderDiagnosticsFrames} " +
                    $"slowFramesOver33ms={_renderDiagnosticsSlowFrames} " +
                    $"maxFrameMs={_renderDiagnosticsMaxFrameMs:0.###} " +
                    $"{BuildPainterSceneDiagnostics()}");
            }

            ResetRenderDiagnosticsWindow(now);
        }

        /// <summary>
        /// Starts a pan measurement session by clearing all pan counters and latencies and
        /// recording the current scroll offsets. Setting the last-logged tick to now means no
        /// slow-frame line is written within 250 ms of the start.
        /// </summary>
        private void BeginPanRenderDiagnostics()
        {
            long now = Stopwatch.GetTimestamp();
            _panRenderDiagnosticsActive = true;
            _panRenderDiagnosticsEndPending = false;
            _panRenderDiagnosticsStartedTicks = now;
            _panRenderDiagnosticsLastRequestTicks = 0;
            _panRenderDiagnosticsOldestPendingRequestTicks = 0;
            _panRenderDiagnosticsLastLoggedTicks = now;
            _panRenderDiagnosticsRequestSerial = 0;
            _panRenderDiagnosticsRenderedSerial = 0;
            _panRenderDiagnosticsRequests = 0;
            _panRenderDiagnosticsFrames = 0;
            _panRenderDiagnosticsRenderedBatches = 0;
            _panRenderDiagnosticsSlowFrames = 0;
            _panRenderDiagnosticsHandlerTotalMs = 0;
            _panRenderDiagnosticsHandlerMaxMs = 0;
            _panRenderDiagnosticsLatestLatencyTotalMs = 0;
            _panRenderDiagnosticsLatestLatencyMaxMs = 0;
            _panRenderDiagnosticsOldestLatencyMaxMs = 0;
            _panRenderDiagnosticsFrameGapMaxMs = 0;
            _panRenderDiagnosticsRequestedHorizontal = PainterScroller.HorizontalOffset;
            _panRenderDiagnosticsRequestedVertical = PainterScroller.VerticalOffset;

            PainterDebug.Write(
                $"[Painter][PanRender][Begin] " +
                $"offset={PainterScroller.HorizontalOffset:0.##},{PainterScroller.VerticalOffset:0.##} " +
                BuildViewportVisualDiagnostics());
        }

        /// <summary>
        /// Called for each pan scroll request. It starts a session lazily and advances the request
        /// serial that RecordPanRenderedFrame compares with the rendered serial.
        /// </summary>
        private void RecordPanRenderRequest(
            long handlerTicks,
            double requestedHorizontal,
            double requestedVertical)
        {
            if (!_panRenderDiagnosticsActive)
                BeginPanRenderDiagnostics();

            long now = Stopwatch.GetTimestamp();
            double handlerMs = TicksToMilliseconds(handlerTicks);
            // Equal serials mean nothing is pending, so this request becomes the oldest unrendered
            // one. If three requests arrive before a frame, the serial goes from 0 to 3 while the
            // oldest timestamp stays at the first request.
            if (_panRenderDiagnosticsRequestSerial == _panRenderDiagnosticsRenderedSerial)
                _panRenderDiagnosticsOldestPendingRequestTicks = now;

            _panRenderDiagnosticsRequests++;
            _panRenderDiagnosticsRequestSerial++;
            _panRenderDiagnosticsLastRequestTicks = now;
            _panRenderDiagnosticsHandlerTotalMs += handlerMs;
            _panRenderDiagnosticsHandlerMaxMs = Math.Max(
                _panRenderDiagnosticsHandlerMaxMs,
                handlerMs);
            _panRenderDiagnosticsRequestedHorizontal = requestedHorizontal;
            _panRenderDiagnosticsRequestedVertical = requestedVertical;
        }

        /// <summary>
        /// Records the frame gap for the active pan session. If requests arrived since the last
        /// rendered batch, it measures latency from the newest and oldest of them, then marks them
        /// all as rendered.
        /// </summary>
        private void RecordPanRenderedFrame(long now)
        {
            if (!_panRenderDiagnosticsActive)
                return;

            _panRenderDiagnosticsFrames++;
            if (_lastRenderDiagnosticsFrameTicks != 0)
            {
                double gapMs = TicksToMilliseconds(now - _lastRenderDiagnosticsFrameTicks);
                _panRenderDiagnosticsFrameGapMaxMs = Math.Max(
                    _panRenderDiagnosticsFrameGapMaxMs,
                    gapMs);
                if (gapMs > RenderDiagnosticsSlowFrameThresholdMs)
                    _panRenderDiagnosticsSlowFrames++;
            }

            if (_panRenderDiagnosticsRequestSerial != _panRenderDiagnosticsRenderedSerial &&
                _panRenderDiagnosticsLastRequestTicks != 0)
            {
                double latestLatencyMs = TicksToMilliseconds(now - _panRenderDiagnosticsLastRequestTicks);
                // This is the number of requests merged into this frame. In the example above it
                // is 3 - 0 = 3.
                long coalescedRequests = _panRenderDiagnosticsRequestSerial -
                                         _panRenderDiagnosticsRenderedSerial;
                double oldestLatencyMs = _panRenderDiagnosticsOldestPendingRequestTicks != 0
                    ? TicksToMilliseconds(now - _panRenderDiagnosticsOldestPendingRequestTicks)
                    : latestLatencyMs;
                _panRenderDiagnosticsLatestLatencyTotalMs += latestLatencyMs;
                _panRenderDiagnosticsRenderedBatches++;
                _panRenderDiagnosticsLatestLatencyMaxMs = Math.Max(
                    _panRenderDiagnosticsLatestLatencyMaxMs,
                    latestLatencyMs);
                _panRenderDiagnosticsOldestLatencyMaxMs = Math.Max(
                    _panRenderDiagnosticsOldestLatencyMaxMs,
                    oldestLatencyMs);
                // Catching the rendered serial up to the request serial closes the batch, and
                // clearing the oldest tick lets the next request start a new one.
                _panRenderDiagnosticsRenderedSerial = _panRenderDiagnosticsRequestSerial;
                _panRenderDiagnosticsOldestPendingRequestTicks = 0;

                double requestedOffsetError =
                    PainterScroller.HorizontalOffset - _panRenderDiagnosticsRequestedHorizontal;
                double verticalOffsetError =
                    PainterScroller.VerticalOffset - _panRenderDiagnosticsRequestedVertical;
                // Only batches slower than the threshold are logged, and at most one every 250 ms.
                if (latestLatencyMs > RenderDiagnosticsSlowFrameThresholdMs &&
                    TicksToMilliseconds(now - _panRenderDiagnosticsLastLoggedTicks) >= 250)
                {
                    PainterDebug.Write(
                        $"[Painter][PanRender][SlowFrame] " +
                        $"latestRequestToRenderingMs={latestLatencyMs:0.###} " +
                        $"oldestPendingMs={oldestLatencyMs:0.###} coalescedRequests={coalescedRequests} " +
                        $"requestedOffset={_panRenderDiagnosticsRequestedHorizontal:0.##},{_panRenderDiagnosticsRequestedVertical:0.##} " +
                        $"actualOffset={PainterScroller.HorizontalOffset:0.##},{PainterScroller.VerticalOffset:0.##} " +
                        $"offsetError={requestedOffsetError:0.##},{verticalOffsetError:0.##} " +
                        BuildViewportVisualDiagnostics());
                    _panRenderDiagnosticsLastLoggedTicks = now;
                }
            }

            // A requested end is completed here, after this frame's batch is measured, so the last
            // requests before the pan stopped are still counted.
            if (_panRenderDiagnosticsEndPending)
                EndPanRenderDiagnostics(now);
        }

        /// <summary>
        /// Does not end the session immediately. It only flags it, so the next rendered frame
        /// records the outstanding requests before EndPanRenderDiagnostics runs.
        /// </summary>
        private void RequestEndPanRenderDiagnostics(string reason)
        {
            if (!_panRenderDiagnosticsActive)
                return;

            _panRenderDiagnosticsEndPending = true;
            PainterDebug.Write(
                $"[Painter][PanRender][EndRequested] reason={reason} " +
                $"pendingRequests={_panRenderDiagnosticsRequestSerial - _panRenderDiagnosticsRenderedSerial}");
        }
    }
}
