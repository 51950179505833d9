/*
 * Manages the painter's active and inactive lifecycle, publishes callback delegates through
 * dependency properties, and turns an active marquee selection into a pending AI-generated drawing
 * layer that is later replaced by an image. AiGenerateSelection takes a snapshot of the selection
 * and creates a Processing layer. It then clears the marquee, renders the selected bitmap and
 * registers the layer with the generation presenter, which later calls FillAiGenerationLayerAsync
 * with a bitmap or FailAiGenerationLayer with an error. The selection and shape-mask dictionaries
 * are keyed by LayerId and mirrored on the layer itself, so RestorePendingAiGenerationLayers can
 * rebuild them. InitializeAiGenerationServices must run before any method that touches
 * _generationPainterPresenter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media.Imaging;
using System.Windows.Media.TextFormatting;
using System.Windows.Controls;
using System.Windows.Threading;
using Wpf.Ui.Controls;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Microsoft.Extensions.Logging;
using NorbeTo.Core.Extensions;
using NorbeTo.Core.Logging;
using NorbeTo.Services;
using NorbeTo.Services.Generation;
using NorbeTo.UserControls.Painter.Application;
using NorbeTo.UserControls.Painter.History.Commands;
using NorbeTo.UserControls.Painter.Rendering;

namespace NorbeTo.UserControls.Painter
{
    /// <summary>
    /// Interaction logic for PainterView.xaml
    /// </summary>
    public partial class PainterView : UserControl, IPainterHistoryTarget
    {
        /// <summary>
        /// CLR wrapper over SnapProperty, so the value can also come from bindings or styles.
        /// </summary>
        public bool Snap
        {
            get => (bool)GetValue(SnapProperty);
            set => SetValue(SnapProperty, value);
        }

        /// <summary>
        /// Wrapper over PainterDebugEnabledProperty; changes run through
        /// OnPainterDebugEnabledChanged, which also updates the static PainterDebug switch.
        /// </summary>
        public bool PainterDebugEnabled
        {
            get => (bool)GetValue(PainterDebugEnabledProperty);
            set => SetValue(PainterDebugEnabledProperty, value);
        }

        /// <summary>
        /// Static dependency-property callback that only casts the owner and forwards to the
        /// instance handler.
        /// </summary>
        private static void OnIsActivePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (PainterView)d;
            control.OnIsActiveChanged();
        }

        private static void OnSourceUriPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (PainterView)d;
            control.OnSourceUriChanged((Uri?)e.OldValue, (Uri?)e.NewValue);
        }

        private static void OnDrawingKeyPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (PainterView)d;
            control.OnDrawingKeyChanged();
        }

        /// <summary>
        /// Fires the opened notification only while active; when the view becomes active later,
        /// OnIsActiveChanged sends it instead.
        /// </summary>
        private static void OnPainterOpenedPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (PainterView)d;
            if (control.IsActive)
            {
                control.NotifyPainterOpened();
            }
        }

        /// <summary>
        /// Locks the source image item whenever it may not be deleted, then refreshes previews so
        /// the layer list shows the new lock state.
        /// </summary>
        private static void OnCanDeleteSourceImageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (PainterView)d;
            if (control._sourceImageItem != null)
            {
                control._sourceImageItem.IsLocked = !control.CanDeleteSourceImage;
            }

            control.RefreshLayerPreviews();
        }

        private static void OnPainterDebugEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // PainterDebug.Enabled is static, so this view's setting affects logging everywhere; a
            // null new value counts as false.
            PainterDebug.Enabled = e.NewValue is true;
            ((PainterView)d).UpdateRenderDiagnosticsSubscription();
        }

        /// <summary>
        /// Runs on each IsActive flip in a fixed order: zoom reset, layer selection and open
        /// notification (or close notification), then callback publishing, active-state application
        /// and the instruction update. Each step is timed in Stopwatch ticks and logged in
        /// milliseconds.
        /// </summary>
        private void OnIsActiveChanged()
        {
            var startupStart = Stopwatch.GetTimestamp();
            long ResetDuration = 0;
            long PublishDuration = 0;
            long ActiveStateDuration = 0;
            long InstructionDuration = 0;

            PainterDebug.Write($"[Painter][StartupPerf][IsActiveChanged][Begin] " +
                $"isActive={IsActive} " +
                $"hasSurface={HasPainterSurface} " +
                $"painter={PainterBitmapWidth}x{PainterBitmapHeight} " +
                $"layers={PainterLayers.Count} " +
                $"drawingLayers={_session.DrawingLayers.Count} " +
                $"imageChildren={ImageCanvas?.Children.Count ?? 0} " +
                $"activeDrawing={(_session.ActiveDrawingLayer != null ? $"drawing:{_session.ActiveDrawingLayer.Id}" : "null")}");
            // On activation the zoom is reset and the bottom layer selection is scheduled before
            // listeners are told the painter opened.
            if (IsActive)
            {
                var resetStart = Stopwatch.GetTimestamp();
                ResetViewZoom();
                ScheduleSelectBottomLayer();
                ResetDuration = Stopwatch.GetTimestamp() - resetStart;
                NotifyPainterOpened();
            }
            else
            {
                // NotifyPainterClosed does nothing if no open was ever sent, so a deactivation
                // without a prior open is harmless.
                NotifyPainterClosed();
            }

            var publishStart = Stopwatch.GetTimestamp();
            // Callbacks are republished after the flip so hosts receive null delegates once the
            // view is inactive.
            PublishRenderDrawingCallback();
            PublishDuration = Stopwatch.GetTimestamp() - publishStart;

            var activeStateStart = Stopwatch.GetTimestamp();
            ApplyActiveState();
            ActiveStateDuration = Stopwatch.GetTimestamp() - activeStateStart;

            var instructionStart = Stopwatch.GetTimestamp();
            UpdateInstruction();
            InstructionDuration = Stopwatch.GetTimestamp() - instructionStart;
            PainterDebug.Write($"[Painter][StartupPerf][IsActiveChanged][End] " +
                $"totalMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - startupStart):0.###} " +
                $"resetMs={TicksToMilliseconds(ResetDuration):0.###} " +
                $"publishMs={TicksToMilliseconds(PublishDuration):0.###} " +
                $"activeStateMs={TicksToMilliseconds(ActiveStateDuration):0.###} " +
                $"instructionMs={TicksToMilliseconds(InstructionDuration):0.###} " +
                $"isActive={IsActive} " +
                $"hasSurface={HasPainterSurface} " +
                $"layers={PainterLayers.Count} " +
                $"drawingLayers={_session.DrawingLayers.Count} " +
                $"imageChildren={ImageCanvas?.Children.Count ?? 0}");
        }

        /// <summary>
        /// Each published delegate is null unless the view is active and has a painter surface.
        /// SetCurrentValue changes the value without replacing any binding on the property.
        /// </summary>
        private void PublishRenderDrawingCallback()
        {
            SetCurrentValue(RenderDrawingAsyncProperty, IsActive && HasPainterSurface
                ? new Func<Task<BitmapSource?>>(RenderDrawingForPreviewAsync)
                : null);
            PublishRenderSelectedBitmapCallback();
            PublishAiGenerateSelectionCallback();
        }

        private void PublishRenderSelectedBitmapCallback()
        {
            // The selected-bitmap callback also requires an active selected area, so it must be
            // republished whenever IsSelectedAreaActive changes.
            SetCurrentValue(RenderSelectedBitmapAsyncProperty, IsActive && HasPainterSurface && IsSelectedAreaActive
                ? new Func<Task<BitmapSource?>>(RenderSelectedBitmapForPreviewAsync)
                : null);
        }

        /// <summary>
        /// Sends at most one open per drawing key. Example: open with key A, then again with key B,
        /// raises Closed(A) and then Opened(B), so listeners always see matched pairs. With no
        /// PainterOpened subscriber, nothing is recorded.
        /// </summary>
        private void NotifyPainterOpened()
        {
            if (PainterOpened == null)
            {
                return;
            }

            var drawingKey = ResolveDrawingKey();
            if (_isPainterOpenNotified && _notifiedPainterDrawingKey == drawingKey)
            {
                return;
            }

            if (_isPainterOpenNotified)
            {
                NotifyPainterClosed();
            }

            _isPainterOpenNotified = true;
            _notifiedPainterDrawingKey = drawingKey;
            PainterOpened.Invoke(drawingKey);
        }

        private void NotifyPainterClosed()
        {
            if (!_isPainterOpenNotified)
            {
                return;
            }

            // Uses the key remembered at open time, so Closed pairs with its Opened even if
            // DrawingKey changed in between.
            var drawingKey = _notifiedPainterDrawingKey ?? ResolveDrawingKey();
            _isPainterOpenNotified = false;
            _notifiedPainterDrawingKey = null;
            PainterClosed?.Invoke(drawingKey);
        }

        /// <summary>
        /// Accepts DrawingKey as a Guid or as a string that parses as one; any other type, or an
        /// unparsable string, yields null.
        /// </summary>
        private Guid? ResolveDrawingKey()
        {
            if (DrawingKey is Guid drawingKeyValue)
            {
                return drawingKeyValue;
            }

            if (DrawingKey is string drawingKeyText && Guid.TryParse(drawingKeyText, out var parsedDrawingKey))
            {
                return parsedDrawingKey;
            }

            return null;
        }

        private void InitializeAiGenerationServices()
        {
            // GetRequiredService throws if the presenter service is not registered in the
            // application container.
            _generationPainterPresenter = ((App)System.Windows.Application.Current).Services.GetRequiredService<IGenerationPainterPresenterService>();
        }

        private void CleanupAiGeneration()
        {
            // The generate callback is cleared first so no host can start a new generation during
            // teardown.
            SetCurrentValue(AiGenerateSelectionAsyncProperty, null);
            foreach (var layer in _session.DrawingLayers)
            {
                // Unregistering every drawing layer means the presenter stops routing pending
                // results into this view.
                _generationPainterPresenter.UnregisterLayer(layer.LayerId);
            }

            // Keys are copied first so the loop stays valid even if removing an outline changes
            // the dictionary.
            foreach (var layerId in _aiGenerationSelectionVisuals.Keys.ToArray())
            {
                RemoveAiGenerationSelectionOutline(layerId);
            }

            _aiGenerationLayerSelections.Clear();
            _aiGenerationShapeMasks.Clear();
            _activeAiGenerationSelectionLayerId = null;
            _marqueSelectionState = MarqueSelectionState.None;
        }

        /// <summary>
        /// Promotes the current marquee selection to a pending AI layer and returns its id,
        /// rendered bitmap and render bounds. It returns null when no selection is available or the
        /// bitmap cannot be rendered.
        /// </summary>
        public async Task<PainterAiGenerationSelection?> AiGenerateSelection()
        {
            var totalStart = Stopwatch.GetTimestamp();
            PainterDebug.Write($"[Painter][Marque][AiGenerate][State] " +
                $"state={_marqueSelectionState} " +
                $"isSelectedAreaActive={IsSelectedAreaActive} " +
                $"hasPoints={_activeMarqueSelectionPoints != null} " +
                $"points={_activeMarqueSelectionPoints?.Length ?? 0} " +
                $"bounds={FormatRect(_activeMarqueSelectionBounds)} " +
                $"isRectangle={_activeMarqueSelectionIsRectangle} " +
                $"selectedBitmap={FormatBitmap(SelectedBitmap)} " +
                $"baseImage={FormatBitmap(BaseImage)} " +
                $"hasSurface={HasPainterSurface} " +
                $"painter={PainterBitmapWidth}x{PainterBitmapHeight} " +
                $"isActive={IsActive} " +
                $"sourceUri={SourceUri?.ToString() ?? "null"} " +
                $"drawingKey={DrawingKey?.ToString() ?? "null"}");

            // All three conditions must hold: the marquee state is Active, the selected area is
            // flagged active, and points exist.
            if (_marqueSelectionState != MarqueSelectionState.Active || !IsSelectedAreaActive || _activeMarqueSelectionPoints == null)
            {
                PainterDebug.Write($"[Painter][Marque][AiGenerate][Rejected] reason=selection-unavailable " +
                    $"state={_marqueSelectionState} " +
                    $"isSelectedAreaActive={IsSelectedAreaActive} " +
                    $"hasPoints={_activeMarqueSelectionPoints != null} " +
                    $"selectedBitmap={FormatBitmap(SelectedBitmap)} " +
                    $"sourceUri={SourceUri?.ToString() ?? "null"} " +
                    $"drawingKey={DrawingKey?.ToString() ?? "null"}");
                _snackbarService.Caution("Cannot generate", "Selected area is not available");
                return null;
            }

            if (_activeMarquePulseShape != null)
            {
                // Switches the selection outline to a spinning pulse while generation is pending.
                ShapePulseAnimator.Start(_activeMarquePulseShape, _activeMarqueSelectionPoints, _activeMarqueSelectionIsRectangle, EffectiveViewScale, ShapePulseMode.Spin);
            }

            // These values are captured before ClearActiveMarqueSelectionState wipes them; ToArray
            // copies the points so later changes to the active array leave the snapshot unchanged.
            var selectionBounds = _activeMarqueSelectionBounds;
            var aiGenerationRenderBounds = GetAiGenerationRenderBounds(selectionBounds);
            var selectionPoints = _activeMarqueSelectionPoints.ToArray();
            var isRectangle = _activeMarqueSelectionIsRectangle;
            // Generation always works on a rectangle over the render bounds, while the shape mask
            // keeps the real shape and the tighter selection bounds and is applied when the image
            // arrives.
            var generationIsRectangle = true;
            var layer = _layerController.CreateDrawingLayer(
                PainterBitmapWidth,
                PainterBitmapHeight,
                hasPainterSurface: HasPainterSurface,
                name: ResolveAiGenerationLayerName(),
                createMask: true,
                backgroundColor: null,
                contentKind: PainterLayerContentKind.AiGenerated);
            // Spin plus Processing is the pending state; RestorePendingAiGenerationLayers finds
            // layers by AiGenerated content with Processing status.
            layer.Animation = PainterLayerAnimation.Spin;
            layer.Status = PainterLayerStatus.Processing;
            var selectionSnapshot = new PainterAiGenerationLayerSelection(
                aiGenerationRenderBounds,
                selectionPoints,
                generationIsRectangle);
            var shapeMask = new PainterShapeMask(
                selectionBounds,
                selectionPoints,
                isRectangle);
            // Both snapshots are stored on the layer as well as in the dictionaries, so a later
            // restore can rebuild the dictionaries from the layers.
            layer.AiGenerationSelection = selectionSnapshot;
            layer.AiGenerationShapeMask = shapeMask;
            _aiGenerationLayerSelections[layer.LayerId] = selectionSnapshot;
            _aiGenerationShapeMasks[layer.LayerId] = shapeMask;
            _activeAiGenerationSelectionLayerId = layer.LayerId;
            PromoteActiveMarqueOutlineToAiGeneration(layer.LayerId);

            var clearStart = Stopwatch.GetTimestamp();
            // The flag is on only while the selection is cleared, so handlers of the
            // selected-bitmap and area properties can tell this promotion from an ordinary
            // deselect; finally resets it even if clearing throws.
            _isPromotingSelectedAreaToAiLayer = true;
            try
            {
                ClearActiveMarqueSelectionState();
                SetCurrentValue(SelectedBitmapProperty, null);
                SetCurrentValue(IsSelectedAreaActiveProperty, false);
            }
            finally
            {
                _isPromotingSelectedAreaToAiLayer = false;
            }

            var clearTicks = Stopwatch.GetTimestamp() - clearStart;
            var syncStart = Stopwatch.GetTimestamp();
            SyncActiveDrawingLayerFromSurface();
            var syncTicks = Stopwatch.GetTimestamp() - syncStart;
            var rebuildStart = Stopwatch.GetTimestamp();
            AddPendingDrawingLayerItem(layer);
            var rebuildTicks = Stopwatch.GetTimestamp() - rebuildStart;
            var orderStart = Stopwatch.GetTimestamp();
            ApplyLayerOrder();
            var orderTicks = Stopwatch.GetTimestamp() - orderStart;
            // Awaiting an empty Background-priority operation yields to the dispatcher, so the new
            // pending layer can render before the bitmap is created.
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
            var bitmapStart = Stopwatch.GetTimestamp();
            // ConfigureAwait(true) keeps the continuation on the UI thread, which the following
            // layer and dependency-property work needs.
            var selectedBitmap = await CreateSelectedBitmapAsync(selectionPoints, aiGenerationRenderBounds, generationIsRectangle)
                .ConfigureAwait(true);
            var bitmapTicks = Stopwatch.GetTimestamp() - bitmapStart;
            if (selectedBitmap == null)
            {
                // The layer stays in place but is marked failed, rather than removed, when no
                // bitmap could be made.
                FailAiGenerationLayer(layer.LayerId, "Selected area is not available");
                _snackbarService.Caution("Cannot generate", "Selected area is not available");
                return null;
            }

            var previewStart = Stopwatch.GetTimestamp();
            // The timed "preview" span covers only this thumbnail reset.
            layer.ThumbnailPreview = null;
            var ScheduleDrawingPreviewTicks = Stopwatch.GetTimestamp() - previewStart;
            // Registration happens only once a bitmap exists, so the presenter can call back only
            // for layers whose selection was rendered.
            RegisterAiGenerationLayer(layer);
            PainterDebug.Write($"[Painter][Marque][AiGenerate][Perf] " +
                $"totalMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - totalStart):0.###} " +
                $"syncMs={TicksToMilliseconds(syncTicks):0.###} " +
                $"bitmapMs={TicksToMilliseconds(bitmapTicks):0.###} " +
                $"clearMs={TicksToMilliseconds(clearTicks):0.###} " +
                $"rebuildMs={TicksToMilliseconds(rebuildTicks):0.###} " +
                $"orderMs={TicksToMilliseconds(orderTicks):0.###} " +
                $"schedulePreviewMs={TicksToMilliseconds(ScheduleDrawingPreviewTicks):0.###} " +
                $"layer={layer.LayerId} " +
                $"marginPx={AiGenerationSelectionMarginPixels:0.##} " +
                $"selectionBounds={FormatRect(selectionBounds)} " +
                $"renderBounds={FormatRect(aiGenerationRenderBounds)} " +
                $"bitmap={FormatBitmap(selectedBitmap)} " +
                $"layers={PainterLayers.Count} " +
                $"drawingLayers={_session.DrawingLayers.Count}");
            return new PainterAiGenerationSelection(layer.LayerId, selectedBitmap, aiGenerationRenderBounds);
        }

        private void PublishAiGenerateSelectionCallback()
        {
            SetCurrentValue(AiGenerateSelectionAsyncProperty, IsActive && HasPainterSurface
                ? new Func<Task<PainterAiGenerationSelection?>>(AiGenerateSelection)
                : null);
            PainterDebug.Write($"[Painter][Marque][AiGenerate][PublishCallback] " +
                $"hasCallback={AiGenerateSelectionAsync != null} " +
                $"isActive={IsActive} " +
                $"hasSurface={HasPainterSurface} " +
                $"selectedActive={IsSelectedAreaActive} " +
                $"state={_marqueSelectionState} " +
                $"hasPoints={_activeMarqueSelectionPoints != null}");
        }

        /// <summary>
        /// Both callbacks capture the LayerId rather than the layer object, so each call looks up
        /// whatever layer currently has that id.
        /// </summary>
        private void RegisterAiGenerationLayer(PainterDrawingLayer layer)
        {
            _generationPainterPresenter.RegisterLayer(
                layer.LayerId,
                bitmap => FillAiGenerationLayerAsync(layer.LayerId, bitmap),
                error => FailAiGenerationLayer(layer.LayerId, error));
        }

        /// <summary>
        /// Rebuilds the in-memory state for AI layers still marked Processing. Their stored
        /// selection and mask refill the dictionaries and the outline is redrawn. A layer the
        /// presenter already reports as failed is failed now and not registered; every other layer
        /// is registered again so a late result still fills it.
        /// </summary>
        private void RestorePendingAiGenerationLayers()
        {
            foreach (var layer in _session.DrawingLayers.Where(layer =>
                layer.ContentKind == PainterLayerContentKind.AiGenerated &&
                layer.Status == PainterLayerStatus.Processing))
            {
                if (layer.AiGenerationSelection != null)
                {
                    _aiGenerationLayerSelections[layer.LayerId] = layer.AiGenerationSelection;
                    RestoreAiGenerationSelectionOutline(layer.LayerId, layer.AiGenerationSelection);
                }

                if (layer.AiGenerationShapeMask != null)
                {
                    _aiGenerationShapeMasks[layer.LayerId] = layer.AiGenerationShapeMask;
                }

                if (_generationPainterPresenter.TryGetFailed(layer.LayerId, out string error))
                {
                    FailAiGenerationLayer(layer.LayerId, error);
                    // Only whether the error text is non-empty is logged, not the text itself.
                    PainterDebug.Write($"[Painter][Marque][AiGeneration][RestoreFailed] layer={layer.LayerId} drawing={layer.Id} error={!string.IsNullOrWhiteSpace(error)}");
                    continue;
                }

                RegisterAiGenerationLayer(layer);
                PainterDebug.Write($"[Painter][Marque][AiGeneration][RestorePending] layer={layer.LayerId} drawing={layer.Id} hasSelection={layer.AiGenerationSelection != null} hasShapeMask={layer.AiGenerationShapeMask != null}");
            }
        }

        /// <summary>
        /// Replaces a pending AI layer with an image item built from the generated bitmap. Returns
        /// false when no drawing layer with that id exists and true once the result is handled,
        /// including when image creation fails and the layer is marked failed.
        /// </summary>
        private async Task<bool> FillAiGenerationLayerAsync(Guid layerId, BitmapSource bitmap)
        {
            var totalStart = Stopwatch.GetTimestamp();
            var layer = _session.DrawingLayers.FirstOrDefault(candidate => candidate.LayerId == layerId);
            if (layer == null)
            {
                return false;
            }

            // Falls back to a full-canvas rectangle with no points; for an 800x600 painter that is
            // Rect(0, 0, 800, 600).
            var selection = _aiGenerationLayerSelections.TryGetValue(layerId, out var storedSelection)
                ? storedSelection
                : layer.AiGenerationSelection ?? new PainterAiGenerationLayerSelection(new Rect(0, 0, PainterBitmapWidth, PainterBitmapHeight), [], IsRectangle: true);
            ImageItem image;
            // Exceptions from bitmap preparation or item creation become a layer failure, and the
            // method still returns true because the result was consumed.
            try
            {
                var preparedBitmap = PrepareBitmapSourceForBackground(bitmap);
                image = CreateAiGeneratedImageItem(preparedBitmap, selection.Bounds, layer.Name);
            }
            catch (Exception ex)
            {
                FailAiGenerationLayer(layerId, ex.Message);
                return true;
            }

            // The layer is looked up again; if it is gone by now, the method returns false without
            // adding the image.
            layer = _session.DrawingLayers.FirstOrDefault(candidate => candidate.LayerId == layerId);
            if (layer == null)
            {
                return false;
            }

            var shapeMask = _aiGenerationShapeMasks.TryGetValue(layerId, out var storedShapeMask)
                ? storedShapeMask
                : layer.AiGenerationShapeMask;
            var orderStart = Stopwatch.GetTimestamp();
            // The Z index is read while the drawing layer still exists, because its "drawing:" key
            // stops resolving once the layer is removed.
            var targetZIndex = GetPendingAiGenerationLayerZIndex(layer);
            RemoveAiGenerationDrawingLayer(layer);
            // The mask is applied before the image joins the canvas, so the unmasked rectangle is
            // never shown.
            await ApplyAiGeneratedImageShapeMaskAsync(image, shapeMask, selection.Bounds)
                .ConfigureAwait(true);
            Panel.SetZIndex(image, targetZIndex);
            ImageCanvas.Children.Add(image);
            // Hit testing, masks, order and layer visuals are refreshed after the canvas change so
            // the new image behaves like any other layer.
            SyncImageHitTesting();
            ApplyLayerMasks();
            ApplyLayerOrder();
            RefreshDrawingLayerVisuals();
            var orderTicks = Stopwatch.GetTimestamp() - orderStart;
            RefreshLayerPreviews(rebuildLayers: true);
            MarkDrawingDirty();
            // All per-layer generation state is dropped last, including the presenter
            // registration, so no further result is routed to this id.
            ClearAiGenerationSelection(layerId);
            _aiGenerationLayerSelections.Remove(layerId);
            _aiGenerationShapeMasks.Remove(layerId);
            RemoveAiGenerationSelectionOutline(layerId);
            _generationPainterPresenter.UnregisterLayer(layerId);
            PainterDebug.Write($"[Painter][Marque][AiGenerationFill][Perf] " +
                $"totalMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - totalStart):0.###} " +
                $"orderMs={TicksToMilliseconds(orderTicks):0.###} " +
                $"layer={layerId} " +
                $"bitmap={FormatBitmap(bitmap)} " +
                $"image={image.GetHashCode()} " +
                $"z={Panel.GetZIndex(image)} " +
                $"pendingZ={targetZIndex} " +
                $"bounds={FormatRect(selection.Bounds)} " +
                $"activeDrawing={(_session.ActiveDrawingLayer != null ? $"drawing:{_session.ActiveDrawingLayer.Id}" : "null")}");
            return true;
        }

        /// <summary>
        /// Reads the pending layer's visual Z index from the layer list in reverse order. If the
        /// "drawing:{Id}" key is missing, the fallback grows with the layer count: four layers give
        /// (4 + 1) * 100 = 500.
        /// </summary>
        private int GetPendingAiGenerationLayerZIndex(PainterDrawingLayer layer)
        {
            var layerKey = $"drawing:{layer.Id}";
            var zIndexes = PainterLayerController.GetLayerVisualZIndexes(PainterLayers.Reverse().ToArray());
            return zIndexes.TryGetValue(layerKey, out var zIndex) ? zIndex : (PainterLayers.Count + 1) * 100;
        }

        /// <summary>
        /// Builds the image item centred in the normalized bounds and sized to them exactly. Source
        /// and OriginalSource are the same bitmap, the opacity mask is cleared and the minimum size
        /// is 24.
        /// </summary>
        private ImageItem CreateAiGeneratedImageItem(BitmapSource source, Rect bounds, string layerName)
        {
            var normalizedBounds = NormalizeGeneratedImageBounds(bounds, source);
            var image = CreateImage(source, new Point(
                normalizedBounds.Left + (normalizedBounds.Width / 2),
                normalizedBounds.Top + (normalizedBounds.Height / 2)),
                normalizedBounds.Width);
            image.LayerName = layerName;
            image.Width = normalizedBounds.Width;
            image.Height = normalizedBounds.Height;
            image.Source = source;
            image.OriginalSource = source;
            image.ImageOpacityMask = null;
            image.MinImageSize = 24;
            image.Focusable = true;
            Canvas.SetLeft(image, normalizedBounds.Left);
            Canvas.SetTop(image, normalizedBounds.Top);
            return image;
        }

        /// <summary>
        /// A non-positive width or height falls back to the bitmap's pixel size, and every result
        /// is at least 1. Example: bounds 0 wide with a 512-pixel source give width 512.
        /// </summary>
        private Rect NormalizeGeneratedImageBounds(Rect bounds, BitmapSource source)
        {
            var width = bounds.Width > 0
                ? bounds.Width
                : Math.Max(1, source.PixelWidth);
            var height = bounds.Height > 0
                ? bounds.Height
                : Math.Max(1, source.PixelHeight);
            return new Rect(
                bounds.Left,
                bounds.Top,
                Math.Max(1, width),
                Math.Max(1, height));
        }

        /// <summary>
        /// Removes the drawing layer and its mask, mask-flag and shape-mask entries keyed by
        /// "drawing:{Id}".
        /// </summary>
        private void RemoveAiGenerationDrawingLayer(PainterDrawingLayer layer)
        {
            var layerKey = $"drawing:{layer.Id}";
            _session.DrawingLayers.Remove(layer);
            _session.LayerMasks.Remove(layerKey);
            _session.LayersWithMask.Remove(layerKey);
            _session.ShapeMasks.Remove(layerKey);
            // If the removed layer was active, ink and surface pixels are cleared without a
            // history entry, so the replacement creates no undo step. The last remaining drawing
            // layer then becomes active.
            if (ReferenceEquals(layer, _session.ActiveDrawingLayer))
            {
                _session.ActiveDrawingLayer = null;
                _session.ActiveMainLayerIdentity = null;
                Ink.Strokes.Clear();
                ClearLayerPixelsWithoutHistory();
                if (_session.DrawingLayers.Count > 0)
                {
                    SetActiveDrawingLayer(_session.DrawingLayers.Last());
                }
            }
        }
    }
}
