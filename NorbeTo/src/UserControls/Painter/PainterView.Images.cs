/*
 * Manages per-layer masks: resetting them, loading them from an image file, and showing one mask
 * as an overlay positioned over its layer. It also tears down the drawing scene when the drawing
 * source switches, and routes canvas drag, mouse, keyboard and focus input. Each mask edit follows
 * one sequence: copy the old pixels, write the new ones, commit a BitmapPixelChange holding both
 * through CommitLayerMaskPixels, then call ApplyLayerMasks, refresh the layer's mask previews and
 * mark the drawing dirty. The shown overlay is tracked in _shownLayerMask, which ShowLayerMask
 * sets, RefreshShownLayerMaskDisplay reads and HideShownLayerMask clears. Many members forward
 * unchanged to _historyWorkflow, _imageWorkflow, _layerController or the arrow-text controller.
 */
using System.IO;

using System.Collections.Generic;

using System.Linq;

using System.Windows;

using System.Windows.Controls;

using System.Windows.Ink;

using System.Windows.Input;

using NorbeTo.Core.Extensions;

using NorbeTo.UserControls.Painter.History.Commands;

using System.Windows.Media;

using NorbeTo.UserControls.Painter.Application;


namespace NorbeTo.UserControls.Painter;

public partial class PainterView
{
    /// <summary>
    /// Fills the layer's whole mask with byte 255 and records the change with its previous content.
    /// It returns early when the session holds no mask for the layer's key or the mask already
    /// reports IsFullyVisible, so no history entry is made.
    /// </summary>
    private void ResetLayerMask(PainterLayerItem layer)
    {
        string layerKey = GetLayerIdentity(layer);
        // oldMask is non-null only when TryGetValue succeeds, which is why the skip log tells
        // "missing" apart from "already-visible" by testing it for null.
        if (!_session.LayerMasks.TryGetValue(layerKey, out PainterLayerMask? oldMask) || oldMask.IsFullyVisible)
        {
            PainterDebug.Write($"[Painter][LayerMask][Reset][Skip] key={layerKey} reason={(oldMask == null ? "missing" : "already-visible")}");
            return;
        }

        Int32Rect fullRect = new(0, 0, oldMask.Width, oldMask.Height);
        // The old pixels must be copied before WritePixels overwrites them, because the committed
        // change stores both the before and after buffers.
        byte[] oldPixels = oldMask.CopyPixels(fullRect);
        // The new buffer has exactly the old buffer's length, so it matches the full rectangle
        // whatever the mask's bytes per pixel are.
        byte[] newPixels = new byte[oldPixels.Length];
        Array.Fill(newPixels, (byte)255);

        oldMask.WritePixels(fullRect, newPixels, true);
        CommitLayerMaskPixels(
            layerKey,
            [new BitmapPixelChange(fullRect, oldPixels, newPixels)],
            "Reset mask");
        // Pixels are written and committed first, then masks are reapplied, previews refreshed and
        // the drawing marked dirty; LoadLayerMaskFromFile uses the same order.
        ApplyLayerMasks();
        RefreshSingleLayerMaskPreviews(layer);
        MarkDrawingDirty();
        PainterDebug.Write($"[Painter][LayerMask][Reset] key={layerKey} size={oldMask.Width}x{oldMask.Height}");
    }

    /// <summary>
    /// IsMaskSelected is only written when it is false, then the layer becomes the shown mask and
    /// the overlay is rebuilt at once.
    /// </summary>
    private void ShowLayerMask(PainterLayerItem layer)
    {
        if (!layer.IsMaskSelected)
        {
            layer.IsMaskSelected = true;
        }

        _shownLayerMask = layer;
        RefreshShownLayerMaskDisplay();
    }

