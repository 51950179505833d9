/*
 * Builds a downscaled, flattened preview bitmap of a painter's layer stack in two stages. The
 * first stage runs synchronously on the caller. It sizes the preview, walks the visible layers and
 * turns each one into a PreviewLayerWorkItem. Each item holds a frozen bitmap, its preview-space
 * bounds, and mask bytes copied and resampled to the item's pixel size. The second stage runs
 * through Task.Run. It scales image bitmaps, packs the items into a LayerStackBitmapSnapshot and
 * merges them with PainterPixelCompositor. Freezing the bitmaps and copying the masks is what lets
 * the captured data leave the WPF objects and be used on a pool thread.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NorbeTo.UserControls.Painter.Adjustments;
using NorbeTo.UserControls.Painter.Application;

namespace NorbeTo.UserControls.Painter.Rendering;

/// <summary>
/// Keeps no instance state and all helpers are static, so a single instance can serve overlapping
/// requests.
/// </summary>
internal sealed class PainterPreviewRenderer
{
    /// <summary>
    /// Returns an already completed null task when there is no surface or no usable target size.
    /// Otherwise the capture runs here, reading canvases and WPF elements that carry thread
    /// affinity, and only composition moves to the thread pool.
    /// </summary>
    public Task<BitmapSource?> RenderAsync(
        PainterPreviewRenderRequest request,
        CancellationToken cancellationToken = default)
    {
        // Taken before the capture so that the final totalMs log covers both capture and
        // composition.
        var totalStart = Stopwatch.GetTimestamp();
        // A token canceled before any work throws synchronously here instead of producing a
        // canceled task.
        cancellationToken.ThrowIfCancellationRequested();

        if (!request.HasPainterSurface)
        {
            PainterDebug.Write("[Painter][Preview][Render] Skip reason=no-surface");
            return Task.FromResult<BitmapSource?>(null);
        }

        // Fits the surface inside MaxPixelSize without upscaling, for example a 4000x3000 surface
        // with max 1024 gives 1024x768.
        var (targetWidth, targetHeight) = CalculatePreviewSize(
            request.PainterWidth,
            request.PainterHeight,
            request.MaxPixelSize);
        if (targetWidth <= 0 || targetHeight <= 0)
        {
            PainterDebug.Write(
                $"[Painter][Preview][Render] Skip reason=invalid-target source={request.PainterWidth}x{request.PainterHeight} maxPixel={request.MaxPixelSize}");
            return Task.FromResult<BitmapSource?>(null);
        }

        PainterDebug.Write(
            $"[Painter][Preview][Render] CaptureStart source={request.PainterWidth}x{request.PainterHeight} target={targetWidth}x{targetHeight} layers={request.PainterLayers.Count} maxPixel={request.MaxPixelSize}");

        // The drawing-layer callback renders straight at the preview size, so those bitmaps never
        // need the later scaling step.
        var workItems = CaptureWorkItems(
            request.PainterLayers,
            targetWidth,
            targetHeight,
            request.ImageCanvas,
            request.AnnotationCanvas,
            layer => request.RenderDrawingLayerBitmap(layer, targetWidth, targetHeight),
            request.GetLayerMask,
            request.GetShapeMask,
            request.CreateLayerMaskBrush);
        // Checked after the capture so a request canceled meanwhile never queues background work.
        cancellationToken.ThrowIfCancellationRequested();

        PainterDebug.Write(
            $"[Painter][Preview][Render] CaptureEnd source={request.PainterWidth}x{request.PainterHeight} target={targetWidth}x{targetHeight} captureMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - totalStart):0.###} items={workItems.Length}");

        // Passing the token to Task.Run makes the task end canceled without running if the token
        // fires before the delegate starts.
        return Task.Run(() =>
        {
            var composeStart = Stopwatch.GetTimestamp();
            var items = new List<LayerStackBitmapItem>(workItems.Length);
            foreach (var workItem in workItems)
            {
                // Checked once per item so a long layer list stops early when the preview is
                // superseded.
                cancellationToken.ThrowIfCancellationRequested();
                // Only image items can request scaling, and the resampling runs here so its cost
                // stays off the calling thread.
                var bitmap = workItem.RequiresImageScale && workItem.Bitmap is not null
                    ? CreateScaledBitmap(workItem.Bitmap, workItem.Width, workItem.Height)
                    : workItem.Bitmap;

                items.Add(new LayerStackBitmapItem(
                    bitmap,
                    workItem.Left,
                    workItem.Top,
                    workItem.Width,
                    workItem.Height,
                    workItem.MaskPixels,
                    workItem.MaskWidth,
                    workItem.MaskHeight,
                    workItem.MaskStride,
                    workItem.ShapeAlpha,
                    workItem.ShapeWidth,
                    workItem.ShapeHeight,
                    workItem.Adjustment));
            }

            var snapshot = new LayerStackBitmapSnapshot(
                targetWidth,
                targetHeight,
                request.DpiX,
                request.DpiY,
                items.ToArray());
            // An empty stack yields a transparent bitmap of the target size rather than calling
            // the compositor. The compositor receives the token so it can stop mid-merge.
            var composedBitmap = snapshot.Layers.Length == 0
                ? ExportRenderer.CreateTransparentPainterBitmap(
                    targetWidth,
                    targetHeight,
                    request.DpiX,
                    request.DpiY)
                : PainterPixelCompositor.MergeLayerStackSnapshot(snapshot, cancellationToken);
            // Checked after merging so a result that finished after cancellation surfaces as a
            // canceled task and not as a stale bitmap.
            cancellationToken.ThrowIfCancellationRequested();
            PainterDebug.Write(
                $"[Painter][Preview][Render] ComposeEnd totalMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - totalStart):0.###} composeMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - composeStart):0.###} target={targetWidth}x{targetHeight} items={snapshot.Layers.Length} bitmap={composedBitmap.PixelWidth}x{composedBitmap.PixelHeight}");
            return composedBitmap;
        }, cancellationToken);
    }

    /// <summary>
    /// Converts visible layers into work items in the order they are enumerated. Layers whose
    /// Target does not match their Kind are skipped through the switch's break.
    /// </summary>
    private static PreviewLayerWorkItem[] CaptureWorkItems(
        System.Collections.ObjectModel.ObservableCollection<PainterLayerItem> painterLayers,
        int targetWidth,
        int targetHeight,
        Canvas imageCanvas,
        Canvas? annotationCanvas,
        Func<PainterDrawingLayer, BitmapSource?> renderDrawingLayerBitmap,
        Func<string, PainterLayerMask?> getLayerMask,
        Func<string, PainterShapeMask?> getShapeMask,
        Func<string, Brush?> createLayerMaskBrush)
    {
        var items = new List<PreviewLayerWorkItem>();
        // Maps canvas units to preview pixels, so a 2000-wide canvas with a 1000-pixel target
        // gives 0.5. A zero or NaN canvas width fails the test and falls back to 1.
        var scaleX = imageCanvas.Width > 0 ? targetWidth / imageCanvas.Width : 1d;
        var scaleY = imageCanvas.Height > 0 ? targetHeight / imageCanvas.Height : 1d;

        // Enumerates from the collection's last element to its first, and the compositor receives
        // items in that order.
        foreach (var layer in painterLayers.Reverse())
        {
            if (!layer.IsVisible)
                continue;

            switch (layer.Kind)
            {
                case PainterLayerKind.Image:
                    if (layer.Target is not ImageItem image)
                        break;
                    CaptureImageLayer(items, image, scaleX, scaleY, getLayerMask, getShapeMask);
                    break;

                case PainterLayerKind.Drawing:
                    if (layer.Target is not PainterDrawingLayer drawingLayer)
                        break;
                    CaptureDrawingLayer(
                        items,
                        drawingLayer,
                        targetWidth,
                        targetHeight,
                        renderDrawingLayerBitmap,
                        getShapeMask);
                    break;

                case PainterLayerKind.Adjustment:
                    if (layer.Target is not PainterAdjustmentLayer adjustment)
                        break;
                    CaptureAdjustmentLayer(
                        items,
                        layer,
                        adjustment,
                        targetWidth,
                        targetHeight,
                        getLayerMask,
                        getShapeMask);
                    break;

                // This kind reads the shared annotation canvas instead of layer.Target.
                case PainterLayerKind.ArrowTextGroup:
                    CaptureAnnotationLayer(
                        items,
                        annotationCanvas,
                        targetWidth,
                        targetHeight,
                        createLayerMaskBrush);
                    break;
            }
        }

        return items.ToArray();
    }

    /// <summary>
    /// Skips images that have no BitmapSource, are not Visible, or cannot be frozen. Otherwise it
    /// records bounds scaled to preview pixels.
    /// </summary>
    private static void CaptureImageLayer(
        List<PreviewLayerWorkItem> items,
        ImageItem image,
        double scaleX,
        double scaleY,
        Func<string, PainterLayerMask?> getLayerMask,
        Func<string, PainterShapeMask?> getShapeMask)
    {
        if (GetImageSourceForRender(image) is not BitmapSource source ||
            image.Visibility != Visibility.Visible ||
            !TryEnsureFrozen(source, out var frozenSource))
        {
            return;
        }

        // Rounded and kept at 1 pixel or more, so a 300x200 image at scale 0.5 becomes 150x100.
        var width = Math.Max(1, (int)Math.Round(image.Width * scaleX));
        var height = Math.Max(1, (int)Math.Round(image.Height * scaleY));
        var identity = PainterLayerController.GetImageLayerIdentity(image);
        // Both masks are resampled to the item's own size. Their stride therefore equals the width
        // at one byte per pixel, and all dimensions are zero when the array is null.
        var maskPixels = CopyScaledMask(getLayerMask(identity), width, height);
        var shapeAlpha = CopyScaledShapeAlpha(getShapeMask(identity), width, height);
        items.Add(new PreviewLayerWorkItem(
            frozenSource,
            GetCanvasLeft(image) * scaleX,
            GetCanvasTop(image) * scaleY,
            width,
            height,
            frozenSource.PixelWidth != width || frozenSource.PixelHeight != height,
            maskPixels,
            maskPixels is null ? 0 : width,
            maskPixels is null ? 0 : height,
            maskPixels is null ? 0 : width,
            shapeAlpha,
            shapeAlpha is null ? 0 : width,
            shapeAlpha is null ? 0 : height));
    }

    /// <summary>
    /// Places the drawing bitmap at the origin over the whole target. It applies only a shape mask,
    /// found under the key built from "drawing:" and the layer Id, and no layer mask.
    /// </summary>
    private static void CaptureDrawingLayer(
        List<PreviewLayerWorkItem> items,
        PainterDrawingLayer drawingLayer,
        int targetWidth,
        int targetHeight,
        Func<PainterDrawingLayer, BitmapSource?> renderDrawingLayerBitmap,
        Func<string, PainterShapeMask?> getShapeMask)
    {
        var source = renderDrawingLayerBitmap(drawingLayer);
        if (source is null || !TryEnsureFrozen(source, out var frozenSource))
            return;

        var shapeAlpha = CopyScaledShapeAlpha(
            getShapeMask($"drawing:{drawingLayer.Id}"),
            targetWidth,
            targetHeight);
        items.Add(new PreviewLayerWorkItem(
            frozenSource,
            0,
            0,
            targetWidth,
            targetHeight,
            false,
            null,
            0,
            0,
            0,
            shapeAlpha,
            shapeAlpha is null ? 0 : targetWidth,
            shapeAlpha is null ? 0 : targetHeight));
    }

    /// <summary>
    /// Adds an item with no bitmap that spans the full target and carries the adjustment's captured
    /// render data plus any layer and shape masks resampled to the target size.
    /// </summary>
    private static void CaptureAdjustmentLayer(
        List<PreviewLayerWorkItem> items,
        PainterLayerItem layer,
        PainterAdjustmentLayer adjustment,
        int targetWidth,
        int targetHeight,
        Func<string, PainterLayerMask?> getLayerMask,
        Func<string, PainterShapeMask?> getShapeMask)
    {
        var identity = PainterLayerController.GetLayerIdentity(layer);
        var maskPixels = CopyScaledMask(getLayerMask(identity), targetWidth, targetHeight);
        var shapeAlpha = CopyScaledShapeAlpha(getShapeMask(identity), targetWidth, targetHeight);
        items.Add(new PreviewLayerWorkItem(
            null,
            0,
            0,
            targetWidth,
            targetHeight,
            false,
            maskPixels,
            maskPixels is null ? 0 : targetWidth,
            maskPixels is null ? 0 : targetHeight,
            maskPixels is null ? 0 : targetWidth,
            shapeAlpha,
            shapeAlpha is null ? 0 : targetWidth,
            shapeAlpha is null ? 0 : targetHeight,
            adjustment.CaptureRenderData()));
    }

    /// <summary>
    /// Returns without adding anything when the annotation canvas is hidden or has no children.
    /// </summary>
    private static void CaptureAnnotationLayer(
        List<PreviewLayerWorkItem> items,
        Canvas? annotationCanvas,
        int targetWidth,
        int targetHeight,
        Func<string, Brush?> createLayerMaskBrush)
    {
        if (annotationCanvas!.Visibility != Visibility.Visible ||
            annotationCanvas.Children.Count == 0)
        {
            return;
        }

        var snapshot = PainterWpfRenderHelpers.BuildAnnotationSnapshot(
            annotationCanvas,
            targetWidth,
            targetHeight);
        // The mask brush is baked in as an opacity mask before rendering, so the resulting item
        // carries no mask arrays of its own.
        snapshot.OpacityMask = createLayerMaskBrush("arrowTextGroup");
        // Rendered at 96 DPI, and the item is dropped if the bitmap cannot be frozen.
        if (!TryEnsureFrozen(
                PainterWpfRenderHelpers.RenderVisualToBitmap(snapshot, 96, 96),
                out var frozenSource))
        {
            return;
        }

        items.Add(new PreviewLayerWorkItem(
            frozenSource,
            0, 0,
            targetWidth,
            targetHeight,
            false,
            null,
            0, 0, 0,
            null,
            0, 0));
    }

    /// <summary>
    /// Returns the source untouched when it already has the requested size. Otherwise it applies
    /// per-axis factors, so 600x400 to 150x100 gives 0.25 on both axes.
    /// </summary>
    private static BitmapSource CreateScaledBitmap(BitmapSource source, int width, int height)
    {
        if (source.PixelWidth == width && source.PixelHeight == height)
            return source;

        var transform = new ScaleTransform(
            (double)width / source.PixelWidth,
            (double)height / source.PixelHeight);
        // The transform and the bitmap are frozen so the composed result can be read off the
        // thread that created them.
        transform.Freeze();
        var bitmap = new TransformedBitmap(source, transform);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// A mask reported as fully visible yields null, so nothing is copied and the item is treated
    /// as unmasked.
    /// </summary>
    private static byte[]? CopyScaledMask(
        PainterLayerMask? mask,
        int width,
        int height) =>
        mask is not null && !mask.IsFullyVisible
            ? CopyScaledAlpha(mask.GetAlphaBufferForReadOnly(), mask.Width, mask.Height, width, height)
            : null;

    /// <summary>
    /// Accepts the alpha only when it is non-empty, both dimensions are positive, and its length is
    /// exactly AlphaWidth*AlphaHeight. Any other shape mask becomes null.
    /// </summary>
    private static byte[]? CopyScaledShapeAlpha(
        PainterShapeMask? shapeMask,
        int width,
        int height)
    {
        var source = shapeMask?.Alpha;
        return source is null
            || source.Length == 0
            || shapeMask!.AlphaWidth <= 0
            || shapeMask.AlphaHeight <= 0
            || source.Length != shapeMask.AlphaWidth * shapeMask.AlphaHeight
            ? null
            : CopyScaledAlpha(
                source,
                shapeMask.AlphaWidth,
                shapeMask.AlphaHeight,
                width,
                height);
    }

    /// <summary>
    /// Nearest-neighbour resampling of a one-byte-per-pixel buffer into a new array, so the
    /// caller's buffer is never shared.
    /// </summary>
    private static byte[] CopyScaledAlpha(
        byte[] source,
        int sourceWidth,
        int sourceHeight,
        int targetWidth,
        int targetHeight)
    {
        var result = new byte[targetWidth * targetHeight];
        for (var y = 0; y < targetHeight; y++)
        {
            var sourceY = Math.Clamp(
                (int)Math.Floor((double)(y * sourceHeight) / targetHeight),
                0,
                sourceHeight - 1);
            var targetOffset = y * targetWidth;
            var sourceOffset = sourceY * sourceWidth;
            for (var x = 0; x < targetWidth; x++)
            {
                // Picks floor(x*sourceWidth/targetWidth). A 4-wide source to a 2-wide target reads
                // columns 0 and 2, and a 2-wide source to a 4-wide target reads columns 0,0,1,1.
                // The clamp keeps the last index in range.
                var sourceX = Math.Clamp(
                    (int)Math.Floor((double)(x * sourceWidth) / targetWidth),
                    0,
                    sourceWidth - 1);
                result[targetOffset + x] = source[sourceOffset + sourceX];
            }
        }

        return result;
    }

    /// <summary>
    /// Fails only when the bitmap is unfrozen and cannot be frozen. Freezing happens in place, so
    /// the caller's own object becomes frozen as well.
    /// </summary>
    private static bool TryEnsureFrozen(BitmapSource source, out BitmapSource frozen)
    {
        frozen = source;
        if (source.IsFrozen)
            return true;
        if (!source.CanFreeze)
            return false;

        source.Freeze();
        frozen = source;
        return true;
    }

    /// <summary>
    /// Prefers OriginalSource over the displayed Source when it is set.
    /// </summary>
    private static ImageSource? GetImageSourceForRender(ImageItem image) =>
        image.OriginalSource ?? image.Source;

    private static double GetCanvasLeft(UIElement element)
    {
        // Canvas.GetLeft returns NaN when no position was assigned, which is treated here as 0.
        var value = Canvas.GetLeft(element);
        return double.IsNaN(value) ? 0 : value;
    }

    private static double GetCanvasTop(UIElement element)
    {
        var value = Canvas.GetTop(element);
        return double.IsNaN(value) ? 0 : value;
    }

    private static (int Width, int Height) CalculatePreviewSize(int width, int height, int maxPixelSize)
    {
        // Guards against zero or negative inputs. With max 0 and a 500x500 surface, the scale is
        // 1/500 and the result is 1x1.
        var maxSize = Math.Max(1, maxPixelSize);
        var sourceWidth = Math.Max(1, width);
        var sourceHeight = Math.Max(1, height);
        // The scale is capped at 1, so a 300x200 surface with max 1024 stays 300x200.
        var scale = Math.Min(1d, maxSize / (double)Math.Max(sourceWidth, sourceHeight));
        return (
            Math.Max(1, (int)Math.Round(sourceWidth * scale)),
            Math.Max(1, (int)Math.Round(sourceHeight * scale)));
    }

    /// <summary>
    /// Converts Stopwatch timestamps, whose tick rate is Stopwatch.Frequency, into milliseconds.
    /// </summary>
    private static double TicksToMilliseconds(long ticks) =>
        ticks * 1000d / Stopwatch.Frequency;

    /// <summary>
    /// Carries one layer across the thread hop. Bitmap is null for adjustment items, and mask or
    /// shape dimensions are zero whenever the matching array is null.
    /// </summary>
    private sealed record PreviewLayerWorkItem(
        BitmapSource? Bitmap,
        double Left,
        double Top,
        int Width,
        int Height,
        bool RequiresImageScale,
        byte[]? MaskPixels,
        int MaskWidth,
        int MaskHeight,
        int MaskStride,
        byte[]? ShapeAlpha,
        int ShapeWidth,
        int ShapeHeight,
        PainterAdjustmentRenderData? Adjustment = null);
}
