/*
 * Keeps a painter's image layers on a WPF canvas: it imports images from drag and drop, the
 * clipboard and an open-file dialog, sizes and places them, snapshots and restores them for undo,
 * keeps the document's source image at the bottom of the stack, and computes snapped rectangles
 * for moved or resized images. Apart from the import service, state lives on the canvas children,
 * in the PainterSession (active drawing key, cached URI and bitmap, load cancellation source) or
 * behind the context objects and delegates passed in. Base images come from the session cache
 * through a deferred dispatcher call when the URI matches, or from LoadAndSetBaseImageAsync, which
 * cancels any earlier load first. Both paths recheck the current URI and active state on the UI
 * thread before applying a bitmap, so a stale result is dropped.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NorbeTo.Services.Clipboard;
using NorbeTo.UserControls.Painter.History.Commands;
using NorbeTo.Core.Utils;

namespace NorbeTo.UserControls.Painter.Application;

internal sealed class PainterImageController
{
    /// <summary>
    /// The controller's only field; HasImageData and ReadImages forward to it, and the drag
    /// handlers below go through those two.
    /// </summary>
    private readonly DataObjectImageImportService _dataObjectImageImportService;

    public PainterImageController(DataObjectImageImportService dataObjectImageImportService)
    {
        _dataObjectImageImportService = dataObjectImageImportService;
    }

    public bool HasImageData(IDataObject data) => _dataObjectImageImportService.HasImageData(data);

    public IReadOnlyCollection<ImageSource> ReadImages(IDataObject data) => _dataObjectImageImportService.ReadImages(data);

    public ImageSnapshot CaptureSnapshot(ImageItem image, Canvas imageCanvas)
    {
        // Index counts only ImageItem children placed before this image in Children, so other
        // element types don't shift it; for an image not on the canvas it equals the number of
        // ImageItems. Source prefers OriginalSource, and unset Canvas.Left or Top (NaN) is stored
        // as 0.
        return new ImageSnapshot(
            image,
            imageCanvas.Children.OfType<ImageItem>().TakeWhile(item => !ReferenceEquals(item, image)).Count(),
            image.OriginalSource ?? image.Source,
            image.LayerName,
            GetCanvasValue(image, Canvas.LeftProperty),
            GetCanvasValue(image, Canvas.TopProperty),
            image.Width,
            image.Height,
            image.MinImageSize,
            Panel.GetZIndex(image),
            image.IsSelected);
    }

    public ImageSnapshot[] CaptureSnapshots(Canvas imageCanvas)
    {
        // Snapshots come out in Children order; each capture rescans the canvas, so the cost grows
        // with the square of the image count.
        return imageCanvas.Children.OfType<ImageItem>().Select(image => CaptureSnapshot(image, imageCanvas)).ToArray();
    }

    public void RestoreImage(ImageSnapshot snapshot, ImageWorkflowContext context)
    {
        ImageItem image = snapshot.Item;
        // Adding only when absent lets a snapshot be restored onto a canvas that still holds the
        // item without duplicating it; a re-added item goes to the end of Children.
        if (!context.ImageCanvas.Children.Contains(image))
        {
            context.ImageCanvas.Children.Add(image);
        }

        // Source and OriginalSource both take the snapshot's source and any opacity mask is
        // dropped, so a restored image shows its unmasked source.
        image.Source = snapshot.Source;
        image.OriginalSource = snapshot.Source;
        image.LayerName = snapshot.LayerName;
        image.ImageOpacityMask = null;
        image.Width = snapshot.Width;
        image.Height = snapshot.Height;
        image.MinImageSize = snapshot.MinImageSize;
        image.IsSelected = snapshot.IsSelected;
        Canvas.SetLeft(image, snapshot.Left);
        Canvas.SetTop(image, snapshot.Top);
        Panel.SetZIndex(image, snapshot.ZIndex);

        // Only a selected snapshot touches the context's selection; restoring an unselected one
        // leaves the current selection as it is.
        if (snapshot.IsSelected)
        {
            context.SelectImage(image);
        }
    }

    public void RestoreImages(IReadOnlyList<ImageSnapshot> snapshots, ImageWorkflowContext context)
    {
        // Selection and source image are reset and every ImageItem removed first, so each restore
        // appends and the Index ordering rebuilds the captured stack order: for indexes 2, 0, 1
        // the items are added as 0, 1, 2. The source image is taken from the item's own
        // IsDocumentSource flag, and if several carry it the last one restored wins.
        context.SelectImage(null);
        context.SetSourceImage(null);
        ClearImageItems(context.ImageCanvas);

        foreach (ImageSnapshot snapshot in snapshots.OrderBy(snapshot => snapshot.Index))
        {
            RestoreImage(snapshot, context);
            if (snapshot.Item.IsDocumentSource)
            {
                context.SetSourceImage(snapshot.Item);
            }
        }

        // Runs once after all items are back, since restored items keep whatever hit-test state
        // they had when removed.
        context.SyncImageHitTesting();
    }

    public void SetDocumentSourceImage(BitmapSource? source, ImageDocumentSourceContext context)
    {
        // Without a canvas nothing is changed or logged.
        if (context.ImageCanvas == null)
        {
            return;
        }

        ImageItem? current = context.SourceImage();
        PainterDebug.Write(
            $"[Painter][SourceImage][Set][Begin] source={(source != null ? $"{source.PixelWidth}x{source.PixelHeight}" : "null")} existing={current?.GetHashCode().ToString() ?? "null"} imageChildren={context.ImageCanvas.Children.Count} imageItems={context.ImageCanvas.Children.OfType<ImageItem>().Count()}");
        // A null source removes the existing source item and drops the "source" layer mask; the
        // mask removal runs even when there was no source item.
        if (source == null)
        {
            if (current != null)
            {
                context.ImageCanvas.Children.Remove(current);
                context.SetSourceImage(null);
            }

            context.RemoveLayerMask("source");
            PainterDebug.Write($"[Painter][SourceImage][Set][End] source=null current=null imageChildren={context.ImageCanvas.Children.Count} imageItems={context.ImageCanvas.Children.OfType<ImageItem>().Count()}");
            return;
        }

        // A new source item is inserted at index 0 of Children, so snapshots give it Index 0; it
        // starts locked unless the context allows deleting the source.
        if (current == null)
        {
            current = new ImageItem
            {
                IsDocumentSource = true,
                IsLocked = !context.CanDeleteSourceImage,
                Focusable = true,
                MinImageSize = 24
            };
            context.ImageCanvas.Children.Insert(0, current);
            context.SetSourceImage(current);
        }

        // New or reused, the item is reset on every call: sized to the painter bitmap width and
        // height rather than the bitmap's own pixel size, placed at the origin with Z index 0,
        // unselected, mask cleared. The lock is reapplied here so a changed delete permission
        // takes effect on an existing item.
        current.OriginalSource = source;
        current.Source = source;
        current.ImageOpacityMask = null;
        current.Width = context.PainterBitmapWidth;
        current.Height = context.PainterBitmapHeight;
        current.IsLocked = !context.CanDeleteSourceImage;
        current.IsSelected = false;
        Canvas.SetLeft(current, 0);
        Canvas.SetTop(current, 0);
        Panel.SetZIndex(current, 0);
        // The new or reused item needs the same hit-test state as the other images for the current
        // tool.
        context.SyncImageHitTesting();
        PainterDebug.Write($"[Painter][SourceImage][Set][End] source={source.PixelWidth}x{source.PixelHeight} current={current.GetHashCode()} imageChildren={context.ImageCanvas.Children.Count} imageItems={context.ImageCanvas.Children.OfType<ImageItem>().Count()} z={Panel.GetZIndex(current)}");
    }


    /// <summary>
    /// With a null image the pixel size becomes 0x0 while the previously set DPI stays,
    /// SetDocumentSourceImage receives null, and the drawing is marked dirty instead of restored;
    /// the render callback and layer previews are refreshed in both cases.
    /// </summary>
    public void ApplyBaseImageChanged(BitmapSource? baseImage, ImageBaseImageChangedContext context)
    {
        context.SetOriginalBitmap(baseImage);

        if (baseImage != null)
        {
            context.SetPainterDpi(baseImage.DpiX, baseImage.DpiY);
            context.SetPainterPixelSize(baseImage.PixelWidth, baseImage.PixelHeight);
        }
        else
        {
            context.SetPainterPixelSize(0, 0);
        }

        context.ApplyPainterSurfaceSize();
        context.SetDocumentSourceImage(baseImage);
        context.UpdateViewScale();
        context.UpdateImageResolutionText();
        context.AutoSetBrushSizeForPainter();

        if (baseImage != null)
        {
            context.RestoreActiveDrawing();
        }
        else
        {
            context.MarkDrawingDirty();
        }

        context.PublishRenderDrawingCallback();
        context.RefreshLayerPreviews();
    }

    /// <summary>
    /// The drawing switches only when the URI really changed and the resolved key differs from the
    /// active one. With a drawing key of 42 the key stays "node:42" for any URI, so a URI change
    /// keeps the drawing but still clears a cache that belongs to the old URI. The active state is
    /// always reapplied.
    /// </summary>
    public void HandleSourceUriChanged(PainterSession session, object? drawingKey, Uri? oldUri, Uri? newUri, Action<string?> switchDrawingSource, Action applyActiveState)
    {
        string? cacheKey = ResolveDrawingCacheKey(drawingKey, newUri);
        if (!UriEquals(oldUri, newUri) && !StringComparer.OrdinalIgnoreCase.Equals(session.ActiveDrawingKey, cacheKey))
        {
            switchDrawingSource(cacheKey);
        }

        ClearCachedSourceIfChanged(session, newUri);
        applyActiveState();
    }

    /// <summary>
    /// Keys are compared ignoring case; an unchanged key returns without reapplying the active
    /// state.
    /// </summary>
    public void HandleDrawingKeyChanged(PainterSession session, object? drawingKey, Uri? sourceUri, Action<string?> switchDrawingSource, Action applyActiveState)
    {
        string? cacheKey = ResolveDrawingCacheKey(drawingKey, sourceUri);
        if (StringComparer.OrdinalIgnoreCase.Equals(session.ActiveDrawingKey, cacheKey))
        {
            return;
        }

        switchDrawingSource(cacheKey);
        applyActiveState();
    }

    /// <summary>
    /// Inactive: any pending load is cancelled before the drawing is saved, and the base image is
    /// cleared only when there is no URI, so an inactive painter with a URI keeps its image. Active
    /// without a URI clears the image; active with a URI uses the cache when it holds that URI,
    /// otherwise starts a load.
    /// </summary>
    public void ApplyActiveState(PainterSession session, ImageActiveStateContext context)
    {
        if (!context.IsActive)
        {
            CancelPendingLoad(session);
            context.SaveActiveDrawing();
            if (context.SourceUri == null)
            {
                context.SetBaseImage(null);
            }

            return;
        }

        if (context.SourceUri == null)
        {
            context.SetBaseImage(null);
            return;
        }

        if (session.CachedBitmap != null && UriEquals(session.CachedUri, context.SourceUri))
        {
            // Locals capture the URI and bitmap at scheduling time so the deferred callback can
            // tell whether either changed before it ran.
            Uri uri = context.SourceUri;
            BitmapSource cachedBitmap = session.CachedBitmap;
            // Deferred to Loaded priority; by then the painter may be inactive, show another URI,
            // or the cache may hold another bitmap, and each check below drops the update in that
            // case.
            context.Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    Uri? currentUri = context.CurrentSourceUri();
                    if (!context.IsCurrentActive())
                    {
                        return;
                    }

                    if (currentUri == null)
                    {
                        return;
                    }

                    if (!UriEquals(currentUri, uri))
                    {
                        return;
                    }

                    if (!ReferenceEquals(session.CachedBitmap, cachedBitmap))
                    {
                        return;
                    }

                    context.SetBaseImage(cachedBitmap);
                    context.PublishRenderDrawingCallback();
                }),
                System.Windows.Threading.DispatcherPriority.Loaded);
            return;
        }

        // The task is discarded; its own catch swallows load failures.
        _ = LoadAndSetBaseImageAsync(context.SourceUri, session, context);
    }

    /// <summary>
    /// Each call cancels the session's previous cancellation source and stores a new one, so an
    /// older load still running sees cancellation. ConfigureAwait(false) lets the continuation
    /// after decoding run off the UI thread, which is why the UI work goes through
    /// Dispatcher.InvokeAsync.
    /// </summary>
    public async System.Threading.Tasks.Task LoadAndSetBaseImageAsync(Uri uri, PainterSession session, ImageActiveStateContext context)
    {
        CancelPendingLoad(session);
        session.LoadCts = new CancellationTokenSource();
        CancellationToken token = session.LoadCts.Token;

        try
        {
            BitmapSource? decoded = await ImageProcessing.LoadBitmapFromUriAsync(uri, ct: token).ConfigureAwait(false);
            // A cancelled or failed decode leaves the cache untouched.
            if (token.IsCancellationRequested || decoded == null)
            {
                return;
            }

            // The cache is filled before the UI checks, so even if this result is not shown now, a
            // later ApplyActiveState for the same URI can take the cached branch.
            session.CachedUri = uri;
            session.CachedBitmap = decoded;

            await context.Dispatcher.InvokeAsync(
                () =>
                {
                    // Same rechecks as the cached branch except the bitmap identity check; the
                    // bitmap applied is read from the session at dispatch time rather than the
                    // local decoded value.
                    Uri? currentUri = context.CurrentSourceUri();
                    if (!context.IsCurrentActive())
                    {
                        return;
                    }

                    if (currentUri == null)
                    {
                        return;
                    }

                    if (!UriEquals(currentUri, uri))
                    {
                        return;
                    }

                    context.SetBaseImage(session.CachedBitmap);
                    context.PublishRenderDrawingCallback();
                },
                System.Windows.Threading.DispatcherPriority.Loaded);
        }
        catch
        {
            // Ignore canceled loads and decode failures; the current surface remains usable.
        }
    }

    /// <summary>
    /// A null source returns at once, so repeated calls do nothing; otherwise the source is
    /// cancelled, disposed and cleared, with exceptions from either step ignored.
    /// </summary>
    public void CancelPendingLoad(PainterSession session)
    {
        if (session.LoadCts == null)
        {
            return;
        }

        try
        {
            session.LoadCts.Cancel();
        }
        catch
        {
            // Ignore cancellation races.
        }

        try
        {
            session.LoadCts.Dispose();
        }
        catch
        {
            // Ignore dispose races.
        }

        session.LoadCts = null;
    }

    /// <summary>
    /// The cache survives only for the same URI; two nulls count as equal.
    /// </summary>
    public void ClearCachedSourceIfChanged(PainterSession session, Uri? sourceUri)
    {
        if (UriEquals(session.CachedUri, sourceUri))
        {
            return;
        }

        session.CachedUri = null;
        session.CachedBitmap = null;
    }

    /// <summary>
    /// A non-blank drawing key wins and gets a "node:" prefix, so key 42 gives "node:42" and cannot
    /// collide with a URI key; otherwise the URI's absolute form is used, and with neither the
    /// result is null.
    /// </summary>
    public static string? ResolveDrawingCacheKey(object? drawingKey, Uri? sourceUri)
    {
        string? keyText = drawingKey?.ToString();
        if (!string.IsNullOrWhiteSpace(keyText))
        {
            return $"node:{keyText}";
        }

        return sourceUri?.AbsoluteUri;
    }

    public static bool UriEquals(Uri? a, Uri? b)
    {
        if (a == null && b == null)
        {
            return true;
        }

        if (a == null || b == null)
        {
            return false;
        }

        return Uri.Compare(a, b, UriComponents.AbsoluteUri, UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) == 0;
    }

    public void HandleDragEnterOrOver(DragEventArgs e)
    {
        // Copy is offered only for data the import service recognises; the event is always marked
        // handled.
        e.Effects = HasImageData(e.Data)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    public void HandleDrop(DragEventArgs e, ImageWorkflowContext context)
    {
        // Drop coordinates are taken relative to the image canvas; the drawing is marked dirty
        // even if no images were read.
        Point dropPoint = e.GetPosition(context.ImageCanvas);
        IReadOnlyCollection<ImageSource> images = ReadImages(e.Data);
        context.AddImages(images, dropPoint);
        e.Handled = true;
        context.MarkDrawingDirty();
    }

    /// <summary>
    /// A press inside an ImageItem, found by walking up the visual tree from the original source,
    /// is left to the handler that CreateImage attaches to the item. Otherwise an arrow text item
    /// may claim it; if none does, every image is deselected and the canvas takes focus.
    /// </summary>
    public void HandleImageCanvasLeftButtonDown(MouseButtonEventArgs e, ImageCanvasPointerContext context)
    {
        PainterDebug.Write(
            $"[Painter][ImageDebug] ImageCanvas LMB down original={e.OriginalSource?.GetType().Name} handled={e.Handled} tool={context.Tool} isMove={context.IsMoveMode} ImageCanvasHit={context.ImageCanvas.IsHitTestVisible} ImageCanvasZ={Panel.GetZIndex(context.ImageCanvas)} inkHit={context.Ink?.IsHitTestVisible} inkZ={Panel.GetZIndex(context.Ink)} annotationHit={context.AnnotationCanvas?.IsHitTestVisible} annotationZ={Panel.GetZIndex(context.AnnotationCanvas)} imageCount={context.ImageCanvas.Children.Count}");
        for (DependencyObject? source = e.OriginalSource as DependencyObject; source != null; source = VisualTreeHelper.GetParent(source))
        {
            if (source is ImageItem hitImage)
            {
                PainterDebug.Write($"[Painter][ImageDebug] ImageCanvas sees ImageItem in source path image={hitImage.GetHashCode()} selected={hitImage.IsSelected} z={Panel.GetZIndex(hitImage)}");
                return;
            }
        }

        if (context.TryHandleArrowTextPointerDown(e))
        {
            return;
        }

        PainterDebug.Write("[Painter][ImageDebug] ImageCanvas source path has no ImageItem; clearing image selection");
        foreach (ImageItem child in context.ImageCanvas.Children.OfType<ImageItem>())
        {
            child.IsSelected = false;
        }

        context.SelectImage(null);
        context.ImageCanvas.Focus();
    }

    public void ClearImages(ImageWorkflowContext context)
    {
        // Capture comes before clearing so the history entry can bring back every image, the
        // source image included.
        ImageSnapshot[] before = CaptureSnapshots(context.ImageCanvas);
        context.SelectImage(null);
        context.SetSourceImage(null);
        ClearImageItems(context.ImageCanvas);
        context.CommitImagesReplaced(before, Array.Empty<ImageSnapshot>(), "Clear images");
    }

    public void ClearImagesWithoutHistory(ImageWorkflowContext context)
    {
        // Only the selection is reset here; the context's source image is not cleared and no
        // history entry is made.
        context.SelectImage(null);
        ClearImageItems(context.ImageCanvas);
    }

    public bool DeleteSelectedImage(ImageWorkflowContext context)
    {
        ImageItem? selected = context.SelectedImage();
        // Locked images, such as a source image that may not be deleted, are refused and report
        // false.
        if (selected == null || selected.IsLocked)
        {
            return false;
        }

        RemoveImage(selected, context);
        return true;
    }

    public void RemoveImage(ImageItem image, ImageWorkflowContext context)
    {
        // RemoveImage itself does not check the lock. The before snapshot is taken while the image
        // is still present and the after snapshot once it is gone and the source and selection
        // references are cleared.
        ImageSnapshot[] before = CaptureSnapshots(context.ImageCanvas);
        context.ImageCanvas.Children.Remove(image);
        if (image.IsDocumentSource)
        {
            context.SetSourceImage(null);
        }

        if (ReferenceEquals(context.SelectedImage(), image))
        {
            context.SelectImage(null);
        }

        context.CommitImagesReplaced(before, CaptureSnapshots(context.ImageCanvas), "Remove image");
    }

    public void PasteImages(ImageWorkflowContext context)
    {
        try
        {
            // The position is resolved before the clipboard is read: the mouse position if it is
            // over the image canvas, otherwise the canvas centre.
            Point positionInSurface = ResolvePastePosition(context.ImageCanvas);

            // A failed read shows the reader's message or a default one and stops before anything
            // is added.
            ClipboardImagePasteResult pasteResult = context.ReadClipboardImages();
            if (!pasteResult.IsSuccess)
            {
                context.ShowError("Paste image", pasteResult.ErrorMessage ?? "Clipboard does not contain a supported image.");
                return;
            }

            // Images are added without an undo entry under the "pasted" label, and the returned
            // last image becomes the selected layer. Any exception on this path is reported as a
            // generic paste error.
            ImageItem pasted = context.AddImagesWithoutHistory(
                pasteResult.Images.Select(image => image.Bitmap).ToArray(),
                positionInSurface,
                "pasted");
            context.SelectAddedImageLayer(pasted);

            context.MarkDrawingDirty();
        }
        catch
        {
            context.ShowError("Paste image", "Cannot paste image from clipboard.");
        }
    }

    /// <summary>
    /// An empty collection does nothing, so the drawing is not marked dirty.
    /// </summary>
    public void AddImagesWithoutUndoHistory(IReadOnlyCollection<ImageSource> images, Point position, ImageWorkflowContext context)
    {
        if (images.Count == 0)
        {
            return;
        }

        ImageItem pasted = context.AddImagesWithoutHistory(images, position, "added");
        context.SelectAddedImageLayer(pasted);
        context.MarkDrawingDirty();
    }

    /// <summary>
    /// A null result means the dialog returned nothing and exits quietly; an empty one means none
    /// of the chosen files loaded and shows an error.
    /// </summary>
    public void AddImagesFromDialog(ImageDialogImportContext context)
    {
        IReadOnlyCollection<ImageSource>? images = context.ShowImageOpenDialog();
        if (images == null)
        {
            return;
        }

        if (images.Count == 0)
        {
            context.ShowError("Add image", "Cannot load the selected image files.");
            return;
        }

        // Images go to the centre of the canvas's rendered size.
        context.AddImages(
            images,
            new Point(context.ImageCanvas.ActualWidth / 2, context.ImageCanvas.ActualHeight / 2));
    }

    /// <summary>
    /// Children are copied to an array first, since removing while enumerating the live collection
    /// would break the loop. Only ImageItem children are removed.
    /// </summary>
    public void ClearImageItems(Canvas imageCanvas)
    {
        foreach (ImageItem image in imageCanvas.Children.OfType<ImageItem>().ToArray())
        {
            imageCanvas.Children.Remove(image);
        }

    }

    /// <summary>
    /// The canvas itself always takes hits; its images take them only in move mode.
    /// </summary>
    public void SyncImageHitTesting(Canvas imageCanvas, bool isMoveMode)
    {
        if (imageCanvas == null)
        {
            return;
        }

        imageCanvas.IsHitTestVisible = true;
        foreach (ImageItem image in imageCanvas.Children.OfType<ImageItem>())
        {
            image.IsHitTestVisible = isMoveMode;
        }
    }

    /// <summary>
    /// Images go through the locked-range rule. Arrow text items are raised above the highest arrow
    /// text item on the annotation canvas; any other element above the highest ImageItem on the
    /// image canvas. The maximum starts at 0, so the result is at least 1, and when the element is
    /// on that canvas its own Z index is counted, so each call raises it again.
    /// </summary>
    public void BringToFront(UIElement element, Canvas imageCanvas, Canvas annotationCanvas)
    {
        if (element == null)
        {
            return;
        }

        if (element is ImageItem image)
        {
            BringImageToFrontWithinUnlockedRange(image, imageCanvas);
            return;
        }

        int maxZIndex = 0;
        Canvas targetCanvas = element is ArrowTextItem
            ? annotationCanvas
            : imageCanvas;

        foreach (UIElement child in targetCanvas.Children)
        {
            if (!ReferenceEquals(targetCanvas, imageCanvas) || child is ImageItem)
            {
                if (ReferenceEquals(targetCanvas, annotationCanvas) && child is not ArrowTextItem)
                {
                    continue;
                }

                maxZIndex = Math.Max(maxZIndex, Panel.GetZIndex(child));
            }
        }

        Panel.SetZIndex(element, maxZIndex + 1);
    }

    /// <summary>
    /// Raises an unlocked image one above the highest unlocked image, but never to or past the
    /// lowest locked image above it. Example: image at 2, unlocked images at 3 and 5, locked at 4:
    /// the ceiling is 4, the highest unlocked below it is 3, the target 4 reaches the ceiling, so
    /// nothing moves. With an image at 1, an unlocked one at 2 and a locked one at 5, the image
    /// moves to 3.
    /// </summary>
    private static void BringImageToFrontWithinUnlockedRange(ImageItem image, Canvas imageCanvas)
    {
        if (image.IsLocked)
        {
            return;
        }

        int currentZIndex = Panel.GetZIndex(image);
        // int.MaxValue stands for no locked image above.
        int lockedCeiling = int.MaxValue;
        foreach (ImageItem child in imageCanvas.Children.OfType<ImageItem>())
        {
            if (!child.IsLocked || ReferenceEquals(child, image))
            {
                continue;
            }

            int childZIndex = Panel.GetZIndex(child);
            if (childZIndex > currentZIndex)
            {
                lockedCeiling = Math.Min(lockedCeiling, childZIndex);
            }
        }

        int unlockedMaxZIndex = currentZIndex;
        foreach (ImageItem child in imageCanvas.Children.OfType<ImageItem>())
        {
            if (child.IsLocked && !ReferenceEquals(child, image))
            {
                continue;
            }

            int childZIndex = Panel.GetZIndex(child);
            if (childZIndex < lockedCeiling)
            {
                unlockedMaxZIndex = Math.Max(unlockedMaxZIndex, childZIndex);
            }
        }

        int targetZIndex = unlockedMaxZIndex + 1;
        if (targetZIndex >= lockedCeiling)
        {
            return;
        }

        Panel.SetZIndex(image, targetZIndex);
    }

    public ImageItem AddImages(
        IReadOnlyCollection<ImageSource> images,
        Point position,
        bool hasBaseImage,
        Canvas imageCanvas,
        Func<ImageSource, Point, ImageItem> createImage,
        Action syncHitTesting,
        Action<UIElement> bringToFront,
        Action<double> autoSetBrushSizeByShorterSide,
        Action<DrawingTool> setToolbarTool,
        Action<ImageItem?> selectImage,
        string debugAction)
    {
        // Empty input returns null despite the non-nullable return type.
        if (images.Count == 0)
        {
            return null!;
        }

        // Each image is centred 20 units right and down from the previous one; three images at
        // (100, 100) are centred at 100, 120 and 140 on each axis.
        double dragOffset = 0;
        bool applyMoveMode = true;
        ImageItem lastImage = null!;
        foreach (ImageSource image in images)
        {
            ImageItem imageItem = createImage(
                image,
                new Point(position.X + dragOffset, position.Y + dragOffset));
            imageCanvas.Children.Add(imageItem);
            syncHitTesting();
            bringToFront(imageItem);
            lastImage = imageItem;

            // Selection moves to each new image in turn, so the last one ends selected and is the
            // one returned.
            foreach (ImageItem child in imageCanvas.Children.OfType<ImageItem>())
            {
                child.IsSelected = false;
            }

            imageItem.IsSelected = true;
            selectImage(imageItem);
            PainterDebug.Write($"[Painter][ImageDebug] image {debugAction} image={imageItem.GetHashCode()} left={Canvas.GetLeft(imageItem):0.##} top={Canvas.GetTop(imageItem):0.##} width={imageItem.Width:0.##} height={imageItem.Height:0.##} z={Panel.GetZIndex(imageItem)} canvasZ={Panel.GetZIndex(imageCanvas)}");

            // Only the first image of a batch sets the brush from its shorter side (when there is
            // no base image), switches to the Move tool and focuses the canvas.
            if (applyMoveMode)
            {
                if (!hasBaseImage)
                {
                    double shortEdge = Math.Min(imageItem.Width, imageItem.Height);
                    autoSetBrushSizeByShorterSide(shortEdge);
                }

                setToolbarTool(DrawingTool.Move);
                imageCanvas.Focus();
                applyMoveMode = false;
            }

            dragOffset += 20;
        }

        return lastImage;
    }

    /// <summary>
    /// Builds an unattached item fitted within half the painter size, or 200 by 200 when that size
    /// is unknown, keeping the source's aspect. Example: a 1000x500 bitmap on an 800x600 painter
    /// fits 400x300, scale min(0.4, 0.6) = 0.4, giving 400x200. Smaller sources scale up too: 50x50
    /// there becomes 300x300.
    /// </summary>
    public ImageItem CreateImage(
        ImageSource source,
        Point position,
        double painterPixelWidth,
        double painterPixelHeight,
        Canvas imageCanvas,
        Action<ImageItem?> selectImage,
        double? preferredWidth = null)
    {
        ImageItem image = new()
        {
            Source = source,
            OriginalSource = source,
            MinImageSize = 24,
            Focusable = true
        };

        // Non-bitmap sources are sized as if 200 by 100 pixels.
        double sourcePixelWidth = 200;
        double sourcePixelHeight = 100;
        if (source is BitmapSource bitmapSource)
        {
            sourcePixelWidth = Math.Max(1, bitmapSource.PixelWidth);
            sourcePixelHeight = Math.Max(1, bitmapSource.PixelHeight);

            // Preview with opacity mask needs a BGRA surface, otherwise alpha mask rendering can appear transparent.
            if (bitmapSource.Format != PixelFormats.Bgra32 && bitmapSource.Format != PixelFormats.Pbgra32)
            {
                try
                {
                    FormatConvertedBitmap converted = new FormatConvertedBitmap();
                    converted.BeginInit();
                    converted.Source = bitmapSource;
                    converted.DestinationFormat = PixelFormats.Bgra32;
                    converted.EndInit();
                    converted.Freeze();

                    image.Source = converted;
                    image.OriginalSource = converted;
                }
                catch
                {
                    // Fallback to original source if conversion fails.
                }
            }
        }

        double maxSourceWidth = 200;
        double maxSourceHeight = 200;
        if (painterPixelWidth > 0 && painterPixelHeight > 0)
        {
            maxSourceWidth = Math.Max(1, painterPixelWidth / 2.0);
            maxSourceHeight = Math.Max(1, painterPixelHeight / 2.0);
        }

        double scale = Math.Min(maxSourceWidth / sourcePixelWidth, maxSourceHeight / sourcePixelHeight);
        // Each side is clamped to MinImageSize on its own, so a very thin image can lose its
        // aspect ratio here.
        double width = Math.Max(image.MinImageSize, sourcePixelWidth * scale);
        double height = Math.Max(image.MinImageSize, sourcePixelHeight * scale);

        // A preferred width replaces both sides, the height follows the source aspect, and the
        // minimum size is not applied.
        if (preferredWidth.HasValue)
        {
            double sourceAspect = sourcePixelWidth / sourcePixelHeight;
            width = preferredWidth.Value;
            height = width / sourceAspect;
        }

        image.Width = width;
        image.Height = height;

        // The given position becomes the image's centre.
        Canvas.SetLeft(image, position.X - image.Width / 2);
        Canvas.SetTop(image, position.Y - image.Height / 2);

        // Registered with handledEventsToo set to true so selection still happens when an inner
        // element marks the press handled. The handler clears IsSelected on every image and passes
        // this one to selectImage, without setting its flag itself.
        image.AddHandler(
            UIElement.MouseLeftButtonDownEvent,
            new MouseButtonEventHandler((_, _) =>
            {
                foreach (ImageItem child in imageCanvas.Children.OfType<ImageItem>())
                {
                    child.IsSelected = false;
                }

                selectImage(image);
                imageCanvas.Focus();
            }),
            true);

        return image;
    }

    /// <summary>
    /// The proposed rectangle, with width and height clamped to at least 1, is only shifted, never
    /// resized. Guides are hidden first so old ones vanish even when snapping is off. Left, centre
    /// and right are matched against the surface's edges and centre and those of every other image,
    /// and likewise vertically. Example, threshold 8 on a 400-wide surface: left 95 and width 100
    /// give 95, 145, 195; 195 is 5 from the centre 200, so the image moves right by 5 and a
    /// vertical guide shows at 200.
    /// </summary>
    public Rect ApplyImageSnap(
        ImageItem image,
        Canvas imageCanvas,
        bool snap,
        bool hasPainterSurface,
        double painterPixelWidth,
        double painterPixelHeight,
        double threshold,
        double left,
        double top,
        double width,
        double height,
        Action hideSnapGuides,
        Action<double> showVerticalSnapGuide,
        Action<double> showHorizontalSnapGuide)
    {
        Rect adjusted = new(left, top, Math.Max(1, width), Math.Max(1, height));
        hideSnapGuides();

        if (!snap || !hasPainterSurface)
        {
            return adjusted;
        }

        List<double> xTargets = [0, painterPixelWidth / 2.0, painterPixelWidth];
        List<double> yTargets = [0, painterPixelHeight / 2.0, painterPixelHeight];
        foreach (ImageItem other in imageCanvas.Children.OfType<ImageItem>())
        {
            if (ReferenceEquals(other, image))
            {
                continue;
            }

            double otherLeft = GetCanvasLeft(other);
            double otherTop = GetCanvasTop(other);
            double otherWidth = Math.Max(1, other.Width);
            double otherHeight = Math.Max(1, other.Height);

            xTargets.Add(otherLeft);
            xTargets.Add(otherLeft + otherWidth / 2.0);
            xTargets.Add(otherLeft + otherWidth);

            yTargets.Add(otherTop);
            yTargets.Add(otherTop + otherHeight / 2.0);
            yTargets.Add(otherTop + otherHeight);
        }

        if (TryFindSnapDelta(
                [adjusted.Left, adjusted.Left + adjusted.Width / 2.0, adjusted.Right],
                xTargets,
                threshold,
                out double moveDeltaX,
                out double snappedX))
        {
            adjusted.X += moveDeltaX;
            showVerticalSnapGuide(snappedX);
        }

        if (TryFindSnapDelta(
                [adjusted.Top, adjusted.Top + adjusted.Height / 2.0, adjusted.Bottom],
                yTargets,
                threshold,
                out double moveDeltaY,
                out double snappedY))
        {
            adjusted.Y += moveDeltaY;
            showHorizontalSnapGuide(snappedY);
        }

        return adjusted;
    }

    /// <summary>
    /// xSign and ySign give the dragged edges: positive for right or bottom, negative for left or
    /// top, zero for an axis not being resized. Only edges are targets, no centres. A corner drag
    /// needs a positive aspect, width over height, and skips snapping otherwise.
    /// </summary>
    public Rect ApplyImageResizeSnap(
        ImageItem image,
        Canvas imageCanvas,
        bool snap,
        bool hasPainterSurface,
        double painterPixelWidth,
        double painterPixelHeight,
        double threshold,
        int xSign,
        int ySign,
        Point fixedCorner,
        double aspect,
        double left,
        double top,
        double width,
        double height,
        Action hideSnapGuides,
        Action<double> showVerticalSnapGuide,
        Action<double> showHorizontalSnapGuide)
    {
        Rect adjusted = new(left, top, Math.Max(1, width), Math.Max(1, height));
        hideSnapGuides();

        if (!snap || !hasPainterSurface || (xSign != 0 && ySign != 0 && aspect <= 0))
        {
            return adjusted;
        }

        List<double> xTargets = [0, painterPixelWidth];
        List<double> yTargets = [0, painterPixelHeight];
        foreach (ImageItem other in imageCanvas.Children.OfType<ImageItem>())
        {
            if (ReferenceEquals(other, image))
            {
                continue;
            }

            double otherLeft = GetCanvasLeft(other);
            double otherTop = GetCanvasTop(other);
            double otherWidth = Math.Max(1, other.Width);
            double otherHeight = Math.Max(1, other.Height);
            xTargets.Add(otherLeft);
            xTargets.Add(otherLeft + otherWidth);
            yTargets.Add(otherTop);
            yTargets.Add(otherTop + otherHeight);
        }

        // On each axis the moving edge is the one on the dragged side, opposite fixedCorner.
        double movingEdgeX = xSign > 0 ? adjusted.Right : adjusted.Left;
        double movingEdgeY = ySign > 0 ? adjusted.Bottom : adjusted.Top;
        double snappedX = 0;
        double snappedY = 0;
        double xDistance = double.MaxValue;
        double yDistance = double.MaxValue;
        // An axis that is not moving never snaps, and its distance stays at MaxValue.
        bool hasX = xSign != 0 && TryFindNearestSnap(movingEdgeX, xTargets, threshold, out snappedX, out xDistance);
        bool hasY = ySign != 0 && TryFindNearestSnap(movingEdgeY, yTargets, threshold, out snappedY, out yDistance);
        if (!hasX && !hasY)
        {
            return adjusted;
        }

        // With xSign zero hasX is false, so hasY must be true here and snappedY is valid; the
        // height runs from the fixed corner to the snapped edge, at least 1.
        if (xSign == 0)
        {
            double resizeHeight = Math.Max(1, ySign > 0 ? snappedY - fixedCorner.Y : fixedCorner.Y - snappedY);
            double resizeTop = ySign > 0 ? fixedCorner.Y : fixedCorner.Y - resizeHeight;
            showHorizontalSnapGuide(snappedY);
            return new Rect(adjusted.Left, resizeTop, adjusted.Width, resizeHeight);
        }

        // Mirror of the branch above for a horizontal-only resize.
        if (ySign == 0)
        {
            double resizeWidth = Math.Max(1, xSign > 0 ? snappedX - fixedCorner.X : fixedCorner.X - snappedX);
            double resizeLeft = xSign > 0 ? fixedCorner.X : fixedCorner.X - resizeWidth;
            showVerticalSnapGuide(snappedX);
            return new Rect(resizeLeft, adjusted.Top, resizeWidth, adjusted.Height);
        }

        // On a corner drag the closer snap wins, ties going to X, and the other side follows the
        // aspect. Example: fixed corner (100, 100), both signs positive, aspect 2, right edge 295
        // snapping to 300: width 200, height 100, rectangle (100, 100, 200, 100).
        if (hasX && (!hasY || xDistance <= yDistance))
        {
            double resizeWidth = Math.Max(1, xSign > 0 ? snappedX - fixedCorner.X : fixedCorner.X - snappedX);
            double resizeHeight = Math.Max(1, resizeWidth / aspect);
            double resizeLeft = xSign > 0 ? fixedCorner.X : fixedCorner.X - resizeWidth;
            double resizeTop = ySign > 0 ? fixedCorner.Y : fixedCorner.Y - resizeHeight;
            showVerticalSnapGuide(snappedX);
            return new Rect(resizeLeft, resizeTop, resizeWidth, resizeHeight);
        }

        // Reached when only Y snapped or Y was strictly closer; the width comes from the snapped
        // height times the aspect.
        double heightFromY = Math.Max(1, ySign > 0 ? snappedY - fixedCorner.Y : fixedCorner.Y - snappedY);
        double widthFromY = Math.Max(1, heightFromY * aspect);
        double xFromSnappedWidth = xSign > 0 ? fixedCorner.X : fixedCorner.X - widthFromY;
        double yFromSnappedHeight = ySign > 0 ? fixedCorner.Y : fixedCorner.Y - heightFromY;
        showHorizontalSnapGuide(snappedY);
        return new Rect(xFromSnappedWidth, yFromSnappedHeight, widthFromY, heightFromY);
    }

    /// <summary>
    /// Every moving position is tried against every target; since equal distances replace the best,
    /// the last pair found at the smallest distance wins. A match exactly at the threshold still
    /// fills the outputs but returns false, so callers use them only on true. With threshold 8, a
    /// distance of 8 does not snap and 7.9 does.
    /// </summary>
    private static bool TryFindSnapDelta(
        IReadOnlyList<double> movingPositions,
        IReadOnlyList<double> targetPositions,
        double threshold,
        out double delta,
        out double target)
    {
        delta = 0;
        target = 0;
        double best = threshold;
        foreach (double movingPosition in movingPositions)
        {
            foreach (double candidate in targetPositions)
            {
                double distance = Math.Abs(candidate - movingPosition);
                if (distance <= best)
                {
                    best = distance;
                    delta = candidate - movingPosition;
                    target = candidate;
                }
            }
        }

        return best < threshold;
    }

    /// <summary>
    /// Same rule for a single position; on false the distance output equals the threshold.
    /// </summary>
    private static bool TryFindNearestSnap(
        double movingPosition,
        IReadOnlyList<double> targetPositions,
        double threshold,
        out double target,
        out double distance)
    {
        target = 0;
        distance = threshold;
        foreach (double candidate in targetPositions)
        {
            double candidateDistance = Math.Abs(candidate - movingPosition);
            if (candidateDistance <= distance)
            {
                distance = candidateDistance;
                target = candidate;
            }
        }

        return distance < threshold;
    }

    /// <summary>
    /// An unset Canvas.Left reads as NaN and is treated as 0, here and in the two helpers below.
    /// </summary>
    private static double GetCanvasLeft(UIElement element)
    {
        double left = Canvas.GetLeft(element);
        return double.IsNaN(left) ? 0 : left;
    }

    private static double GetCanvasTop(UIElement element)
    {
        double top = Canvas.GetTop(element);
        return double.IsNaN(top) ? 0 : top;
    }

    /// <summary>
    /// Reads either canvas attached property through its DependencyProperty; CaptureSnapshot uses
    /// it for Left and Top.
    /// </summary>
    private static double GetCanvasValue(ImageItem image, DependencyProperty property)
    {
        double value = (double)image.GetValue(property);
        return double.IsNaN(value) ? 0 : value;
    }

    /// <summary>
    /// Paste lands at the canvas centre unless the element under the mouse has the image canvas as
    /// its nearest Canvas ancestor, itself included, in which case the mouse position is used.
    /// </summary>
    private static Point ResolvePastePosition(Canvas imageCanvas)
    {
        Point positionInSurface = new(imageCanvas.ActualWidth / 2, imageCanvas.ActualHeight / 2);
        if (Mouse.DirectlyOver is DependencyObject mouseOver
            && FindAncestor<Canvas>(mouseOver) == imageCanvas)
        {
            positionInSurface = Mouse.GetPosition(imageCanvas);
        }

        return positionInSurface;
    }

    /// <summary>
    /// Starts with the element itself and returns null when no element up the visual tree is of
    /// type T.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? start)
        where T : DependencyObject
    {
        DependencyObject? current = start;
        while (current != null && current is not T)
        {
            current = VisualTreeHelper.GetParent(current);
        }

        return current as T;
    }
}