    /// <summary>
    /// Sizes, positions and stacks LayerMaskDisplay over _shownLayerMask. If that layer is no
    /// longer in PainterLayers or has lost its mask, the overlay is hidden instead. Image layers
    /// get the image's own size and canvas offset; every other layer kind covers the full painter
    /// bitmap.
    /// </summary>
    private void RefreshShownLayerMaskDisplay()
    {
        if (_shownLayerMask == null)
        {
            return;
        }

        if (!PainterLayers.Contains(_shownLayerMask) || !_shownLayerMask.HasMask)
        {
            HideShownLayerMask();
            return;
        }

        PainterLayerMask mask = GetOrCreateLayerMask(_shownLayerMask);
        LayerMaskDisplay.Source = mask.DisplayBitmap;
        // The transform and origin are reset on every refresh, so an image layer's translation
        // does not carry over when a non-image layer is shown next.
        LayerMaskDisplay.RenderTransform = Transform.Identity;
        LayerMaskDisplay.RenderTransformOrigin = new Point(0, 0);

        if (_shownLayerMask.Kind == PainterLayerKind.Image &&
            _shownLayerMask.Target is ImageItem image)
        {
            // A WPF Width left unset is NaN, and NaN > 0 is false, so the actual rendered width is
            // used instead; if that is also 0, Math.Max makes the width 1.
            LayerMaskDisplay.Width = Math.Max(1, image.Width > 0 ? image.Width : image.ActualWidth);
            LayerMaskDisplay.Height = Math.Max(1, image.Height > 0 ? image.Height : image.ActualHeight);
            LayerMaskDisplay.RenderTransform = new TranslateTransform(
                GetCanvasCoordinate(image, Canvas.LeftProperty),
                GetCanvasCoordinate(image, Canvas.TopProperty));
        }
        else
        {
            LayerMaskDisplay.Width = PainterBitmapWidth;
            LayerMaskDisplay.Height = PainterBitmapHeight;
        }

        // The layers are passed to the controller in reverse collection order, and the overlay key
        // is looked up in the resulting map.
        Dictionary<string, int> visualZIndexes = PainterLayerController.GetLayerVisualZIndexes(PainterLayers.Reverse().ToArray());
        string overlayLayerKey = GetLayerIdentity(_shownLayerMask);
        // The overlay host stacks one above its source layer; for example, a source z-index of 4
        // puts the host at 5. If the key is not in the map, the host gets 1.
        Panel.SetZIndex(LayerMaskDisplayHost, visualZIndexes.TryGetValue(overlayLayerKey, out int sourceZ) ? sourceZ + 1 : 1);
        LayerMaskDisplay.Visibility = Visibility.Visible;
        PainterDebug.Write($"[Painter][LayerMask][Show] key={overlayLayerKey} size={mask.Width}x{mask.Height}");
    }

    /// <summary>
    /// Clearing Source as well as collapsing the display drops the overlay's reference to the mask
    /// bitmap.
    /// </summary>
    private void HideShownLayerMask()
    {
        _shownLayerMask = null;
        LayerMaskDisplay.Visibility = Visibility.Collapsed;
        LayerMaskDisplay.Source = null;
    }

    /// <summary>
    /// Canvas.Left and Canvas.Top default to NaN when unset; those values become 0 so the translate
    /// transform stays finite.
    /// </summary>
    private static double GetCanvasCoordinate(UIElement element, DependencyProperty property)
    {
        var value = (double)element.GetValue(property);
        return double.IsNaN(value) ? 0 : value;
    }

