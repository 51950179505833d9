/*
 * Handles image geometry commits, image add and paste commands, layer-mask stroke wiring, and
 * shape-mask selection, settings and rendering for the painter view. Image add, paste, remove and
 * z-order calls are forwarded to the image workflow, and mask strokes go to the mask controller
 * through freshly built context objects of callbacks. A shape-mask settings change snapshots the
 * mask once per key, restarts a debounce timer whose tick renders it, and a later commit turns the
 * snapshot into one history entry. Rendering runs alpha, preview and an optional merge with the
 * existing pixel mask on a worker thread, and a newer render for the same layer identity cancels
 * the older one.
 */
using NorbeTo.Domain;
using NorbeTo.UserControls.Painter.Application;
using NorbeTo.UserControls.Painter.History;
using NorbeTo.UserControls.Painter.History.Commands;
using Microsoft.Win32;
using Serilog;
using System;
using System.Collections.Generic;
using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NorbeTo.UserControls.Painter
{
    public partial class PainterView : UserControl
        , IPainterHistoryTarget
    {
        /// <summary>
        /// Clears the selection flag on every ImageItem currently on ImageCanvas and drops the
        /// remembered selection, so no image is left selected.
        /// </summary>
        internal void DeselectAllImageItems()
        {
            foreach (var image in ImageCanvas.Children.OfType<ImageItem>())
            {
                image.IsSelected = false;
            }

            _selectedImage = null;
        }

        /// <summary>
        /// Records one history entry for an image move or resize; callers pass the geometry and
        /// z-index captured before the gesture, because the image already holds the new values when
        /// this runs.
        /// </summary>
        internal void CommitImageGeometryChanged(
            ImageItem image,
            double beforeLeft,
            double beforeTop,
            double beforeWidth,
            double beforeHeight,
            int beforeZIndex,
            string name)
        {
            // The "before" snapshot is the current snapshot with only the geometry and z-index
            // swapped for the pre-gesture values; every other field is taken from the image's
            // present state.
            var before = CaptureImageSnapshot(image) with
            {
                Left = beforeLeft,
                Top = beforeTop,
                Width = beforeWidth,
                Height = beforeHeight,
                ZIndex = beforeZIndex
            };

            var after = CaptureImageSnapshot(image);
            var layer = PainterLayers.FirstOrDefault(item => ReferenceEquals(item.Target, image));
            var layerIdentity = layer == null ? null : GetLayerIdentity(layer);
            // The shape mask is scaled only when the layer has one, both sizes are positive (the
            // ratios below divide by the old size), and width or height changed by more than
            // 0.001. A pure move or z-order change falls through to a plain image commit. Example:
            // 200x100 resized to 300x100 gives factors 1.5 and 1.0.
            if (layerIdentity != null
                && _session.ShapeMasks.TryGetValue(layerIdentity, out var shapeMask)
                && before.Width > 0
                && before.Height > 0
                && after.Width > 0
                && after.Height > 0
                && (Math.Abs(before.Width - after.Width) > 0.001 || Math.Abs(before.Height - after.Height) > 0.001))
            {
                // The clone before scaling keeps the undo state, and the clone after scaling keeps
                // the redo state as a separate copy that later edits to the live mask do not
                // touch.
                var beforeShapeMask = shapeMask.Clone();
                shapeMask.ScaleGeometry(
                    after.Width / before.Width,
                    after.Height / before.Height);
                var afterShapeMask = shapeMask.Clone();
                CommitHistoryCommand(new UpdateImageAndShapeMaskCommand(
                    image,
                    before,
                    after,
                    layerIdentity,
                    beforeShapeMask,
                    afterShapeMask,
                    name));
                // The layer's cached mask render is invalidated before re-rendering at the new
                // image size.
                InvalidateLayerMaskRenderCache(layerIdentity);
                // The returned task is not awaited; the render finishes later and applies its
                // result on the UI thread.
                RenderAndApplyShapeMaskAsync(layerIdentity, shapeMask, true);
            }
            else
            {
                CommitImageChanged(image, before, after, name);
            }

            // The resize preview state is cleared and the editor visuals are refreshed on both
            // branches, whether or not a shape mask was scaled.
            _imageShapeMaskResizePreview = null;
            RefreshShapeEditorVisuals();
            RefreshShownLayerMaskDisplay();
        }

        /// <summary>
        /// These members forward image removal, z-ordering, creation, adding and selection to the
        /// image workflow, which does the actual work.
        /// </summary>
        internal void CommitImageRemoved(ImageItem image)
        {
            _imageWorkflow.RemoveImage(image);
        }

        public void BringToFront(UIElement element)
        {
            _imageWorkflow.BringToFront(element);
        }

        private ImageItem CreateImage(ImageSource source, Point position, double? preferredWidth = null)
        {
            return _imageWorkflow.CreateImage(source, position, preferredWidth);
        }

        private void AddImages(IReadOnlyCollection<ImageSource> images, Point position)
        {
            _imageWorkflow.AddImages(images, position);
        }

        private ImageItem AddImagesWithoutHistory(IReadOnlyCollection<ImageSource> images, Point position, string debugAction)
        {
            return _imageWorkflow.AddImagesWithoutHistory(images, position, debugAction);
        }

        private void SelectAddedImageLayer(ImageItem image)
        {
            _imageWorkflow.SelectAddedImageLayer(image);
        }

        private void BtnAddImage_Click(object sender, RoutedEventArgs e)
        {
            AddImagesFromDialog();
        }

        private void AddImageContextMenu_Click(object sender, RoutedEventArgs e)
        {
            AddImagesFromDialog();
        }

        /// <summary>
        /// Every menu entry tagged "AddImage" is shown only in move mode; the check repeats each
        /// time the menu opens, so a mode change is picked up on the next open.
        /// </summary>
        private void PainterContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (sender is not ContextMenu contextMenu)
            {
                return;
            }

            foreach (var item in contextMenu.Items.OfType<FrameworkElement>().Where(item => Equals(item.Tag, "AddImage")))
            {
                item.Visibility = IsMoveMode ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        internal void AddImagesFromDialog()
        {
            _imageWorkflow.AddImagesFromDialog();
        }

        /// <summary>
        /// Paste is enabled only when the clipboard service reports an image; marking the event
        /// handled stops the query from going further up the tree.
        /// </summary>
        private void OnCanPaste(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = _clipboardImagePasteService.HasImageInClipboard();
            e.Handled = true;
        }

        private void OnPasteExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            _imageWorkflow.PasteImages();
            e.Handled = true;
        }

        /// <summary>
        /// Returns true and marks the event handled only when the controller accepted the stroke
        /// start; on false the mouse event stays unhandled for other handlers.
        /// </summary>
        private bool BeginLayerMaskStroke(MouseButtonEventArgs e)
        {
            if (!_maskController.BeginStroke(e.GetPosition(SoftBrushLayer), CreateLayerMaskStrokeContext()))
            {
                return false;
            }

            e.Handled = true;
            return true;
        }

        /// <summary>
        /// The current left-button state is passed along so the controller can tell whether the
        /// button is still down during the move.
        /// </summary>
        private bool ContinueLayerMaskStroke(MouseEventArgs e)
        {
            if (!_maskController.ContinueStroke(
                e.GetPosition(SoftBrushLayer),
                e.LeftButton == MouseButtonState.Pressed,
                CreateLayerMaskStrokeContext()))
            {
                return false;
            }

            e.Handled = true;
            return true;
        }

        private bool CompleteLayerMaskStroke(MouseButtonEventArgs e)
        {
            if (!_maskController.CompleteStroke(
                e.GetPosition(SoftBrushLayer),
                e.LeftButton == MouseButtonState.Pressed,
                CreateLayerMaskStrokeContext()))
            {
                return false;
            }

            e.Handled = true;
            return true;
        }

        /// <summary>
        /// A new context is built on each call. Color, size, hardness and view scale are passed as
        /// values at this moment, while the lambdas read their properties (for example
        /// SoftBrushHardness in the mask factory) only when the controller invokes them. The
        /// controller reaches back into the view only through these callbacks.
        /// </summary>
        private LayerMaskStrokeContext CreateLayerMaskStrokeContext()
        {
            return new LayerMaskStrokeContext(
                SoftBrushColor,
                SoftBrushSize,
                SoftBrushHardness,
                EffectiveViewScale,
                () => Ink.CaptureMouse(),
                () =>
                {
                    // Capture is released only when Ink actually holds it.
                    if (Ink.IsMouseCaptured)
                    {
                        Ink.ReleaseMouseCapture();
                    }
                },
                size => _softBrushSurface.GetMask(size, SoftBrushHardness, SoftBrushColor.A),
                () => _softBrushSurface.ResolveSpacing(SoftBrushSize, SoftBrushSpacing),
                (layer, dirtyRect) =>
                {
                    // After pixels change in the dirty rectangle the layer's mask brush is
                    // refreshed; adjustment layers also schedule a final preview so the adjustment
                    // output follows the new mask.
                    _maskController.EnsureLayerMaskBrush(layer, CreateLayerMaskVisualContext(), dirtyRect);
                    if (layer.Kind == PainterLayerKind.Adjustment)
                    {
                        ScheduleAdjustmentPreview("AdjustmentMaskStroke", PainterAdjustmentPreviewMode.Final);
                    }
                },
                layer => _maskController.DescribeLayerMaskTarget(layer, CreateLayerMaskVisualContext()),
                layer => _maskController.GetLayerMaskTarget(layer, CreateLayerMaskVisualContext()),
                PainterMaskController.FormatRect,
                (maskKey, changes) => CommitLayerMaskPixels(maskKey, changes, "Layer mask"),
                _maskController.RefreshActiveMaskPreview);
        }

        /// <summary>
        /// Bundles the overlay and ink elements, bitmap size, DPI and view scale, plus the lookup
        /// that finds a drawing layer's on-canvas image.
        /// </summary>
        private LayerMaskVisualContext CreateLayerMaskVisualContext()
        {
            return new LayerMaskVisualContext(
                SoftBrushLayer,
                Ink,
                PainterBitmapWidth,
                PainterBitmapHeight,
                PainterDpiX,
                PainterDpiY,
                EffectiveViewScale,
                GetDrawingLayerVisual);
        }

        /// <summary>
        /// Matches on reference equality of the Tag against the drawing layer. Returns null when
        /// ImageCanvas is null or no Image carries that layer.
        /// </summary>
        private UIElement? GetDrawingLayerVisual(PainterDrawingLayer drawingLayer)
        {
            return ImageCanvas?.Children
                .OfType<Image>()
                .FirstOrDefault(image => image.Tag == drawingLayer);
        }

        /// <summary>
        /// Gives the mask controller the callbacks it needs while changing mask selection: editing
        /// state, active layer, layer order, mask application, tool and brush color.
        /// </summary>
        private LayerMaskSelectionContext CreateLayerMaskSelectionContext()
        {
            return new LayerMaskSelectionContext(
                PainterBitmapWidth,
                PainterBitmapHeight,
                PainterDpiX,
                PainterDpiY,
                UpdateLayerMaskEditingState,
                SetActiveDrawingLayer,
                ApplyLayerOrder,
                layer => _maskController.ApplyLayerMask(layer, CreateLayerMaskVisualContext()),
                RefreshDrawingLayerVisuals,
                layer => _maskController.GetLayerMaskTarget(layer, CreateLayerMaskVisualContext()) != null,
                RefreshActiveDrawingLayerVisibility,
                SetToolbarTool,
                color => SoftBrushColor = color,
                layer => _maskController.DescribeLayerMaskTarget(layer, CreateLayerMaskVisualContext()));
        }

        /// <summary>
        /// Re-applies the active drawing layer's own current visibility; it does nothing when there
        /// is no active drawing layer or it is not among PainterLayers.
        /// </summary>
        private void RefreshActiveDrawingLayerVisibility()
        {
            if (_session.ActiveDrawingLayer == null)
            {
                return;
            }

            var activeLayer = PainterLayers.FirstOrDefault(layer =>
                layer.Kind == PainterLayerKind.Drawing &&
                ReferenceEquals(layer.Target, _session.ActiveDrawingLayer));
            if (activeLayer == null)
            {
                return;
            }

            SetLayerVisibility(activeLayer, activeLayer.IsVisible);
        }

        /// <summary>
        /// On selection, open adjustment windows are closed and a mask shown for a different layer
        /// is hidden; deselection goes straight to the controller.
        /// </summary>
        private void OnLayerMaskSelectionChanged(PainterLayerItem? selectedLayer, bool isSelected)
        {
            if (isSelected)
            {
                CloseAllAdjustmentWindows();
            }

            if (isSelected && _shownLayerMask != null && !ReferenceEquals(_shownLayerMask, selectedLayer))
            {
                HideShownLayerMask();
            }

            _maskController.SelectMask(selectedLayer, isSelected, PainterLayers.ToArray(), CreateLayerMaskSelectionContext());
        }

        /// <summary>
        /// Unlike pixel-mask selection, any shown mask is hidden here whichever layer it belongs
        /// to.
        /// </summary>
        private void OnLayerShapeMaskSelectionChanged(PainterLayerItem? selectedLayer, bool isSelected)
        {
            if (isSelected)
            {
                CloseAllAdjustmentWindows();
            }

            if (isSelected && _shownLayerMask != null)
            {
                HideShownLayerMask();
            }

            if (!isSelected)
            {
                // On deselection the active shape mask is cleared only if it belongs to this
                // layer, so deselecting some other layer leaves it in place.
                if (ReferenceEquals(_session.ActiveShapeMaskLayer, selectedLayer))
                {
                    _session.ActiveShapeMaskLayer = null;
                    UpdateLayerMaskEditingState();
                }

                return;
            }

            // selectedLayer is assumed non-null from here on, since isSelected is true.
            var identity = GetLayerIdentity(selectedLayer!);
            // A layer without a stored shape mask cannot be selected, so its checkbox is reset.
            // The sync flag is raised while the property is set back and lowered in finally, even
            // if the setter throws.
            if (!_session.ShapeMasks.TryGetValue(identity, out var shapeMask))
            {
                _isSyncingLayerSelection = true;
                try
                {
                    selectedLayer!.IsShapeMaskSelected = false;
                }
                finally
                {
                    _isSyncingLayerSelection = false;
                }

                return;
            }

            _isSyncingLayerSelection = true;
            try
            {
                // Makes shape-mask selection exclusive: pixel-mask selection is cleared on every
                // layer, and only the chosen layer is marked shape-mask selected and active.
                foreach (var item in PainterLayers)
                {
                    item.IsMaskSelected = false;
                    item.IsShapeMaskSelected = ReferenceEquals(item, selectedLayer);
                    item.IsActive = ReferenceEquals(item, selectedLayer);
                }
            }
            finally
            {
                _isSyncingLayerSelection = false;
            }

            // Pixel-mask editing is switched off so that only one kind of mask is active at a
            // time.
            _session.ActiveMaskLayer = null;
            _session.ActiveMask = null;
            _session.ActiveShapeMaskLayer = selectedLayer;
            _session.ActiveMainLayerIdentity = identity;
            // While the flag is set, OnShapeMaskSettingsChanged returns at once, so loading the
            // stored feather and margin into the controls is not treated as a user edit.
            _isSyncingShapeMaskSettings = true;
            try
            {
                ShapeMaskFeather = shapeMask.Feather;
                ShapeMaskMargin = shapeMask.Margin;
            }
            finally
            {
                _isSyncingShapeMaskSettings = false;
            }

            // The mask visual is applied only if a render already exists; otherwise selection
            // alone shows nothing new.
            if (HasRenderedShapeMask(shapeMask))
            {
                ApplySingleLayerShapeMaskVisual(selectedLayer!, identity);
            }

            UpdateLayerMaskEditingState();
            PainterDebug.Write($"[Painter][ShapeMask][Select] key={identity} feather={shapeMask.Feather:0.##} margin={shapeMask.Margin:0.##}");
        }

        /// <summary>
        /// Applies a feather or margin change to the active layer's shape mask and schedules a
        /// render. Nothing happens during programmatic syncing, without an active shape-mask layer,
        /// or when that layer has no stored mask.
        /// </summary>
        private void OnShapeMaskSettingsChanged()
        {
            if (_isSyncingShapeMaskSettings)
            {
                return;
            }

            var layer = _session.ActiveShapeMaskLayer;
            if (layer == null)
            {
                return;
            }

            var identity = GetLayerIdentity(layer);
            if (!_session.ShapeMasks.TryGetValue(identity, out var shapeMask))
            {
                return;
            }

            // The mask is cloned only on the first change for this key, before any value is
            // written, so a whole slider drag shares one "before" state; a change for another key
            // starts a new pending edit.
            if (_pendingShapeMaskSettingsEdit == null ||
                !string.Equals(_pendingShapeMaskSettingsEdit.MaskKey, identity, StringComparison.Ordinal))
            {
                _pendingShapeMaskSettingsEdit = new ShapeMaskSettingsEdit(identity, shapeMask.Clone());
            }

            // Feather is limited to 0..512 and margin to -512..512. Example: a feather of 600 is
            // stored as 512, and a margin of -700 as -512.
            shapeMask.Feather = Math.Clamp(ShapeMaskFeather, 0, 512);
            shapeMask.Margin = Math.Clamp(ShapeMaskMargin, -512, 512);
            ScheduleShapeMaskRender(identity, shapeMask);
        }

        /// <summary>
        /// Turns the pending edit into a history entry. It is skipped while syncing, and it is
        /// cleared before committing so a second call cannot record it twice.
        /// </summary>
        private void CommitPendingShapeMaskSettingsEdit()
        {
            if (_isSyncingShapeMaskSettings || _pendingShapeMaskSettingsEdit == null)
            {
                return;
            }

            var edit = _pendingShapeMaskSettingsEdit;
            _pendingShapeMaskSettingsEdit = null;
            // If the mask was removed after the edit began, the edit is dropped without a history
            // entry.
            if (!_session.ShapeMasks.TryGetValue(edit.MaskKey, out var shapeMask))
            {
                return;
            }

            CommitShapeMaskSettings(edit.MaskKey, edit.Before, shapeMask.Clone());
        }

        /// <summary>
        /// The timer works one-shot: it stops on tick, then renders whichever layer is active at
        /// tick time.
        /// </summary>
        private void ShapeMaskUpdateTimer_Tick(object? sender, EventArgs e)
        {
            _shapeMaskUpdateTimer.Stop();
            var layer = _session.ActiveShapeMaskLayer;
            if (layer == null)
            {
                return;
            }

            var identity = GetLayerIdentity(layer);
            if (_session.ShapeMasks.TryGetValue(identity, out var shapeMask))
            {
                RenderAndApplyShapeMaskAsync(identity, shapeMask);
            }
        }

        /// <summary>
        /// Stop then Start resets the interval, so a burst of changes leads to a single render
        /// after the last one. Nothing is scheduled without an active shape-mask layer.
        /// </summary>
        private void ScheduleShapeMaskRender(string identity, PainterShapeMask shapeMask)
        {
            if (_session.ActiveShapeMaskLayer == null)
            {
                return;
            }

            _shapeMaskUpdateTimer.Stop();
            _shapeMaskUpdateTimer.Start();
            PainterDebug.Write($"[Painter][ShapeMask][Schedule] key={identity} feather={shapeMask.Feather:0.##} margin={shapeMask.Margin:0.##}");
        }

        /// <summary>
        /// Stopping the timer first prevents a pending debounced tick from running a second,
        /// duplicate render.
        /// </summary>
        private void RenderShapeMaskImmediately(string identity, PainterShapeMask shapeMask)
        {
            _shapeMaskUpdateTimer.Stop();
            PainterDebug.Write($"[Painter][ShapeMask][RenderImmediate] key={identity} " +
                               $"liveTranslation={shapeMask.PreviewTranslation.X:0.##},{shapeMask.PreviewTranslation.Y:0.##}");
            RenderAndApplyShapeMaskAsync(identity, shapeMask);
        }

        /// <summary>
        /// Moves the shape mask preview by a translation and refreshes only the layer visual, with
        /// no re-render. Timestamps are taken only when diagnostics are on. The translation is
        /// stored even if no layer matches the identity.
        /// </summary>
        private void UpdateLiveShapeMaskMovePreview(string identity, PainterShapeMask shapeMask, Vector translation)
        {
            var diagnosticsEnabled = PainterDebug.Enabled;
            var totalStart = diagnosticsEnabled ? Stopwatch.GetTimestamp() : 0L;
            var brushTicks = 0L;
            var visualTicks = 0L;
            shapeMask.SetPreviewTranslation(translation);
            var layer = PainterLayers.FirstOrDefault(item =>
                string.Equals(GetLayerIdentity(item), identity, StringComparison.Ordinal));
            if (layer == null)
            {
                return;
            }

            if (layer.Kind == PainterLayerKind.Adjustment)
            {
                var visualStart = diagnosticsEnabled ? Stopwatch.GetTimestamp() : 0L;
                // Brush creation time adds up inside the closure across every brush the adjustment
                // controller asks for during this refresh.
                var changed = _adjustmentVisualController.TryRefreshMask(
                    identity,
                    (key, viewbox) =>
                    {
                        var brushStart = diagnosticsEnabled ? Stopwatch.GetTimestamp() : 0L;
                        var brush = CreateLayerMaskBrush(key, viewbox);
                        if (diagnosticsEnabled)
                        {
                            brushTicks += Stopwatch.GetTimestamp() - brushStart;
                        }

                        return brush;
                    });
                // When the controller reports that nothing changed, the full adjustment preview is
                // applied instead.
                if (!changed)
                {
                    ApplyAdjustmentVisualPreview("ShapeMaskLiveMove", PainterAdjustmentPreviewMode.Final);
                }

                if (diagnosticsEnabled)
                {
                    visualTicks = Stopwatch.GetTimestamp() - visualStart;
                }

                if (diagnosticsEnabled)
                {
                    RecordShapeMovePreviewUpdate(Stopwatch.GetTimestamp() - totalStart, brushTicks, visualTicks);
                }
            }
            else
            {
                var brushStart = diagnosticsEnabled ? Stopwatch.GetTimestamp() : 0L;
                _maskController.ApplyLayerMask(layer, CreateLayerMaskVisualContext());
                if (diagnosticsEnabled)
                {
                    brushTicks = Stopwatch.GetTimestamp() - brushStart;
                    RecordShapeMovePreviewUpdate(Stopwatch.GetTimestamp() - totalStart, brushTicks, 0);
                }
            }
        }

        /// <summary>
        /// Undoes a live move preview by clearing the translation and refreshing the layer visual
        /// to the mask's stored position; nothing happens when no preview translation is set.
        /// </summary>
        private void ClearLiveShapeMaskMovePreview(string identity, PainterShapeMask shapeMask)
        {
            if (!shapeMask.HasPreviewTranslation)
            {
                return;
            }

            shapeMask.ClearPreviewTranslation();
            var layer = PainterLayers.FirstOrDefault(item =>
                string.Equals(GetLayerIdentity(item), identity, StringComparison.Ordinal));
            if (layer?.Kind == PainterLayerKind.Adjustment)
            {
                _adjustmentVisualController.TryRefreshMask(identity, CreateLayerMaskBrush);
            }
            else if (layer != null)
            {
                _maskController.ApplyLayerMask(layer, CreateLayerMaskVisualContext());
            }
        }

        /// <summary>
        /// Renders the shape mask's alpha off the UI thread and applies it, at most one live render
        /// per identity. applyToVisuals also decides whether the existing pixel mask is merged in.
        /// </summary>
        private async Task RenderAndApplyShapeMaskAsync(
            string identity,
            PainterShapeMask shapeMask,
            bool applyToVisuals = true)
        {
            // A zero or negative size skips rendering entirely.
            var (width, height) = ResolveShapeMaskRenderSize(identity);
            if (width <= 0 || height <= 0)
            {
                return;
            }

            // The older render for the same identity is cancelled and replaced by the new source
            // in the dictionary.
            if (_shapeMaskRenderCtsByIdentity.TryGetValue(identity, out var previousRender))
            {
                previousRender.Cancel();
            }

            var cts = new CancellationTokenSource();
            _shapeMaskRenderCtsByIdentity[identity] = cts;

            try
            {
                var renderStart = Stopwatch.GetTimestamp();
                // The mask is cloned and the pixel-mask snapshot is taken on the UI thread, so the
                // worker reads stable copies while the live mask keeps changing.
                var renderMask = shapeMask.Clone();
                var layerMaskSnapshot = CaptureLayerMaskRenderSnapshot(identity, applyToVisuals);
                var renderResult = await Task.Run(() =>
                {
                    var alphaStart = Stopwatch.GetTimestamp();
                    var alpha = PainterShapeMaskRenderer.RenderAlpha(renderMask, width, height, cts.Token);
                    var alphaTicks = Stopwatch.GetTimestamp() - alphaStart;
                    // Cancellation is checked after each stage, and a null result means the work
                    // was abandoned.
                    if (alpha == null || cts.Token.IsCancellationRequested)
                    {
                        return null;
                    }

                    var previewStart = Stopwatch.GetTimestamp();
                    var preview = PainterShapeMaskRenderer.CreatePreview(alpha, width, height);
                    var previewTicks = Stopwatch.GetTimestamp() - previewStart;
                    if (cts.Token.IsCancellationRequested)
                    {
                        return null;
                    }

                    var combineStart = Stopwatch.GetTimestamp();
                    // The merge with the pixel mask runs only when a snapshot was captured.
                    var combinedMask = layerMaskSnapshot == null
                        ? null
                        : CreateCombinedShapeMaskBitmap(alpha, width, height, layerMaskSnapshot, cts.Token);
                    var combineTicks = Stopwatch.GetTimestamp() - combineStart;
                    return new ShapeMaskRenderResult(alpha, preview, combinedMask, alphaTicks, previewTicks, combineTicks);
                }).ConfigureAwait(true);

                // Cancellation is checked again after resuming, because a newer render may have
                // cancelled this one during the await.
                if (renderResult == null || cts.IsCancellationRequested)
                {
                    return;
                }

                var applyStart = Stopwatch.GetTimestamp();
                // The live mask, not the render clone, receives the result.
                ApplyShapeMaskAlpha(
                    identity,
                    shapeMask,
                    renderResult.Alpha,
                    width,
                    height,
                    renderResult.Preview,
                    applyToVisuals,
                    renderResult.CombinedMask);
                var applyTicks = Stopwatch.GetTimestamp() - applyStart;
                PainterDebug.Write(
                    $"[Painter][ShapeMask][Render] key={identity} totalMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - renderStart):0.###} " +
                    $"alphaMs={TicksToMilliseconds(renderResult.AlphaTicks):0.###} previewMs={TicksToMilliseconds(renderResult.PreviewTicks):0.###} " +
                    $"combineMs={TicksToMilliseconds(renderResult.CombineTicks):0.###} applyMs={TicksToMilliseconds(applyTicks):0.###} " +
                    $"combined={renderResult.CombinedMask != null} feather={renderMask.Feather:0.##} margin={renderMask.Margin:0.##} " +
                    $"size={width}x{height}");
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // The dictionary entry is removed only if it is still this render's own source;
                // when a newer render replaced it, that entry stays.
                if (_shapeMaskRenderCtsByIdentity.TryGetValue(identity, out var registeredCts)
                    && ReferenceEquals(registeredCts, cts))
                {
                    _shapeMaskRenderCtsByIdentity.Remove(identity);
                }

                cts.Dispose();
            }
        }

        /// <summary>
        /// Image layers render at the element's size, using Width when positive and ActualWidth
        /// otherwise, rounded with a minimum of 1. Example: a Width of 150.6 gives 151, and an
        /// unset (NaN) Width falls back to ActualWidth. All other layers use the painter bitmap
        /// size.
        /// </summary>
        private (int Width, int Height) ResolveShapeMaskRenderSize(string identity)
        {
            var layer = PainterLayers.FirstOrDefault(item =>
                string.Equals(GetLayerIdentity(item), identity, StringComparison.Ordinal));
            if (layer is { Kind: PainterLayerKind.Image, Target: ImageItem image })
            {
                var width = image.Width > 0 ? image.Width : image.ActualWidth;
                var height = image.Height > 0 ? image.Height : image.ActualHeight;
                return (
                    Math.Max(1, (int)Math.Round(width)),
                    Math.Max(1, (int)Math.Round(height)));
            }

            return (PainterBitmapWidth, PainterBitmapHeight);
        }

        /// <summary>
        /// A snapshot is taken only when visuals will be updated and a pixel mask exists that is
        /// not fully visible; otherwise there is nothing to merge. Its pixels are copied so the
        /// worker does not read the live buffer.
        /// </summary>
        private LayerMaskRenderSnapshot? CaptureLayerMaskRenderSnapshot(string identity, bool applyToVisuals)
        {
            if (!applyToVisuals)
            {
                return null;
            }

            var mask = _maskController.GetExistingLayerMask(identity);
            if (mask == null || mask.IsFullyVisible)
            {
                return null;
            }

            return new LayerMaskRenderSnapshot(
                mask.CopyPixels(),
                mask.Width,
                mask.Height,
                mask.Version,
                mask.DpiX,
                mask.DpiY);
        }

        /// <summary>
        /// The output is the larger of the two sizes in each dimension. Each output pixel is the
        /// mask alpha times the shape alpha divided by 255, written to all four Pbgra32 channels.
        /// Example: 128 and 128 give 16384 / 255 = 64; 200 and 255 give 200.
        /// </summary>
        private static PrecomputedCombinedShapeMask? CreateCombinedShapeMaskBitmap(
            byte[] shapeAlpha,
            int shapeWidth,
            int shapeHeight,
            LayerMaskRenderSnapshot mask,
            CancellationToken cancellationToken)
        {
            var width = Math.Max(mask.Width, shapeWidth);
            var height = Math.Max(mask.Height, shapeHeight);
            var pixels = new byte[width * height * 4];
            // Equal sizes use a direct index, and cancellation is checked every 65536 pixels, when
            // the low 16 bits of the index are zero.
            if (mask.Width == shapeWidth && mask.Height == shapeHeight)
            {
                var directPixelIndex = 0;
                for (var pixelIndex = 0; pixelIndex < shapeAlpha.Length; pixelIndex++)
                {
                    if ((pixelIndex & 0xFFFF) == 0 && cancellationToken.IsCancellationRequested)
                    {
                        return null;
                    }

                    var alpha = (byte)(mask.Alpha[pixelIndex] * shapeAlpha[pixelIndex] / 255);
                    pixels[directPixelIndex++] = alpha;
                    pixels[directPixelIndex++] = alpha;
                    pixels[directPixelIndex++] = alpha;
                    pixels[directPixelIndex++] = alpha;
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    return null;
                }

                return CreatePrecomputedCombinedShapeMaskBitmap(pixels, width, height, mask);
            }

            // Differing sizes sample both sources through per-column and per-row lookup tables;
            // cancellation is checked every 16 rows.
            var maskXMap = CreateScaleMap(width, mask.Width);
            var shapeXMap = CreateScaleMap(width, shapeWidth);
            var maskYMap = CreateScaleMap(height, mask.Height);
            var shapeYMap = CreateScaleMap(height, shapeHeight);
            var scaledPixelIndex = 0;
            for (var y = 0; y < height; y++)
            {
                if ((y & 0x0F) == 0 && cancellationToken.IsCancellationRequested)
                {
                    return null;
                }

                var maskY = maskYMap[y];
                var shapeY = shapeYMap[y];
                for (var x = 0; x < width; x++)
                {
                    var maskX = maskXMap[x];
                    var shapeX = shapeXMap[x];
                    // Each lookup gives a sample coordinate in that source, which is turned into a
                    // flat index using that source's own width.
                    var alpha = (byte)(mask.Alpha[maskY * mask.Width + maskX] * shapeAlpha[shapeY * shapeWidth + shapeX] / 255);
                    pixels[scaledPixelIndex++] = alpha;
                    pixels[scaledPixelIndex++] = alpha;
                    pixels[scaledPixelIndex++] = alpha;
                    pixels[scaledPixelIndex++] = alpha;
                }
            }

            if (cancellationToken.IsCancellationRequested)
            {
                return null;
            }

            return CreatePrecomputedCombinedShapeMaskBitmap(pixels, width, height, mask);
        }

        /// <summary>
        /// Wraps the pixels in a bitmap with a stride of width * 4 and the snapshot's DPI. Freezing
        /// lets the bitmap built on the worker thread be used on the UI thread. The snapshot
        /// version travels with it.
        /// </summary>
        private static PrecomputedCombinedShapeMask CreatePrecomputedCombinedShapeMaskBitmap(
            byte[] pixels,
            int width,
            int height,
            LayerMaskRenderSnapshot mask)
        {
            var bitmap = BitmapSource.Create(
                width,
                height,
                mask.DpiX,
                mask.DpiY,
                System.Windows.Media.PixelFormats.Pbgra32,
                null,
                pixels,
                width * 4);
            bitmap.Freeze();
            return new PrecomputedCombinedShapeMask(bitmap, mask.Version);
        }

        /// <summary>
        /// The first argument is the combined output size and the second is the size of the source
        /// being sampled; the map holds one entry per output index.
        /// </summary>
        private static int[] CreateScaleMap(int sourceSize, int targetSize)
        {
            var map = new int[sourceSize];
            for (var index = 0; index < sourceSize; index++)
            {
                map[index] = ScaleCoordinate(index, sourceSize, targetSize);
            }

            return map;
        }
    }
}
