/*
 * Wires the painter's layer panel, viewport and image snapping to separate controllers, and keeps
 * the view's own state in step around each call. Most layer operations build a fresh
 * DrawingLayerContext (canvases, bitmap size, DPI and many callbacks) and hand it with the
 * PainterLayers collection to _layerController. Afterwards they refresh the shown mask, the
 * adjustment preview or the drawing generation state. Adjustment layers also tie into
 * per-adjustment windows in _adjustmentWindows, with a weak PropertyChanged subscription added
 * when one is created and removed once it is really deleted. Scroller mouse handlers forward to
 * _viewportController and time their work only when PainterDebug is enabled.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Windows.Media.TextFormatting;
using System.Windows.Input.StylusPlugIns;
using System.Windows.Ink;
using System.Windows.Shapes;
using System.Windows.Threading;
using NorbeTo.Core.Extensions;
using NorbeTo.Services;
using NorbeTo.UserControls.Painter.Adjustments;
using NorbeTo.UserControls.Painter.Application;
using NorbeTo.UserControls.Painter.History;
using NorbeTo.UserControls.Painter.History.Commands;
using NorbeTo.UserControls.Painter.Rendering;
using Wpf.Ui.Controls;
using WpfColor = System.Windows.Media.Color;
using MediaBrushes = System.Windows.Media.Brushes;
using Point = System.Windows.Point;
using Vector = System.Windows.Vector;
using Rect = System.Windows.Rect;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;
using WpfInkCanvas = System.Windows.Controls.InkCanvas;
using SymbolRegular = Wpf.Ui.Controls.SymbolRegular;
using DataObject = System.Windows.DataObject;
using DragEventArgs = System.Windows.DragEventArgs;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Cursors = System.Windows.Input.Cursors;
using TextDataFormat = System.Windows.TextDataFormat;
namespace NorbeTo.UserControls.Painter
{
    public partial class PainterView : UserControl, IPainterHistoryTarget
    {
        /// <summary>
        /// Builds a new context on every call. The numeric arguments (bitmap size, DPI,
        /// HasPainterSurface) are read once at this moment, while the lambda getters such as ()
        /// =&gt; PainterLayers and the visibility getters read current state each time they are
        /// invoked.
        /// </summary>
        private DrawingLayerContext CreateDrawingLayerContext()
        {
            // Arguments are positional and several delegates share the same signature, so a
            // reordering here could still compile while wiring a callback into the wrong slot.
            return new DrawingLayerContext(
                Ink,
                ImageCanvas,
                AnnotationCanvas,
                DrawingLayersCanvas,
                PainterBitmapWidth,
                PainterBitmapHeight,
                PainterDpiX,
                PainterDpiY,
                HasPainterSurface,
                LayerPreviewMaxPixels,
                Dispatcher,
                () => PainterLayers,
                () => NewLayerBackgroundDialog.ShowAsync(this),
                ConfirmDeleteLayerAsync,
                (title, message) => _snackbarService.Caution(title, message),
                CommitImageRemoved,
                ClearArrowTexts,
                ClearLayerPixelsWithoutHistory,
                GetOrCreateLayerMask,
                _maskController.GetExistingLayerMask,
                _maskController.GetExistingLayerMask,
                identity => CreateLayerMaskBrush(identity),
                ApplyLayerMasks,
                UpdateLayerMaskEditingState,
                RebuildPainterLayers,
                AddPendingDrawingLayerItem,
                ApplyLayerOrder,
                MarkDrawingDirty,
                RestoreInkStrokes,
                RestoreLayerPixels,
                CaptureLayerPixels,
                value => _session.LayerPreviewRefreshScheduled = value,
                SoftBrushLayer,
                value => IsSoftBrushLayerVisible = value,
                value => IsDrawingInputSurfaceVisible = value,
                () => IsSoftBrushLayerVisible,
                () => IsDrawingInputSurfaceVisible);
        }

        /// <summary>
        /// Returns true only when the user picks the primary Delete button. An open adjustment
        /// window for the layer is hidden while the dialog is up and shown again only if the user
        /// declines.
        /// </summary>
        private async Task<bool> ConfirmDeleteLayerAsync(PainterLayerItem layer)
        {
            PainterAdjustmentWindowBase? adjustmentWindow = null;
            // Only adjustment layers that currently have a window registered in _adjustmentWindows
            // are hidden; other layer kinds leave adjustmentWindow null.
            if (layer.Target is PainterAdjustmentLayer adjustment &&
                _adjustmentWindows.TryGetValue(adjustment.Id, out var window))
            {
                adjustmentWindow = window;
            }
            // Hiding rather than closing keeps the window instance alive, so it can be shown again
            // after a cancel.
            adjustmentWindow?.Hide();
            var result = await _dialogManager.ShowAsync(
                DialogKey.ConfirmationWithIcon,
                new ContentDialogManager.ConfirmationWithIconData(
                    "Delete layer",
                    $"Delete \"{layer.Name}\" layer?",
                    SymbolRegular.Delete20,
                    "Delete",
                    "Cancel",
                    ContentDialogButton.Close));
            // The ContainsKey check skips re-showing a window that was removed from
            // _adjustmentWindows while the dialog was being awaited.
            if (result != ContentDialogResult.Primary &&
                adjustmentWindow is not null &&
                _adjustmentWindows.ContainsKey(adjustmentWindow.Adjustment.Id))
            {
                adjustmentWindow.Show();
                adjustmentWindow.Activate();
            }
            return result == ContentDialogResult.Primary;
        }

        /// <summary>
        /// Thin static forwarder so code in this class can get a layer's identity string without
        /// naming the controller.
        /// </summary>
        private static string GetLayerIdentity(PainterLayerItem layer)
        {
            return PainterLayerController.GetLayerIdentity(layer);
        }

        private static string GetImageLayerIdentity(ImageItem image)
        {
            return PainterLayerController.GetImageLayerIdentity(image);
        }

        private void RefreshLayerPreviews()
        {
            RefreshLayerPreviews(rebuildLayers: true);
        }

        /// <summary>
        /// After the controller refreshes previews, the displayed layer mask and the drawing
        /// generation state are updated so they match the refreshed list.
        /// </summary>
        private void RefreshLayerPreviews(bool rebuildLayers)
        {
            _layerController.RefreshLayerPreviews(PainterLayers, rebuildLayers, CreateDrawingLayerContext());
            RefreshShownLayerMaskDisplay();
            UpdateDrawingGenerationState();
        }

        private void LayerControl_LayerMoveRequested(object sender, LayerMoveRequestedEventArgs e)
        {
            // The controller receives callbacks to capture, apply and commit the layer order, and
            // decides when each one runs during the move.
            _layerController.MoveLayer(
                PainterLayers,
                e.Source,
                e.Target,
                CaptureLayerOrder,
                ApplyLayerOrder,
                CommitLayerOrderChanged);
        }

        /// <summary>
        /// Async void is the only form a WPF event handler can take here; awaiting lets the UI
        /// thread keep running while the layer is added.
        /// </summary>
        private async void LayerControl_AddLayerRequested(object? sender, EventArgs e)
        {
            await AddDrawingLayerAsync();
        }

        /// <summary>
        /// This handler and the next two map a layer-panel menu request to an adjustment kind.
        /// </summary>
        private void LayerControl_HueSaturationAdjustmentRequested(object? sender, EventArgs e)
        {
            AddAdjustmentLayer(PainterAdjustmentKind.HueSaturation);
        }

        private void LayerControl_BrightnessContrastAdjustmentRequested(object? sender, EventArgs e)
        {
            AddAdjustmentLayer(PainterAdjustmentKind.BrightnessContrast);
        }

        private void LayerControl_ColorBalanceAdjustmentRequested(object? sender, EventArgs e)
        {
            AddAdjustmentLayer(PainterAdjustmentKind.ColorBalance);
        }

        private void AddAdjustmentLayer(PainterAdjustmentKind kind)
        {
            // Finds the active layer's index. If no layer is active, FirstOrDefault returns the
            // default tuple, so the index is 0. For layers [A, B(active), C] the index is 1.
            var activeIndex = PainterLayers
                .Select((layer, index) => (layer, index))
                .FirstOrDefault(item => item.layer.IsActive).index;
            // Any kind other than BrightnessContrast or ColorBalance falls through to the
            // hue/saturation case.
            var adjustment = kind switch
            {
                PainterAdjustmentKind.BrightnessContrast => _adjustmentLayerController.AddBrightnessContrast(PainterLayers, activeIndex),
                PainterAdjustmentKind.ColorBalance => _adjustmentLayerController.AddColorBalance(PainterLayers, activeIndex),
                _ => _adjustmentLayerController.AddHueSaturation(PainterLayers, activeIndex),
            };
            // A weak-event subscription, so the view does not keep the adjustment alive through
            // its handler; the empty property name means every property change is delivered.
            // DeleteActiveLayerAsync removes it again.
            PropertyChangedEventManager.AddHandler(
                adjustment,
                AdjustmentLayer_PropertyChanged,
                string.Empty);
            // The layer list is rebuilt so the new adjustment gets a PainterLayerItem. That item
            // is then found by reference, not by name.
            RebuildPainterLayers();
            var newItem = PainterLayers.FirstOrDefault(layer => ReferenceEquals(layer.Target, adjustment));
            // If no item wraps the adjustment, mask setup and selection are skipped, but the
            // drawing is still marked dirty, saved and the window opened.
            if (newItem is not null)
            {
                var identity = GetLayerIdentity(newItem);
                // Registers the identity as having a mask and creates that mask at once, so the
                // layer row can show its preview immediately.
                _session.LayersWithMask.Add(identity);
                newItem.MaskPreview = GetOrCreateLayerMask(newItem).Preview;
                SelectMainLayer(newItem);
                ApplyLayerOrder();
            }
            MarkDrawingDirty();
            ScheduleActiveDrawingSave();
            OpenAdjustmentWindow(adjustment);
        }

        private async void LayerControl_DeleteLayerRequested(object? sender, EventArgs e)
        {
            await DeleteActiveLayerAsync();
        }

        private void LayerControl_ActiveLayerRequested(object? sender, PainterLayerItem layer)
        {
            // SelectMainLayer already closes every adjustment window except this layer's. The
            // branch below then opens this layer's window or closes all windows for a
            // non-adjustment layer.
            SelectMainLayer(layer);
            if (layer.Target is PainterAdjustmentLayer adjustment)
            {
                OpenAdjustmentWindow(adjustment);
            }
            else
            {
                CloseAllAdjustmentWindows();
            }
        }

        private void LayerControl_LayerLockRequested(object? sender, PainterLayerItem layer)
        {
            // Only a locked layer produces a response (a caution message); a request on an
            // unlocked layer does nothing here.
            if (layer.IsLocked)
            {
                _snackbarService.Caution("Layers", "this layer cannot be unlocked");
            }
        }

        private void LayerControl_ShowLayerMaskRequested(object? sender, PainterLayerItem layer)
        {
            // This handler and the three after it forward context-menu requests for a layer's mask
            // to the mask helpers, unchanged.
            ShowLayerMask(layer);
        }

        private void LayerControl_LoadLayerMaskRequested(object? sender, PainterLayerItem layer)
        {
            LoadLayerMaskFromFile(layer);
        }

        private void LayerControl_ResetLayerMaskRequested(object? sender, PainterLayerItem layer)
        {
            ResetLayerMask(layer);
        }

        private void LayerControl_ResetShapeMaskRequested(object? sender, PainterLayerItem layer)
        {
            ResetShapeMask(layer);
        }

        private async void LayerControl_ExportLayerImageRequested(object? sender, PainterLayerItem layer)
        {
            // Exits quietly with no surface or when the item is no longer in PainterLayers, such
            // as a stale item from a menu opened before a rebuild.
            if (!HasPainterSurface || !PainterLayers.Contains(layer))
            {
                return;
            }
            try
            {
                // Pulls what is currently on the live drawing surface into the active drawing
                // layer first, so the exported bitmap includes recent strokes.
                SyncActiveDrawingLayerFromSurface();
                var exported = await _exportRenderer.RenderLayerBitmapAsync(
                    layer,
                    PainterBitmapWidth,
                    PainterBitmapHeight,
                    PainterDpiX,
                    PainterDpiY,
                    ImageCanvas,
                    AnnotationCanvas,
                    drawingLayer => RenderDrawingLayerBitmap(drawingLayer),
                    _maskController.GetExistingLayerMask,
                    identity =>
                    {
                        // Layers with no entry in ShapeMasks yield null, which the renderer
                        // receives for the shape-mask lookup.
                        return _session.ShapeMasks.TryGetValue(identity, out var shapeMask)
                            ? shapeMask
                            : null;
                    },
                    identity => CreateLayerMaskBrush(identity)).ConfigureAwait(true);
                await _fileSaveService.SaveBitmapWithDialogAsync(
                    exported,
                    $"{CreateSafeExportFileName(layer.Name)}.png",
                    "Export layer image").ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // Any failure during render or save is reported as a caution message instead of
                // escaping the async void handler.
                _snackbarService.Caution("Export layer", ex.Message);
            }
        }

        private async void LayerControl_DeleteContextLayerRequested(object? sender, PainterLayerItem layer)
        {
            // Ignores items that are no longer in the collection. Otherwise the layer is made
            // active first, because DeleteActiveLayerAsync only deletes the active layer.
            if (!PainterLayers.Contains(layer))
            {
                return;
            }
            SelectMainLayer(layer);
            await DeleteActiveLayerAsync();
        }

        /// <summary>
        /// Replaces every character the platform forbids in file names with '_' and then trims. On
        /// Windows, "  Sky:Night  " becomes "Sky_Night". An empty or whitespace-only result falls
        /// back to "Layer".
        /// </summary>
        private static string CreateSafeExportFileName(string name)
        {
            var invalidCharacters = System.IO.Path.GetInvalidFileNameChars();
            var value = new string(name.Select(character =>
                invalidCharacters.Contains(character) ? '_' : character).ToArray()).Trim();
            return string.IsNullOrWhiteSpace(value) ? "Layer" : value;
        }

        private async Task AddDrawingLayerAsync()
        {
            await _layerController.AddDrawingLayerAsync(PainterLayers, CreateDrawingLayerContext());
        }

        private async Task DeleteActiveLayerAsync()
        {
            // The adjustment is read before deletion, because the active layer changes once the
            // controller removes it.
            var deletingAdjustment = PainterLayers.FirstOrDefault(layer => layer.IsActive)?.Target
                as PainterAdjustmentLayer;
            await _layerController.DeleteActiveLayerAsync(PainterLayers, CreateDrawingLayerContext());
            // The layer counts as deleted only if it has left _session.AdjustmentLayers. A
            // cancelled confirmation leaves it there, so its window and subscription stay.
            if (deletingAdjustment is not null &&
                !_session.AdjustmentLayers.Contains(deletingAdjustment))
            {
                CloseAdjustmentWindow(deletingAdjustment.Id);
                PropertyChangedEventManager.RemoveHandler(
                    deletingAdjustment,
                    AdjustmentLayer_PropertyChanged,
                    string.Empty);
                // A final-mode preview is scheduled so the composite no longer shows the removed
                // adjustment's effect, and the drawing save is scheduled after it.
                ScheduleAdjustmentPreview(
                    "AdjustmentDeleted",
                    PainterAdjustmentPreviewMode.Final);
                ScheduleActiveDrawingSave();
            }
        }

        /// <summary>
        /// Order matters: any shown mask is hidden and unrelated adjustment windows are closed
        /// before the controller switches the active layer. A non-adjustment layer passes a null
        /// Id.
        /// </summary>
        private void SelectMainLayer(PainterLayerItem layer)
        {
            HideShownLayerMask();
            CloseAdjustmentWindowsExcept(
                (layer.Target as PainterAdjustmentLayer)?.Id);
            _layerController.SelectMainLayer(PainterLayers, layer, CreateDrawingLayerContext(), false);
        }

        private void SelectBottomLayer()
        {
            HideShownLayerMask();
            CloseAllAdjustmentWindows();
            _layerController.SelectBottomLayer(PainterLayers, CreateDrawingLayerContext());
        }

        private void ScheduleSelectBottomLayer()
        {
            // Deferred to ContextIdle so the rebuild and bottom-layer selection run after pending
            // higher-priority work, such as layout and input, has been processed.
            Dispatcher.BeginInvoke(() =>
            {
                RefreshLayerPreviews(rebuildLayers: true);
                SelectBottomLayer();
            }, DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Matches by reference and also requires the same kind, so a target object reused under
        /// another kind does not count as active.
        /// </summary>
        internal bool IsActiveLayerTarget(object target, PainterLayerKind kind)
        {
            return PainterLayers.Any(layer => layer.IsActive
                && layer.Kind == kind
                && ReferenceEquals(layer.Target, target));
        }

        internal void SelectLayerByTarget(object target, PainterLayerKind kind)
        {
            CloseAllAdjustmentWindows();
            HideShownLayerMask();
            _layerController.SelectLayerByTarget(PainterLayers, target, kind, CreateDrawingLayerContext());
        }

        internal void ActivateMoveTool()
        {
            SetToolbarTool(DrawingTool.Move);
        }

        /// <summary>
        /// Works only while the soft brush is the tool, and returns false otherwise. It swaps
        /// between black and white: a colour that counts as a mask-reveal colour becomes black, and
        /// any other colour becomes white.
        /// </summary>
        internal bool ToggleSoftBrushMaskColor()
        {
            if (Tool != DrawingTool.SoftBrush)
            {
                return false;
            }
            SoftBrushColor = PainterMaskController.IsMaskRevealColor(SoftBrushColor)
                ? WpfColor.FromRgb(0, 0, 0)
                : WpfColor.FromRgb(255, 255, 255);
            return true;
        }

        private void SetActiveDrawingLayer(PainterDrawingLayer layer)
        {
            _layerController.SetActiveDrawingLayer(layer, CreateDrawingLayerContext());
        }

        /// <summary>
        /// Calls the sync with force left at false.
        /// </summary>
        private void SyncActiveDrawingLayerFromSurfaceIfNeeded()
        {
            SyncActiveDrawingLayerFromSurface();
        }

        /// <summary>
        /// The drawing generation state is refreshed after every sync, because syncing can change
        /// the active layer's content.
        /// </summary>
        private void SyncActiveDrawingLayerFromSurface(bool force = false)
        {
            _layerController.SyncActiveDrawingLayerFromSurface(force, CreateDrawingLayerContext());
            UpdateDrawingGenerationState();
        }

        private void LoadActiveDrawingLayerToSurface()
        {
            _layerController.LoadActiveDrawingLayerToSurface(CreateDrawingLayerContext());
        }

        private void RefreshDrawingLayerVisuals()
        {
            // A null z-order map is passed through to the controller.
            RefreshDrawingLayerVisuals(null);
        }

        private void RefreshDrawingLayerVisuals(IReadOnlyDictionary<string, int>? zByIdentity)
        {
            _layerController.RefreshDrawingLayerVisuals(PainterLayers, zByIdentity, CreateDrawingLayerContext());
            // After the visuals are rebuilt, the adjustment preview is reapplied in final mode so
            // adjustments stay composited over the refreshed drawing layers.
            ApplyAdjustmentVisualPreview(
                "DrawingVisualsRefreshed",
                PainterAdjustmentPreviewMode.Final);
        }

        private void ScheduleDrawingLayerVisualsRefresh()
        {
            _layerController.ScheduleDrawingLayerVisualsRefresh(CreateDrawingLayerContext());
        }

        /// <summary>
        /// maxWidth and maxHeight are optional; when null they are passed to the controller as
        /// null.
        /// </summary>
        private BitmapSource RenderDrawingLayerBitmap(
            PainterDrawingLayer layer,
            int? maxWidth = null,
            int? maxHeight = null)
        {
            return _layerController.RenderDrawingLayerBitmap(layer, CreateDrawingLayerContext(), maxWidth, maxHeight);
        }

        private void ApplyLayerOrder()
        {
            ApplyLayerOrder(refreshDrawingVisuals: true);
        }

        private void ApplyLayerOrder(bool refreshDrawingVisuals)
        {
            // Uses the layer-stack context rather than the drawing context. Afterwards the shown
            // mask display and the final adjustment preview are refreshed against the new order.
            _layerController.ApplyLayerOrder(PainterLayers, CreateLayerStackContext(), refreshDrawingVisuals);
            RefreshShownLayerMaskDisplay();
            ApplyAdjustmentVisualPreview(
                "LayerOrder",
                PainterAdjustmentPreviewMode.Final);
        }

        private PainterLayerItem AddPendingDrawingLayerItem(PainterDrawingLayer layer)
        {
            // Returns the item the controller created, so the caller can work with the new row
            // directly.
            return _layerController.AddPendingDrawingLayerItem(PainterLayers, layer, CreateLayerStackContext());
        }

        private void SyncPendingSelectionLayer()
        {
            // Passes whether a selected area is currently active so the controller can sync the
            // pending selection layer to it; generation state is updated afterwards.
            _layerController.SyncPendingSelectionLayer(PainterLayers, IsSelectedAreaActive, CreateLayerStackContext());
            UpdateDrawingGenerationState();
        }

        /// <summary>
        /// Accessors for the ViewScale attached property. GetViewScale casts the stored value to
        /// double, which throws if anything else was stored.
        /// </summary>
        public static void SetViewScale(DependencyObject element, double value)
        {
            element.SetValue(ViewScaleProperty, value);
        }

        public static double GetViewScale(DependencyObject element)
        {
            return (double)element.GetValue(ViewScaleProperty);
        }

        public double CurrentViewScale
        {
            get => (double)GetValue(CurrentViewScaleProperty);
            set => SetValue(CurrentViewScaleProperty, value);
        }

        public string ZoomPercentText
        {
            get => (string)GetValue(ZoomPercentTextProperty);
            set => SetValue(ZoomPercentTextProperty, value);
        }

        public string ImageResolutionText
        {
            get => (string)GetValue(ImageResolutionTextProperty);
            set => SetValue(ImageResolutionTextProperty, value);
        }

        /// <summary>
        /// Rounds the pixel size and clamps it to at least 1 so bitmaps always have a valid size.
        /// For example, 1919.6 becomes 1920, and 0.4 rounds to 0 and is clamped to 1.
        /// </summary>
        private int PainterBitmapWidth => Math.Max(1, (int)Math.Round(PainterPixelWidth));
        private int PainterBitmapHeight => Math.Max(1, (int)Math.Round(PainterPixelHeight));
        private double PainterDpiX => _painterDpiX;
        private double PainterDpiY => _painterDpiY;
        /// <summary>
        /// Requires both dimensions to be positive. The clamped bitmap size of 1 above therefore
        /// does not imply a surface exists.
        /// </summary>
        private bool HasPainterSurface => PainterPixelWidth > 0 && PainterPixelHeight > 0;
        /// <summary>
        /// Converts about 8 screen pixels into canvas units, with a floor of 2, and clamps the
        /// scale to 0.001 to avoid dividing by zero. Scale 0.5 gives 16, 1 gives 8, 2 gives 4, and
        /// 8 gives 1, which is raised to 2.
        /// </summary>
        private double SnapThreshold => Math.Max(2d, 8d / Math.Max(EffectiveViewScale, 0.001));

        private void UpdateImageResolutionText()
        {
            // Shows the clamped bitmap size, or a "- x -" placeholder when there is no surface.
            ImageResolutionText = HasPainterSurface
                ? $"{PainterBitmapWidth} x {PainterBitmapHeight}"
                : "- x -";
        }

        private void UpdateViewScale()
        {
            // A timestamp is taken only in debug mode; otherwise 0 is used and the timing below is
            // skipped.
            var measure = PainterDebug.Enabled ? Stopwatch.GetTimestamp() : 0L;
            _viewportController.UpdateScale(
                PainterScroller,
                PreviewHost,
                PainterContentHost,
                CanvasScaleHost,
                PainterScaleTransform,
                Resources,
                HasPainterSurface,
                PainterPixelWidth,
                PainterPixelHeight,
                text => ZoomPercentText = text,
                scale =>
                {
                    // The scale callback pushes the new scale into the bound property and into
                    // both attached ViewScale values. It then refreshes the caches and visuals
                    // whose size depends on zoom: the adjustment composite cache, the resize
                    // adorner and the shape editor.
                    CurrentViewScale = scale;
                    SetViewScale(CanvasHost, scale);
                    SetViewScale(ImageCanvas, scale);
                    RefreshAdjustmentCompositeCacheScale();
                    _imageResizeAdorner?.RefreshForScale();
                    RefreshShapeEditorVisuals();
                },
                RefreshPainterCursor);
            if (PainterDebug.Enabled)
            {
                // Debug counters accumulate the number of scale updates and their total time in
                // milliseconds.
                _viewportScaleUpdates++;
                _viewportScaleUpdateMs += TicksToMilliseconds(Stopwatch.GetTimestamp() - measure);
            }
        }

        private double EffectiveViewScale => _viewportController.EffectiveViewScale;

        /// <summary>
        /// Keeps at most one resize adorner, tracked in _imageResizeAdorner together with the layer
        /// it was added to.
        /// </summary>
        internal void UpdateImageResizeAdorner(ImageItem image, bool isSelected)
        {
            if (!isSelected)
            {
                // On deselect, the adorner is removed only if it belongs to this image, so
                // deselecting a different image does not remove the current one.
                if (_imageResizeAdorner?.AdornedElement == image)
                {
                    _imageResizeAdornerLayer?.Remove(_imageResizeAdorner);
                    _imageResizeAdorner = null;
                    _imageResizeAdornerLayer = null;
                }
                return;
            }
            // Reselecting the image that already has the adorner only refreshes it for the current
            // scale.
            if (_imageResizeAdorner?.AdornedElement == image)
            {
                _imageResizeAdorner.RefreshForScale();
                return;
            }
            if (_imageResizeAdorner is not null)
            {
                _imageResizeAdornerLayer?.Remove(_imageResizeAdorner);
            }
            // GetAdornerLayer returns null when the image has no adorner layer above it yet, for
            // example before it is in the visual tree.
            var layer = AdornerLayer.GetAdornerLayer(image);
            if (layer is null)
            {
                _imageResizeAdorner = null;
                _imageResizeAdornerLayer = null;
                // Retries once the element has loaded, and only if the image is still selected by
                // then. This avoids attaching an adorner to an image that was deselected in the
                // meantime.
                Dispatcher.BeginInvoke(() =>
                {
                    if (image.IsSelected)
                    {
                        UpdateImageResizeAdorner(image, true);
                    }
                }, DispatcherPriority.Loaded);
                return;
            }
            _imageResizeAdorner = new ImageItemResizeAdorner(image);
            _imageResizeAdornerLayer = layer;
            layer.Add(_imageResizeAdorner);
        }

        private void ScheduleViewScaleUpdate()
        {
            _viewportController.ScheduleScaleUpdate(Dispatcher, UpdateViewScale);
        }

        private void ResetViewZoom()
        {
            _viewportController.ResetZoom(PainterScroller, UpdateViewScale);
        }

        /// <summary>
        /// Scale and offsets are captured before the controller handles the wheel only in debug
        /// mode, so the diagnostics can record before and after values.
        /// </summary>
        private void PainterScroller_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var debugEnabled = PainterDebug.Enabled;
            var scaleBefore = debugEnabled ? EffectiveViewScale : 0;
            var hOffsetBefore = debugEnabled ? PainterScroller.HorizontalOffset : 0;
            var vOffsetBefore = debugEnabled ? PainterScroller.VerticalOffset : 0;
            var startedAt = debugEnabled ? Stopwatch.GetTimestamp() : 0L;
            _viewportController.HandleMouseWheel(
                PainterScroller,
                PreviewHost,
                CanvasHost,
                HasPainterSurface,
                PainterPixelWidth,
                PainterPixelHeight,
                e,
                UpdateViewScale);
            if (debugEnabled)
            {
                RecordViewportInteraction(
                    "wheel",
                    Stopwatch.GetTimestamp() - startedAt,
                    scaleBefore,
                    EffectiveViewScale,
                    hOffsetBefore,
                    vOffsetBefore);
            }
        }

        private void PainterScroller_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Input focus is moved first, so keyboard shortcuts reach the painter no matter where
            // the click landed.
            FocusPainterInput(e.OriginalSource as DependencyObject);
            if (e.ChangedButton == MouseButton.Left && IsMoveMode)
            {
                PainterDebug.Write(
                    $"[Painter][ImageDebug] Scroller preview left down original={e.OriginalSource?.GetType().Name} " +
                    $"handled={e.Handled} tool={Tool} isMove={IsMoveMode} " +
                    $"ImageCanvasHit={ImageCanvas?.IsHitTestVisible} ImageCanvasZ={(ImageCanvas is null ? -1 : Panel.GetZIndex(ImageCanvas))} " +
                    $"inkHit={Ink?.IsHitTestVisible} inkZ={(Ink is null ? -1 : Panel.GetZIndex(Ink))} " +
                    $"annotationHit={AnnotationCanvas?.IsHitTestVisible} annotationZ={(AnnotationCanvas is null ? -1 : Panel.GetZIndex(AnnotationCanvas))} " +
                    $"images={ImageCanvas?.Children.Count}");
            }
            // Comparing the panning flag before and after the controller call detects the moment a
            // middle-button pan starts, which begins the pan diagnostics.
            var wasPanning = _session.IsMiddlePanning;
            _viewportController.HandleMouseDown(PainterScroller, e);
            if (PainterDebug.Enabled && !wasPanning && _session.IsMiddlePanning)
            {
                BeginPanRenderDiagnostics();
            }
        }

        private void PainterScroller_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            var debugEnabled = PainterDebug.Enabled;
            var hOffsetBefore = debugEnabled ? PainterScroller.HorizontalOffset : 0;
            var vOffsetBefore = debugEnabled ? PainterScroller.VerticalOffset : 0;
            var startedAt = debugEnabled ? Stopwatch.GetTimestamp() : 0L;
            _viewportController.HandleMouseMove(PainterScroller, e);
            // e.Handled is used as the sign that the controller treated this move as a pan. Only
            // then is the offset recorded.
            if (debugEnabled && e.Handled)
            {
                var position = e.GetPosition(PainterScroller);
                // Recomputes the pan offset from the start point, clamped at 0. With a start
                // offset of 300, a start X of 100 and the pointer now at 160, the offset is 300 -
                // 60 = 240.
                var horizontalOffset = Math.Max(
                    0,
                    _session.MiddlePanStartHorizontalOffset - (position.X - _session.MiddlePanStartPoint.X));
                var verticalOffset = Math.Max(
                    0,
                    _session.MiddlePanStartVerticalOffset - (position.Y - _session.MiddlePanStartPoint.Y));
                RecordPanRenderRequest(
                    Stopwatch.GetTimestamp() - startedAt,
                    horizontalOffset,
                    verticalOffset);
                RecordViewportInteraction(
                    "pan",
                    Stopwatch.GetTimestamp() - startedAt,
                    EffectiveViewScale,
                    EffectiveViewScale,
                    hOffsetBefore,
                    vOffsetBefore);
            }
        }

        private void PainterScroller_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // The pan diagnostics end only when this button release actually finished an ongoing
            // middle-button pan.
            var wasPanning = _session.IsMiddlePanning;
            _viewportController.HandleMouseUp(PainterScroller, e);
            if (PainterDebug.Enabled && wasPanning && !_session.IsMiddlePanning)
            {
                RequestEndPanRenderDiagnostics("mouse-up");
            }
        }

        private void PainterScroller_MouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving the scroller can also end a pan, so the diagnostics are closed here with
            // their own reason.
            var wasPanning = _session.IsMiddlePanning;
            _viewportController.HandleMouseLeave(PainterScroller, e);
            if (PainterDebug.Enabled && wasPanning && !_session.IsMiddlePanning)
            {
                RequestEndPanRenderDiagnostics("mouse-leave");
            }
        }

        private void ZoomOverlay_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // ResetViewZoom is passed as a callback, so the controller decides whether this click
            // resets the zoom or switches to actual size.
            _viewportController.ToggleActualSize(
                PainterScroller,
                PreviewHost,
                HasPainterSurface,
                PainterPixelWidth,
                PainterPixelHeight,
                e,
                UpdateViewScale,
                ResetViewZoom);
        }

        /// <summary>
        /// Returns the rectangle after snapping to the canvas and the other images, and shows or
        /// hides guide lines through the callbacks. The threshold comes from SnapThreshold at the
        /// current zoom.
        /// </summary>
        internal Rect ApplyImageSnap(ImageItem image, double left, double top, double width, double height)
        {
            return _imageController.ApplyImageSnap(
                image,
                ImageCanvas,
                Snap,
                HasPainterSurface,
                PainterPixelWidth,
                PainterPixelHeight,
                SnapThreshold,
                left,
                top,
                width,
                height,
                HideSnapGuides,
                ShowVerticalSnapGuide,
                ShowHorizontalSnapGuide);
        }

        /// <summary>
        /// Snapping for resizes. The signs say which edges move, and fixedCorner with aspect lets
        /// the controller keep the opposite corner fixed and the proportions intact.
        /// </summary>
        internal Rect ApplyImageResizeSnap(
            ImageItem image,
            int xSign,
            int ySign,
            Point fixedCorner,
            double aspect,
            double left,
            double top,
            double width,
            double height)
        {
            return _imageController.ApplyImageResizeSnap(
                image,
                ImageCanvas,
                Snap,
                HasPainterSurface,
                PainterPixelWidth,
                PainterPixelHeight,
                SnapThreshold,
                xSign,
                ySign,
                fixedCorner,
                aspect,
                left,
                top,
                width,
                height,
                HideSnapGuides,
                ShowVerticalSnapGuide,
                ShowHorizontalSnapGuide);
        }

        internal void HideSnapGuides()
        {
            _viewportController.HideSnapGuides(CreateSnapGuideContext());
        }

        private void ShowVerticalSnapGuide(double x)
        {
            _viewportController.ShowVerticalSnapGuide(x, CreateSnapGuideContext());
        }

        private void ShowHorizontalSnapGuide(double y)
        {
            _viewportController.ShowHorizontalSnapGuide(y, CreateSnapGuideContext());
        }

        /// <summary>
        /// A fresh context is built per call, so the guide lines always use the current canvas
        /// size.
        /// </summary>
        private SnapGuideContext CreateSnapGuideContext()
        {
            return new SnapGuideContext(
                VerticalSnapGuide,
                HorizontalSnapGuide,
                PainterPixelWidth,
                PainterPixelHeight);
        }

    }
}