    /// <summary>
    /// Asks the user for a mask file and does nothing when the dialog returns null. The file is
    /// loaded at the existing mask's width and height. Any exception from creating, loading or
    /// committing the mask is logged and shown as a caution message instead of propagating.
    /// </summary>
    private void LoadLayerMaskFromFile(PainterLayerItem layer)
    {
        string? filePath = _fileImportService.ShowMaskOpenDialog();
        if (filePath == null)
        {
            return;
        }

        try
        {
            PainterLayerMask mask = GetOrCreateLayerMask(layer);
            byte[] newPixels = _fileImportService.LoadMaskPixels(filePath, mask.Width, mask.Height);
            // The current pixels are copied before ReplacePixels, both for the equality check and
            // for the history change.
            byte[] oldPixels = mask.CopyPixels();

            // If the loaded bytes are identical to the current ones, the method returns before
            // committing, so an unchanged mask adds no history entry and leaves the dirty flag
            // alone.
            if (oldPixels.AsSpan().SequenceEqual(newPixels))
            {
                return;
            }

            string layerKey = GetLayerIdentity(layer);
            Int32Rect fullRect = new(0, 0, mask.Width, mask.Height);
            mask.ReplacePixels(newPixels, true);
            CommitLayerMaskPixels(
                layerKey,
                [new BitmapPixelChange(fullRect, oldPixels, newPixels)],
                "Load mask");
            ApplyLayerMasks();
            RefreshSingleLayerMaskPreviews(layer);
            MarkDrawingDirty();
            PainterDebug.Write($"[Painter][LayerMask][Load] key={layerKey} size={mask.Width}x{mask.Height} file={Path.GetFileName(filePath)}");
        }
        catch (Exception ex)
        {
            PainterDebug.Write($"[Painter][LayerMask][Load][Error] file={filePath} error={ex}");
            _snackbarService.Caution("Layer mask", "The selected PNG or JPG file could not be loaded.");
        }
    }

    /// <summary>
    /// Performs two independent invalidations for one mask key. Any shape mask stored under the key
    /// has its combined cache dropped. Only keys of the form "drawing:&lt;int&gt;" then reach a
    /// drawing layer: "drawing:7" parses to 7, and the layer with Id 7 has its render cache
    /// invalidated.
    /// </summary>
    private void InvalidateLayerMaskRenderCache(string maskKey)
    {
        bool shapeCombinedInvalidated = false;
        if (_session.ShapeMasks.TryGetValue(maskKey, out PainterShapeMask? shapeMask))
        {
            shapeMask.InvalidateCombinedMaskCache();
            shapeCombinedInvalidated = true;
        }

        // The prefix test is ordinal. Both a different prefix and a non-numeric remainder, such as
        // "drawing:x", end here with a skip log.
        if (!maskKey.StartsWith("drawing:", StringComparison.Ordinal) ||
            !int.TryParse(maskKey["drawing:".Length..], out int drawingLayerId))
        {
            PainterDebug.Write($"[Painter][LayerMask][InvalidateCache][Skip] key={maskKey} reason=not-drawing-layer shapeCombinedInvalidated={shapeCombinedInvalidated}");
            return;
        }

        PainterDrawingLayer? drawingLayer = _session.DrawingLayers.FirstOrDefault(item => item.Id == drawingLayerId);
        PainterDebug.Write(
            $"[Painter][LayerMask][InvalidateCache] key={maskKey} found={drawingLayer != null} shapeCombinedInvalidated={shapeCombinedInvalidated} fullBefore={drawingLayer?.FullBitmap != null} thumbBefore={drawingLayer?.ThumbnailPreview != null} active={drawingLayer == _session.ActiveDrawingLayer} strokes={drawingLayer?.Strokes.Count.ToString() ?? "null"} hasPixels={drawingLayer?.Pixels != null}");

        // When no layer has the parsed Id, FirstOrDefault gives null and the null-conditional call
        // does nothing; the logs still record found=false.
        drawingLayer?.InvalidateRenderCache();
        PainterDebug.Write($"[Painter][LayerMask][InvalidateCache][After] key={maskKey} fullAfter={drawingLayer?.FullBitmap != null} thumbAfter={drawingLayer?.ThumbnailPreview != null}");
    }

    /// <summary>
    /// Converts Stopwatch ticks to milliseconds; for example, 25,000 ticks at a frequency of
    /// 10,000,000 gives 2.5 ms.
    /// </summary>
    private static double TicksToMilliseconds(long ticks)
        => ticks * 1000.0 / System.Diagnostics.Stopwatch.Frequency;

    /// <summary>
    /// Wraps the before and after layer-order snapshots in a LayerOrderCommand and commits it
    /// through the shared history path.
    /// </summary>
    private void CommitLayerOrderChanged(LayerOrderSnapshot before, LayerOrderSnapshot after)
        => CommitHistoryCommand(new LayerOrderCommand(before, after));

    /// <summary>
    /// This member and the following ones up to ResetDrawingSurface forward unchanged to
    /// _historyWorkflow, where their behaviour lives.
    /// </summary>
    private void SwitchDrawingSource(string? drawingKey)
        => _historyWorkflow.SwitchDrawingSource(drawingKey);

    private void RestoreActiveDrawing()
        => _historyWorkflow.RestoreActiveDrawing();

    private void SaveActiveDrawing()
        => _historyWorkflow.SaveActiveDrawing();

    private void ScheduleActiveDrawingSave()
        => _historyWorkflow.ScheduleActiveDrawingSave();

    private PainterSnapshot CaptureSnapshot()
        => _historyWorkflow.CaptureSnapshot();

    private void RestoreSnapshot(PainterSnapshot snapshot)
        => _historyWorkflow.RestoreSnapshot(snapshot);

    private void ResetDrawingSurface()
        => _historyWorkflow.ResetDrawingSurface();

    /// <summary>
    /// Empties the scene before another drawing source loads. Pending interactions are cancelled
    /// first, then strokes, pixels and dynamic canvas children are cleared, then view properties
    /// return to their defaults, and finally dependent state is recomputed and a layer-preview
    /// rebuild is scheduled. The counts taken at the start feed only the begin log.
    /// </summary>
    private void ResetDrawingSceneForSourceSwitch(string? drawingKey)
    {
        int imageChildren = ImageCanvas?.Children.Count ?? 0;
        int imageItems = ImageCanvas?.Children.OfType<ImageItem>().Count() ?? 0;
        int drawingVisuals = ImageCanvas?.Children.OfType<Image>().Count(image => image.Tag is PainterDrawingLayer) ?? 0;
        // Run visuals are recognised by the tag type's name string, not by a type test.
        int drawingRunVisuals = ImageCanvas?.Children.OfType<Image>().Count(image => image.Tag?.GetType().Name == "DrawingLayerRunVisualTag") ?? 0;
        PainterDebug.Write($"[Painter][SessionReset][Begin] key={drawingKey ?? "null"} sourceImage={_sourceImageItem?.GetHashCode().ToString() ?? "null"} layers={PainterLayers.Count} drawingLayers={_session.DrawingLayers.Count} imageChildren={imageChildren} imageItems={imageItems} drawingVisuals={drawingVisuals} drawingRunVisuals={drawingRunVisuals} inkStrokes={Ink.Strokes.Count} inkVisibility={Ink.Visibility}");

        CancelInkPreviewDrawing();
        CancelPendingArrowText();
        CancelInkStrokeMove();
        CleanupAiGeneration();
        ClearActiveMarqueVisuals();
        ClearPendingMarqueVisuals();
        _lassoMarquePoints.Clear();
        _rectangleMarqueStart = null;

        // Strokes are cleared directly and layer pixels are cleared without history, so the reset
        // itself leaves nothing to undo.
        Ink.Strokes.Clear();
        ClearLayerPixelsWithoutHistory();
        ClearDynamicImageCanvasChildren();
        DrawingLayersCanvas?.Children.Clear();
        AnnotationCanvas?.Children.Clear();
        MarqueCanvas?.Children.Clear();
        SnapGuideCanvas?.Children.Clear();
        ResetSoftBrushPreview();

        // SetCurrentValue changes each value while keeping any binding or style set on the
        // property.
        SetCurrentValue(SelectedBitmapProperty, null);
        SetCurrentValue(IsSelectedAreaActiveProperty, false);
        SetCurrentValue(HasUnsavedDrawingProperty, false);
        SetCurrentValue(IsDrawingInputSurfaceVisibleProperty, true);
        SetCurrentValue(IsSoftBrushLayerVisibleProperty, true);
        Ink.Visibility = Visibility.Visible;
        Ink.Opacity = 1;
        SoftBrushLayer.Visibility = Visibility.Visible;
        SoftBrushLayer.Opacity = 1;
        // This call also hides the mask overlay, so _shownLayerMask is null once the reset
        // finishes.
        ClearPainterLayerItems();
        UpdateLayerMaskEditingState();
        UpdateInstruction();
        UpdateDrawingGenerationState();
        PublishRenderDrawingCallback();
        ScheduleLayerPreviewsRefresh(rebuildLayers: true);
        PainterDebug.Write($"[Painter][SessionReset][End] key={drawingKey ?? "null"} layers={PainterLayers.Count} drawingLayers={_session.DrawingLayers.Count} imageChildren={ImageCanvas?.Children.Count ?? 0} imageItems={ImageCanvas?.Children.OfType<ImageItem>().Count() ?? 0} drawingVisuals={ImageCanvas?.Children.OfType<Image>().Count(image => image.Tag is PainterDrawingLayer) ?? 0} inkStrokes={Ink.Strokes.Count} inkVisibility={Ink.Visibility}");
    }

    /// <summary>
    /// The overlay is hidden before the items go. Each item's PropertyChanged handler is detached
    /// so removed items stop calling back into the view. _isRebuildingPainterLayers is true during
    /// the Clear and is reset in finally even if the Clear throws.
    /// </summary>
    private void ClearPainterLayerItems()
    {
        HideShownLayerMask();
        _isRebuildingPainterLayers = true;
        try
        {
            foreach (PainterLayerItem item in PainterLayers)
            {
                item.PropertyChanged -= PainterLayer_PropertyChanged;
            }

            PainterLayers.Clear();
        }
        finally
        {
            _isRebuildingPainterLayers = false;
        }
    }

    /// <summary>
    /// Puts the soft-brush adjustment preview back on its canvas if it is missing, then collapses
    /// it at the origin with zero size and no fill. The Contains check matters because WPF throws
    /// when an element that already has a parent is added again.
    /// </summary>
    private void ResetSoftBrushPreview()
    {
        if (!SoftBrushPreviewCanvas.Children.Contains(SoftBrushAdjustmentPreview))
        {
            SoftBrushPreviewCanvas.Children.Add(SoftBrushAdjustmentPreview);
        }

        SoftBrushAdjustmentPreview.Visibility = Visibility.Collapsed;
        SoftBrushAdjustmentPreview.Width = 0;
        SoftBrushAdjustmentPreview.Height = 0;
        SoftBrushAdjustmentPreview.Fill = null;
        Canvas.SetLeft(SoftBrushAdjustmentPreview, 0);
        Canvas.SetTop(SoftBrushAdjustmentPreview, 0);
    }

    private void ClearDynamicImageCanvasChildren()
    {
        if (ImageCanvas == null)
        {
            return;
        }

        // The loop runs backward so RemoveAt does not shift the indices still to be visited. Only
        // image items, drawing-layer images and run visuals are removed; all other children stay.
        for (int i = ImageCanvas.Children.Count - 1; i >= 0; i--)
        {
            UIElement child = ImageCanvas.Children[i];
            if (child is ImageItem ||
                child is Image { Tag: PainterDrawingLayer } ||
                child is Image { Tag: { } tag } &&
                tag.GetType().Name == "DrawingLayerRunVisualTag")
            {
                ImageCanvas.Children.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Each stroke is cloned, so later ink edits do not change the Stroke objects in the collection
    /// passed in.
    /// </summary>
    internal void RestoreInkStrokes(StrokeCollection strokes)
    {
        Ink.Strokes.Clear();
        foreach (Stroke stroke in strokes)
        {
            Ink.Strokes.Add(stroke.Clone());
        }
    }

    private ImageSnapshot CaptureImageSnapshot(ImageItem image)
        => _imageWorkflow.CaptureSnapshot(image);

    private ArrowTextSnapshot CaptureArrowTextSnapshot(ArrowTextItem item)
        => GetArrowTextController().CaptureSnapshot(item);

    /// <summary>
    /// Masks are reapplied after the restore, because a restored image would otherwise show without
    /// its layer mask.
    /// </summary>
    internal void RestoreImage(ImageSnapshot snapshot)
    {
        _imageWorkflow.RestoreImage(snapshot);
        ApplyLayerMasks();
    }

    internal void RestoreImages(IReadOnlyList<ImageSnapshot> snapshots)
    {
        _imageWorkflow.RestoreImages(snapshots);
        ApplyLayerMasks();
    }

    /// <summary>
    /// The cached annotation thumbnail is dropped before the restore, because it would no longer
    /// match the restored arrow texts.
    /// </summary>
    internal void RestoreArrowText(ArrowTextSnapshot snapshot)
    {
        InvalidateAnnotationLayerPreview();
        GetArrowTextController().Restore(snapshot, CreateArrowTextContext());
    }

    internal void RestoreArrowTexts(IReadOnlyList<ArrowTextSnapshot> snapshots)
    {
        InvalidateAnnotationLayerPreview();
        GetArrowTextController().Restore(snapshots, CreateArrowTextContext());
    }

    private void InvalidateAnnotationLayerPreview()
    {
        _session.AnnotationLayerThumbnailPreview = null;
    }

    private void RestoreDrawingLayers(IReadOnlyList<DrawingLayerSnapshot> snapshots, int activeLayerId)
        => _layerController.RestoreDrawingLayers(snapshots, activeLayerId, CreateDrawingLayerContext());

    private void RestoreLayerStates(IReadOnlyList<DrawingLayerSnapshot> snapshots)
        => _layerController.RestoreLayerStates(snapshots);

    private bool HasLayerPixels()
        => _softBrushSurface.HasPixels;

    /// <summary>
    /// Both the Ink preview drag events and the ImageCanvas drag events go to the same image
    /// workflow handlers.
    /// </summary>
    private void Ink_PreviewDragEnter(object sender, DragEventArgs e)
        => _imageWorkflow.HandleDragEnterOrOver(e);

    private void Ink_PreviewDragOver(object sender, DragEventArgs e)
        => _imageWorkflow.HandleDragEnterOrOver(e);

    private void Ink_PreviewDrop(object sender, DragEventArgs e)
        => _imageWorkflow.HandleDrop(e);

    private void ImageCanvas_DragEnter(object sender, DragEventArgs e)
        => _imageWorkflow.HandleDragEnterOrOver(e);

    private void ImageCanvas_DragOver(object sender, DragEventArgs e)
        => _imageWorkflow.HandleDragEnterOrOver(e);

    private void ImageCanvas_Drop(object sender, DragEventArgs e)
        => _imageWorkflow.HandleDrop(e);

    /// <summary>
    /// With an ink drawing tool selected, the ink input surface is shown before the image workflow
    /// handles the click.
    /// </summary>
    private void ImageCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (Tool.IsInkDrawingTool())
        {
            PainterDebug.Write($"[Painter][InkLayer][ImageCanvasFallback][ShowInputSurface] tool={Tool} handled={e.Handled}");
            ApplyInkDrawingInputSurfaceState(Tool);
        }

        _imageWorkflow.HandleImageCanvasLeftButtonDown(e);
    }

    /// <summary>
    /// Starts an ink stroke move only with the Move tool, only when no earlier handler took the
    /// event, and only when the clicked element is not stacked above the ink.
    /// </summary>
    private void ImageCanvas_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (Tool != DrawingTool.Move || e.Handled)
        {
            return;
        }

        DependencyObject? source = e.OriginalSource as DependencyObject;
        if (IsPointerSourceAboveInk(source))
        {
            return;
        }

        BeginInkStrokeMove(e);
    }

    /// <summary>
    /// An image ancestor decides by its own z-index; for example, with Ink at 10 and the image at
    /// 12, the result is true. Otherwise an arrow text, or a source inside AnnotationCanvas, counts
    /// only if AnnotationCanvas is above the ink. A null source or null Ink gives false.
    /// </summary>
    private bool IsPointerSourceAboveInk(DependencyObject? source)
    {
        if (source == null || Ink == null)
        {
            return false;
        }

        int inkZIndex = Panel.GetZIndex(Ink);
        ImageItem? image = FindVisualAncestor<ImageItem>(source);
        if (image != null)
        {
            return Panel.GetZIndex(image) > inkZIndex;
        }

        return (FindVisualAncestor<ArrowTextItem>(source) != null ||
                FindVisualAncestor<Canvas>(source) == AnnotationCanvas) &&
               Panel.GetZIndex(AnnotationCanvas) > inkZIndex;
    }

    private bool TryHandleArrowTextPointerDown(MouseButtonEventArgs e)
        => GetArrowTextController().TryHandlePointerDown(e, Tool);

    /// <summary>
    /// Escape is tried in a fixed order: first removing a pending shape with the Shape tool, then
    /// deselecting the marquee. Any key that neither branch handles goes to the shortcut table.
    /// </summary>
    private void PainterView_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && Tool == DrawingTool.Shape && TryRemovePendingShape())
        {
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape && (Tool.IsMarqueTool() || IsSelectedAreaActive))
        {
            DeselectMarque(publishInactive: true);
            e.Handled = true;
            return;
        }

        PainterShortcuts.HandlePreviewKeyDown(e, CreatePainterShortcutContext());
    }

    /// <summary>
    /// Focus is not taken when the click came from a text input, so typing there keeps its focus.
    /// It is also skipped when the canvas is missing or not focusable.
    /// </summary>
    private void FocusPainterInput(DependencyObject? source)
    {
        if (IsTextInputSource(source) ||
            ImageCanvas == null ||
            !ImageCanvas.Focusable)
        {
            return;
        }

        ImageCanvas.Focus();
        Keyboard.Focus(ImageCanvas);
    }

    /// <summary>
    /// Walks up from the source, preferring the logical parent, and returns true at the first
    /// TextBox, TextBoxBase or PasswordBox.
    /// </summary>
    private static bool IsTextInputSource(DependencyObject? source)
    {
        for (DependencyObject? current = source;
             current != null;
             current = GetInputParent(current))
        {
            if (current is TextBox or System.Windows.Controls.Primitives.TextBoxBase or PasswordBox)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// VisualTreeHelper.GetParent throws InvalidOperationException for objects that are not
    /// visuals, such as a text Run; returning null then ends the walk.
    /// </summary>
    private static DependencyObject? GetInputParent(DependencyObject current)
    {
        if (current is FrameworkElement frameworkElement &&
            frameworkElement.Parent is { } parent)
        {
            return parent;
        }

        try
        {
            return System.Windows.Media.VisualTreeHelper.GetParent(current);
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Binds the shortcut handler to this view's Undo, Redo and the image workflow's
    /// delete-selected action.
    /// </summary>
    private PainterShortcutContext CreatePainterShortcutContext()
    {
        return new PainterShortcutContext(
            Undo,
            Redo,
            _imageWorkflow.DeleteSelectedImage);
    }

    public void ClearImages()
        => _imageWorkflow.ClearImages();

    private void ClearImagesWithoutHistory()
        => _imageWorkflow.ClearImagesWithoutHistory();

    private void SyncImageHitTesting()
        => _imageWorkflow.SyncHitTesting();

    /// <summary>
    /// Clears IsSelected on every ImageItem on the canvas except the given one. _selectedImage is
    /// set even if the image is not among the canvas children.
    /// </summary>
    internal void SelectOnlyImageItem(ImageItem image)
    {
        foreach (ImageItem item in ImageCanvas.Children.OfType<ImageItem>())
        {
            item.IsSelected = item == image;
        }

        _selectedImage = image;
    }
}
