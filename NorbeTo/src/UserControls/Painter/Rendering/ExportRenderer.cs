/*
 * Turns the painter's base image, drawing bitmaps, placed images, adjustment layers and
 * annotations into export bitmaps along two routes. The visual-tree route builds WPF Grid and
 * Canvas copies of the elements and renders them with PainterWpfRenderHelpers.RenderVisualToBitmap
 * on the calling thread. The snapshot route first captures frozen bitmaps, copied mask bytes and
 * scaled positions into an immutable snapshot on the calling thread, then hands it to
 * PainterPixelCompositor inside Task.Run. Capture must finish before composition starts, because
 * the background work never touches live elements. When a capture fails, the async base merge
 * falls back to the visual-tree route, while the layer-stack and single-layer renders throw.
 * Timings are taken with Stopwatch and written through PainterDebug.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NorbeTo.UserControls.Painter.Application;

namespace NorbeTo.UserControls.Painter.Rendering;

/// <summary>
/// Holds no fields, so every method works only on its arguments and the callbacks it is given.
/// Callers supply rendering, mask lookup and mask-brush creation as delegates, and this class
/// decides when and how often to call them.
/// </summary>
internal sealed class ExportRenderer
{
    /// <summary>
    /// Builds the Original, InkOnly and Combined bitmaps a save needs. The two factory delegates
    /// are invoked only when there is a painter surface, and createTransparentBitmap only when
    /// drawingBitmap is also null.
    /// </summary>
    public PainterSaveRenderResult RenderSaveResult(
        bool hasPainterSurface,
        BitmapSource? baseImage,
        BitmapSource? drawingBitmap,
        Func<BitmapSource> createTransparentBitmap,
        Func<BitmapSource> renderVisibleLayerStackBitmap)
    {
        var hasDrawing = drawingBitmap != null;
        var outBitmap = drawingBitmap;

        // Without a surface, the drawing bitmap is passed through as it is, and it may be null
        // despite the null-forgiving operators.
        if (!hasPainterSurface)
        {
            // Without a surface, InkOnly and Combined are the same reference and Original is null.
            return new PainterSaveRenderResult(
                Original: null!,
                InkOnly: outBitmap!,
                Combined: outBitmap!,
                HasDrawing: hasDrawing);
        }

        // The base image is passed on unchanged as Original and may itself be null.
        var resolvedBaseImage = baseImage;
        // Once there is a painter surface, a missing drawing is replaced with a transparent
        // bitmap, so savers always get a non-null outBitmap.
        outBitmap ??= createTransparentBitmap();

        // The full visible stack becomes Combined, while InkOnly holds only the drawing. The
        // positional arguments on the next line follow the order Original, InkOnly, Combined,
        // HasDrawing.
        var renderImage = renderVisibleLayerStackBitmap();
        return new PainterSaveRenderResult(resolvedBaseImage, outBitmap, renderImage, hasDrawing);
    }

    /// <summary>
    /// Pulls every input from the context and logs a summary when debugging is on. The
    /// drawing-layers bitmap is rendered before the call, even when there is no surface, whereas
    /// the transparent-bitmap and layer-stack renders are passed as delegates and run only inside
    /// the surface branch.
    /// </summary>
    public PainterSaveRenderResult RenderAndLogSaveResult(
        SaveRenderContext context,
        bool isAsync)
    {
        // Timing is only started when debugging is on. Otherwise totalStart is 0 and is never
        // read.
        var totalStart = PainterDebug.Enabled ? Stopwatch.GetTimestamp() : 0;
        // RenderVisibleDrawingLayersBitmap runs here as an argument, so its cost falls before the
        // save result is built and is included in totalMs.
        var result = this.RenderSaveResult(
            context.HasPainterSurface,
            context.BaseImage,
            context.RenderVisibleDrawingLayersBitmap(),
            context.CreateTransparentBitmap,
            context.RenderVisibleLayerStackBitmap);

        if (PainterDebug.Enabled)
        {
            // isAsync changes only the log tag, not how the result is rendered.
            var doneTag = isAsync ? "Done async" : "Done";
            // The noBase tag marks saves with no painter surface, where Original is null.
            var doneNoBaseTag = isAsync ? "Done noBase async" : "Done noBase";
            if (context.HasPainterSurface)
            {
                // The stroke, image and annotation counters run only on this debug branch, so they
                // cost nothing when logging is off.
                PainterDebug.Write(
                    $"[Painter][Save] {doneTag} totalMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - totalStart):0.###} image={context.PainterBitmapWidth}x{context.PainterBitmapHeight} hasDrawing={result.HasDrawing} strokes={context.StrokeCount()} images={context.ImageCount()} annotations={context.AnnotationCount()}");
            }
            else
            {
                // Without a surface no image size or layer counts are logged, only the stroke
                // count.
                PainterDebug.Write(
                    $"[Painter][Save] {doneNoBaseTag} totalMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - totalStart):0.###} strokes={context.StrokeCount()}");
            }
        }

        return result;
    }

    /// <summary>
    /// Composites on the calling thread through the visual tree. Grid draws later children on top,
    /// so the order is base, then placed images, then the drawing, then annotations. Every layer is
    /// stretched to targetWidth by targetHeight, so a base of any pixel size is scaled to fit. This
    /// is the fallback the async merge relies on when sizes differ.
    /// </summary>
    public BitmapSource MergeAllOntoBase(
        BitmapSource baseBmp,
        BitmapSource? drawingBitmap,
        Canvas? images,
        Canvas? annotations,
        int targetWidth,
        int targetHeight,
        double dpiX,
        double dpiY,
        Func<string?, Brush?> createLayerMaskBrush)
    {
        // Measures the whole merge. The partial timings below cover the image snapshot, the
        // annotation snapshot and the final render.
        var totalStart = Stopwatch.GetTimestamp();
        // The transparent background keeps areas that no layer covers transparent in the rendered
        // bitmap.
        Grid root = new()
        {
            Width = targetWidth,
            Height = targetHeight,
            Background = Brushes.Transparent
        };

        // Stretch.Fill scales the base to the target even when its pixel size differs, which the
        // async bitmap path cannot do.
        Image baseImage = new()
        {
            Source = baseBmp,
            Width = targetWidth,
            Height = targetHeight,
            Stretch = Stretch.Fill
        };
        // High-quality scaling matters here because the base may be resized to reach the target
        // size.
        RenderOptions.SetBitmapScalingMode(baseImage, BitmapScalingMode.HighQuality);
        root.Children.Add(baseImage);

        var imagesStart = Stopwatch.GetTimestamp();
        // A null images canvas still adds an empty transparent canvas, so the drawing and
        // annotations keep the same place in the child order.
        var imageSnapshot = images == null
            ? new Canvas
            {
                Width = targetWidth,
                Height = targetHeight,
                Background = Brushes.Transparent
            }
            : BuildImageSnapshot(images, targetWidth, targetHeight, createLayerMaskBrush);
        var imagesTicks = Stopwatch.GetTimestamp() - imagesStart;
        root.Children.Add(imageSnapshot);

        // A missing drawing adds no child. Nothing is drawn between the images and the annotations
        // in that case.
        if (drawingBitmap != null)
        {
            Image drawingImage = new()
            {
                Source = drawingBitmap,
                Width = targetWidth,
                Height = targetHeight,
                Stretch = Stretch.Fill
            };
            RenderOptions.SetBitmapScalingMode(drawingImage, BitmapScalingMode.HighQuality);
            root.Children.Add(drawingImage);
        }

        var annotationsStart = Stopwatch.GetTimestamp();
        // Only the Visibility of the annotation canvas is checked here. An empty but visible
        // canvas still adds a snapshot child.
        if (annotations != null && annotations.Visibility == Visibility.Visible)
        {
            var annotationsCanvas = PainterWpfRenderHelpers.BuildAnnotationSnapshot(annotations, targetWidth, targetHeight);
            // The annotation mask is looked up under the fixed key "arrowTextGroup", the same key
            // every annotation path in this class uses.
            annotationsCanvas.OpacityMask = createLayerMaskBrush("arrowTextGroup");
            root.Children.Add(annotationsCanvas);
        }
        var annotationsTicks = Stopwatch.GetTimestamp() - annotationsStart;

        var renderStart = Stopwatch.GetTimestamp();
        // The whole Grid is rasterized in one pass at the DPI the caller gives, which the async
        // fallback takes from the base bitmap.
        var merged = PainterWpfRenderHelpers.RenderVisualToBitmap(root, dpiX, dpiY);
        var renderTicks = Stopwatch.GetTimestamp() - renderStart;
        // rootChildren is 2, 3 or 4: base and images always, plus the drawing and annotations when
        // they are present.
        PainterDebug.Write($"[Painter][Render] MergeAllOntoBase totalMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - totalStart):0.###} imagesMs={TicksToMilliseconds(imagesTicks):0.###} annotationsMs={TicksToMilliseconds(annotationsTicks):0.###} renderMs={TicksToMilliseconds(renderTicks):0.###} rootChildren={root.Children.Count} images={images?.Children.Count ?? 0} annotations={annotations?.Children.Count ?? 0}");
        return merged;
    }

    /// <summary>
    /// Tries the threaded pixel merge first. getExistingLayerMask supplies raw mask bytes for the
    /// placed images, while createLayerMaskBrush is used only for the annotation layer and for the
    /// fallback.
    /// </summary>
    public Task<BitmapSource> MergeAllOntoBaseAsync(
        BitmapSource baseBmp,
        BitmapSource? drawingBitmap,
        Canvas? images,
        Canvas? annotations,
        int targetWidth,
        int targetHeight,
        Func<string, PainterLayerMask?> getExistingLayerMask,
        Func<string?, Brush?> createLayerMaskBrush)
    {
        // Captured before the capture step, so the logged totalMs covers capture and background
        // composition together.
        var totalStart = Stopwatch.GetTimestamp();
        if (!TryCaptureBitmapMergeSnapshot(
                baseBmp,
                drawingBitmap,
                images,
                annotations,
                targetWidth,
                targetHeight,
                getExistingLayerMask,
                createLayerMaskBrush,
                out var snapshot))
        {
            // When the base size differs from the target, or any bitmap cannot be frozen, the
            // merge falls back to the synchronous visual-tree path on this thread. That path can
            // scale the base with Stretch.Fill, and it returns an already completed task.
            return Task.FromResult(this.MergeAllOntoBase(
                baseBmp, drawingBitmap, images, annotations,
                targetWidth, targetHeight, baseBmp.DpiX, baseBmp.DpiY,
                createLayerMaskBrush));
        }

        // Only the pixel merge runs on the thread pool. Everything that touches WPF elements, such
        // as the capture and the annotation render, has already run on the calling thread, and
        // every bitmap handed over was frozen first.
        return Task.Run(() =>
        {
            // The compositor reads only the snapshot, which holds frozen bitmaps and copied mask
            // arrays, so it needs no access to the UI thread.
            var merged = PainterPixelCompositor.MergeBitmapSnapshot(snapshot);
            // images counts only the visible images that had a BitmapSource, not all children of
            // the images canvas.
            PainterDebug.Write($"[Painter][Render] MergeAllOntoBaseAsync bitmap totalMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - totalStart):0.###} images={snapshot.Images.Length} hasDrawing={snapshot.DrawingBitmap != null} hasAnnotations={snapshot.AnnotationBitmap != null}");
            return merged;
        });
    }

    /// <summary>
    /// Captures and composes the visible layer stack synchronously on the calling thread.
    /// CancellationToken.None means the composition cannot be stopped once it starts.
    /// </summary>
    public BitmapSource RenderVisibleLayerStackBitmap(
        IEnumerable<PainterLayerItem> painterLayers,
        int targetWidth,
        int targetHeight,
        double dpiX,
        double dpiY,
        Canvas imageCanvas,
        Canvas annotationCanvas,
        Func<PainterDrawingLayer, BitmapSource?> renderDrawingLayerBitmap,
        Func<string, PainterLayerMask?> getLayerMask,
        Func<string, PainterShapeMask?> getShapeMask,
        Func<string?, Brush?> createLayerMaskBrush)
    {
        // totalStart covers capture and composition together in the logged totalMs.
        var totalStart = Stopwatch.GetTimestamp();
        if (!TryCaptureLayerStackBitmapSnapshot(
                painterLayers,
                targetWidth,
                targetHeight,
                dpiX,
                dpiY,
                imageCanvas,
                annotationCanvas,
                renderDrawingLayerBitmap,
                getLayerMask,
                getShapeMask,
                createLayerMaskBrush,
                out var snapshot,
                out var layerCount))
        {
            // A capture fails when a bitmap that is needed cannot be frozen, and this is thrown
            // rather than returning a partial stack.
            throw new InvalidOperationException("Cannot capture layer stack bitmap snapshot.");
        }

        // Failed captures throw instead of falling back, and an empty stack still produces a fully
        // transparent bitmap of the target size, so callers always get a bitmap.
        var result = snapshot.Layers.Length > 0
            ? PainterPixelCompositor.MergeLayerStackSnapshot(snapshot, CancellationToken.None)
            : CreateTransparentPainterBitmap(targetWidth, targetHeight, dpiX, dpiY);
        // layers is the full stack size including hidden layers, while items counts only the
        // snapshot entries that were captured.
        PainterDebug.Write($"[Painter][Render] RenderVisibleLayerStackBitmap totalMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - totalStart):0.###} layers={layerCount} items={snapshot.Layers.Length}");
        return result;
    }

    /// <summary>
    /// Capture runs on the calling thread and only the composition runs on the pool. The method is
    /// not async, so a failed capture throws at the call itself and not from the returned task.
    /// </summary>
    public Task<BitmapSource> RenderVisibleLayerStackBitmapAsync(
        IEnumerable<PainterLayerItem> painterLayers,
        int targetWidth,
        int targetHeight,
        double dpiX,
        double dpiY,
        Canvas imageCanvas,
        Canvas annotationCanvas,
        Func<PainterDrawingLayer, BitmapSource?> renderDrawingLayerBitmap,
        Func<string, PainterLayerMask?> getLayerMask,
        Func<string, PainterShapeMask?> getShapeMask,
        Func<string?, Brush?> createLayerMaskBrush)
    {
        // Timestamps are taken on the calling thread and are still read later inside the
        // background lambda.
        var totalStart = Stopwatch.GetTimestamp();
        // captureStart equals totalStart, so captureMs is the part of totalMs spent before the
        // task was queued.
        var captureStart = totalStart;
        if (!TryCaptureLayerStackBitmapSnapshot(
                painterLayers,
                targetWidth,
                targetHeight,
                dpiX,
                dpiY,
                imageCanvas,
                annotationCanvas,
                renderDrawingLayerBitmap,
                getLayerMask,
                getShapeMask,
                createLayerMaskBrush,
                out var snapshot,
                out var layerCount))
        {
            // Thrown synchronously, before any Task is created.
            throw new InvalidOperationException("Cannot capture layer stack bitmap snapshot.");
        }
        // Capture time is measured here on the calling thread and then captured by the lambda for
        // logging.
        var captureTicks = Stopwatch.GetTimestamp() - captureStart;

        // snapshot, targetWidth and the other values are captured by the closure. The snapshot
        // holds only frozen or copied data, so it can be read on the pool thread.
        return Task.Run(() =>
        {
            var composeStart = Stopwatch.GetTimestamp();
            // Same choice as the synchronous version: compose when there are items, otherwise
            // return a transparent bitmap of the target size.
            var result = snapshot.Layers.Length > 0
                ? PainterPixelCompositor.MergeLayerStackSnapshot(snapshot, CancellationToken.None)
                : CreateTransparentPainterBitmap(targetWidth, targetHeight, dpiX, dpiY);
            PainterDebug.Write(
                $"[Painter][Render] RenderVisibleLayerStackBitmapAsync totalMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - totalStart):0.###} captureMs={TicksToMilliseconds(captureTicks):0.###} composeMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - composeStart):0.###} layers={layerCount} items={snapshot.Layers.Length} size={targetWidth}x{targetHeight}");
            return result;
        });
    }

    /// <summary>
    /// Renders one layer alone at the target size, as a preview or a single-layer export.
    /// layer.IsVisible is never checked, and the image and annotation captures are told to include
    /// hidden elements, so a hidden layer still renders.
    /// </summary>
    public Task<BitmapSource> RenderLayerBitmapAsync(
        PainterLayerItem layer,
        int targetWidth,
        int targetHeight,
        double dpiX,
        double dpiY,
        Canvas imageCanvas,
        Canvas annotationCanvas,
        Func<PainterDrawingLayer, BitmapSource?> renderDrawingLayerBitmap,
        Func<string, PainterLayerMask?> getLayerMask,
        Func<string, PainterShapeMask?> getShapeMask,
        Func<string?, Brush?> createLayerMaskBrush)
    {
        // Covers the capture and the background composition together.
        var totalStart = Stopwatch.GetTimestamp();
        // Image positions are stored in canvas units and are scaled to the target. For example, a
        // 1000-wide canvas and a 2000 target give scaleX 2, so an image at Left 50 is placed at
        // 100. A canvas with no size falls back to scale 1.
        var scaleX = imageCanvas.Width > 0 ? targetWidth / imageCanvas.Width : 1d;
        // The same canvas-to-target scale as scaleX, applied vertically.
        var scaleY = imageCanvas.Height > 0 ? targetHeight / imageCanvas.Height : 1d;
        // Both are assigned on every branch of the switch below, so they are definitely set before
        // use.
        LayerStackBitmapItem item;
        bool captured;
        switch (layer.Kind)
        {
            // The when guard means an Image layer whose Target is not an ImageItem drops to the
            // default case and yields a transparent result.
            case PainterLayerKind.Image when layer.Target is ImageItem image:
                captured = TryCaptureImageLayerBitmapItem(
                    image,
                    scaleX,
                    scaleY,
                    getLayerMask,
                    getShapeMask,
                    out item,
                    includeHidden: true);
                break;
            // A drawing layer has no hidden option. Its visibility depends only on what
            // renderDrawingLayerBitmap returns.
            case PainterLayerKind.Drawing when layer.Target is PainterDrawingLayer drawingLayer:
                captured = TryCaptureDrawingLayerBitmapItem(
                    drawingLayer,
                    targetWidth,
                    targetHeight,
                    renderDrawingLayerBitmap,
                    getShapeMask,
                    out item);
                break;
            // ArrowTextGroup ignores layer.Target and always renders the whole annotation canvas.
            case PainterLayerKind.ArrowTextGroup:
                captured = TryCaptureAnnotationLayerBitmapItem(
                    annotationCanvas,
                    targetWidth,
                    targetHeight,
                    createLayerMaskBrush,
                    out item,
                    includeHidden: true);
                break;
            // Other kinds, adjustment layers among them, capture nothing, and the result is a
            // transparent bitmap of the target size.
            default:
                // Treated as success with an empty item, so the default item has a null Bitmap and
                // the layer list below ends up empty.
                captured = true;
                item = default;
                break;
        }

        if (!captured)
        {
            // Reached only when an image, drawing or annotation bitmap could not be frozen.
            throw new InvalidOperationException("Cannot capture layer bitmap snapshot.");
        }

        // An item with a null Bitmap is dropped, and an empty Layers array makes the task below
        // return a transparent bitmap.
        var snapshot = new LayerStackBitmapSnapshot(
            targetWidth,
            targetHeight,
            dpiX,
            dpiY,
            item.Bitmap == null ? [] : [item]);

        // Only the pixel composition runs on the pool, and all element access has already
        // finished.
        return Task.Run(() =>
        {
            var result = snapshot.Layers.Length > 0
                ? PainterPixelCompositor.MergeLayerStackSnapshot(snapshot, CancellationToken.None)
                : CreateTransparentPainterBitmap(targetWidth, targetHeight, dpiX, dpiY);
            PainterDebug.Write(
                $"[Painter][Render] RenderLayerBitmapAsync totalMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - totalStart):0.###} layer={layer.Name}:{layer.Kind} hasItem={snapshot.Layers.Length > 0} size={targetWidth}x{targetHeight}");
            return result;
        });
    }

    public static BitmapSource CreateTransparentPainterBitmap(int width, int height, double dpiX, double dpiY)
    {
        // This assumes 4 bytes per pixel. An all-zero buffer gives a transparent premultiplied
        // image. For example, 100x50 gives a stride of 400 and 20000 bytes.
        var stride = width * 4;
        // No pixels are written, so the buffer stays all zeros.
        var pixels = new byte[height * stride];
        // PainterWpfRenderHelpers.CreateFrozenBitmap builds the bitmap from the raw buffer and
        // stride. The async renders call this method inside Task.Run.
        return PainterWpfRenderHelpers.CreateFrozenBitmap(width, height, dpiX, dpiY, pixels, stride);
    }

    /// <summary>
    /// Visual-tree counterpart for one image layer. The scaled copy is wrapped in its own full-size
    /// Canvas because Canvas.Left and Canvas.Top are honoured only by a Canvas parent, and root may
    /// be a Grid or another Panel.
    /// </summary>
    private static void AddImageLayerSnapshot(
        Panel root,
        ImageItem image,
        int targetWidth,
        int targetHeight,
        Canvas imageCanvas,
        Func<string?, Brush?> createLayerMaskBrush)
    {
        // The original source is preferred over the display copy.
        var source = GetImageSourceForRender(image);
        // Hidden images and images without a source add nothing, and the caller sees no error.
        if (source == null || image.Visibility != Visibility.Visible)
        {
            return;
        }

        // Scales canvas units to target pixels, falling back to 1 when the canvas has no size.
        var scaleX = imageCanvas.Width > 0 ? targetWidth / imageCanvas.Width : 1d;
        var scaleY = imageCanvas.Height > 0 ? targetHeight / imageCanvas.Height : 1d;

        // Size, position and mask are scaled and applied to a new Image, so the live ImageItem is
        // never reparented or changed.
        var copy = new Image
        {
            Source = source,
            Width = image.Width * scaleX,
            Height = image.Height * scaleY,
            Stretch = Stretch.Fill,
            OpacityMask = createLayerMaskBrush(PainterLayerController.GetImageLayerIdentity(image))
        };
        // GetCanvasLeft and GetCanvasTop turn unset positions into 0 before scaling.
        Canvas.SetLeft(copy, GetCanvasLeft(image) * scaleX);
        Canvas.SetTop(copy, GetCanvasTop(image) * scaleY);
        RenderOptions.SetBitmapScalingMode(copy, BitmapScalingMode.HighQuality);

        // A full-size transparent canvas keeps the copy at its scaled position and leaves the rest
        // transparent.
        var snapshot = new Canvas
        {
            Width = targetWidth,
            Height = targetHeight,
            Background = Brushes.Transparent
        };
        snapshot.Children.Add(copy);
        root.Children.Add(snapshot);
    }

    /// <summary>
    /// Adds one drawing layer as a full-size stretched Image. Its mask brush key uses the
    /// "drawing:{Id}" format, the same key the bitmap capture passes to getShapeMask.
    /// </summary>
    private static void AddDrawingLayerSnapshot(
        Panel root,
        PainterDrawingLayer drawingLayer,
        int targetWidth,
        int targetHeight,
        Func<PainterDrawingLayer, BitmapSource?> renderDrawingLayerBitmap,
        Func<string?, Brush?> createLayerMaskBrush)
    {
        // A null render means the layer adds nothing.
        var source = renderDrawingLayerBitmap(drawingLayer);
        if (source == null)
        {
            return;
        }

        // The drawing bitmap covers the whole target whatever its own pixel size is, because
        // Stretch.Fill scales it.
        root.Children.Add(new Image
        {
            Source = source,
            Width = targetWidth,
            Height = targetHeight,
            Stretch = Stretch.Fill,
            OpacityMask = createLayerMaskBrush($"drawing:{drawingLayer.Id}")
        });
    }

    /// <summary>
    /// Adds the annotation canvas as one snapshot child, masked under the "arrowTextGroup" key, and
    /// only when the canvas is visible.
    /// </summary>
    private static void AddAnnotationLayerSnapshot(
        Panel root,
        int targetWidth,
        int targetHeight,
        Canvas annotationCanvas,
        Func<string?, Brush?> createLayerMaskBrush)
    {
        if (annotationCanvas.Visibility != Visibility.Visible)
        {
            return;
        }

        var snapshot = PainterWpfRenderHelpers.BuildAnnotationSnapshot(annotationCanvas, targetWidth, targetHeight);
        snapshot.OpacityMask = createLayerMaskBrush("arrowTextGroup");
        root.Children.Add(snapshot);
    }

    /// <summary>
    /// Walks the layers once and turns each visible one into a LayerStackBitmapItem that holds
    /// frozen bitmaps and copied mask bytes. A false return leaves snapshot at its default and
    /// layerCount at the number of layers walked up to that point.
    /// </summary>
    private static bool TryCaptureLayerStackBitmapSnapshot(
        IEnumerable<PainterLayerItem> painterLayers,
        int targetWidth,
        int targetHeight,
        double dpiX,
        double dpiY,
        Canvas imageCanvas,
        Canvas annotationCanvas,
        Func<PainterDrawingLayer, BitmapSource?> renderDrawingLayerBitmap,
        Func<string, PainterLayerMask?> getLayerMask,
        Func<string, PainterShapeMask?> getShapeMask,
        Func<string?, Brush?> createLayerMaskBrush,
        out LayerStackBitmapSnapshot snapshot,
        out int layerCount)
    {
        // The outs are set first so every early false return leaves them with defined values.
        layerCount = 0;
        snapshot = default;
        // Collects the items in compositing order, bottom layer first.
        var items = new List<LayerStackBitmapItem>();
        // One scale is shared by every image layer in the stack and is computed from the image
        // canvas size.
        var scaleX = imageCanvas.Width > 0 ? targetWidth / imageCanvas.Width : 1d;
        var scaleY = imageCanvas.Height > 0 ? targetHeight / imageCanvas.Height : 1d;

        // Layers are walked in reverse, so the list order is assumed to be topmost first and the
        // snapshot holds them bottom to top. Reversing again would paint the lower layers over the
        // upper ones.
        foreach (var layer in painterLayers.Reverse())
        {
            layerCount++;
            // Hidden layers still count toward layerCount, so the logged layers value is the full
            // stack size while items counts only what was captured.
            if (!layer.IsVisible)
            {
                continue;
            }

            switch (layer.Kind)
            {
                // The when guard means an Image layer whose Target is not an ImageItem matches no
                // case and is silently skipped.
                case PainterLayerKind.Image when layer.Target is ImageItem image:
                    if (!TryCaptureImageLayerBitmapItem(image, scaleX, scaleY, getLayerMask, getShapeMask, out var imageItem))
                    {
                        // A single unfreezable source fails the whole capture, because a
                        // non-frozen bitmap cannot be read from the background thread that
                        // composes the snapshot.
                        return false;
                    }

                    // A null Bitmap means the image had no BitmapSource or was hidden, so nothing
                    // is added.
                    if (imageItem.Bitmap != null)
                    {
                        items.Add(imageItem);
                    }
                    break;
                // A drawing layer whose Target is not a PainterDrawingLayer matches no case and is
                // skipped.
                case PainterLayerKind.Drawing when layer.Target is PainterDrawingLayer drawingLayer:
                    if (!TryCaptureDrawingLayerBitmapItem(drawingLayer, targetWidth, targetHeight, renderDrawingLayerBitmap, getShapeMask, out var drawingItem))
                    {
                        return false;
                    }

                    // renderDrawingLayerBitmap returning null leaves an empty item that is not
                    // added.
                    if (drawingItem.Bitmap != null)
                    {
                        items.Add(drawingItem);
                    }
                    break;
                // An adjustment layer carries no bitmap of its own. It covers the full target
                // area, and its adjustment data is applied to whatever lies beneath it, so it is
                // added even though Bitmap is null.
                case PainterLayerKind.Adjustment when layer.Target is Adjustments.PainterAdjustmentLayer adjustment:
                    // Adjustment layers take their identity from GetLayerIdentity. The same key
                    // looks up both the layer mask and the shape mask.
                    var adjustmentIdentity = PainterLayerController.GetLayerIdentity(layer);
                    var adjustmentMask = getLayerMask(adjustmentIdentity);
                    // A missing or fully visible mask becomes null, so the compositor can skip
                    // masking. The mask stride equals its width, which means one byte per pixel.
                    var adjustmentMaskPixels = adjustmentMask == null || adjustmentMask.IsFullyVisible ? null : adjustmentMask.CopyPixels();
                    // The shape mask passes the same size check as for images, and a mismatched
                    // buffer becomes null with sizes 0.
                    var adjustmentShapeAlpha = TryCopyShapeAlpha(getShapeMask(adjustmentIdentity), out var adjustmentShapeWidth, out var adjustmentShapeHeight);
                    // Left and Top are 0 and the size is the target, so the adjustment covers the
                    // whole canvas before any masks narrow it.
                    items.Add(new LayerStackBitmapItem(
                        Bitmap: null,
                        Left: 0d,
                        Top: 0d,
                        Width: targetWidth,
                        Height: targetHeight,
                        MaskPixels: adjustmentMaskPixels,
                        MaskWidth: adjustmentMaskPixels == null ? 0 : adjustmentMask!.Width,
                        MaskHeight: adjustmentMaskPixels == null ? 0 : adjustmentMask!.Height,
                        MaskStride: adjustmentMaskPixels == null ? 0 : adjustmentMask!.Width,
                        ShapeAlpha: adjustmentShapeAlpha,
                        ShapeWidth: adjustmentShapeWidth,
                        ShapeHeight: adjustmentShapeHeight,
                        Adjustment: adjustment.CaptureRenderData()));
                    break;
                // layer.Target is not used here. Each ArrowTextGroup layer in the list renders the
                // whole annotation canvas again.
                case PainterLayerKind.ArrowTextGroup:
                    if (!TryCaptureAnnotationLayerBitmapItem(annotationCanvas, targetWidth, targetHeight, createLayerMaskBrush, out var annotationItem))
                    {
                        return false;
                    }

                    // A hidden or empty annotation canvas gives an empty item, which is skipped.
                    if (annotationItem.Bitmap != null)
                    {
                        items.Add(annotationItem);
                    }
                    break;
            }
        }

        // The array order is the paint order the compositor uses, bottom to top.
        snapshot = new LayerStackBitmapSnapshot(targetWidth, targetHeight, dpiX, dpiY, items.ToArray());
        return true;
    }

    /// <summary>
    /// Turns one ImageItem into a stack item. Position is canvas units times the scale, and size is
    /// rounded and held to at least 1. For example, a width of 150.4 at scaleX 2 gives 300.8, which
    /// rounds to 301.
    /// </summary>
    private static bool TryCaptureImageLayerBitmapItem(
        ImageItem image,
        double scaleX,
        double scaleY,
        Func<string, PainterLayerMask?> getLayerMask,
        Func<string, PainterShapeMask?> getShapeMask,
        out LayerStackBitmapItem item,
        bool includeHidden = false)
    {
        // A default item has a null Bitmap, which callers read as "nothing to add".
        item = default;
        // A non-BitmapSource or missing source is treated as success with an empty item, so that
        // layer is simply skipped and not treated as a failure.
        if (GetImageSourceForRender(image) is not BitmapSource source || (!includeHidden && image.Visibility != Visibility.Visible))
        {
            return true;
        }

        // The source is frozen in place, so the live image's bitmap becomes immutable from now on.
        if (!TryEnsureFrozen(source, out var frozen))
        {
            return false;
        }

        // The same identity is used for the layer mask and the shape mask.
        var identity = PainterLayerController.GetImageLayerIdentity(image);
        var layerMask = getLayerMask(identity);
        // CopyPixels gives the compositor its own copy. A fully visible mask is skipped as null,
        // and the mask width, height and stride then stay 0.
        var layerMaskAlpha = layerMask == null || layerMask.IsFullyVisible ? null : layerMask.CopyPixels();
        var shapeMaskAlpha = TryCopyShapeAlpha(getShapeMask(identity), out var shapeMaskWidth, out var shapeMaskHeight);
        // Arguments in order: bitmap, left, top, width, height, layer mask bytes, mask width, mask
        // height, mask stride (the same as the width), shape alpha, shape width and shape height.
        item = new LayerStackBitmapItem(
            frozen,
            GetCanvasLeft(image) * scaleX,
            GetCanvasTop(image) * scaleY,
            Math.Max(1, (int)Math.Round(image.Width * scaleX)),
            Math.Max(1, (int)Math.Round(image.Height * scaleY)),
            layerMaskAlpha,
            layerMaskAlpha == null ? 0 : layerMask!.Width,
            layerMaskAlpha == null ? 0 : layerMask!.Height,
            layerMaskAlpha == null ? 0 : layerMask!.Width,
            shapeMaskAlpha,
            shapeMaskWidth,
            shapeMaskHeight);
        return true;
    }

    /// <summary>
    /// Drawing layers always cover the full target from 0,0. They carry no layer-mask bytes, only
    /// an optional shape mask found under the "drawing:{Id}" key.
    /// </summary>
    private static bool TryCaptureDrawingLayerBitmapItem(
        PainterDrawingLayer drawingLayer,
        int targetWidth,
        int targetHeight,
        Func<PainterDrawingLayer, BitmapSource?> renderDrawingLayerBitmap,
        Func<string, PainterShapeMask?> getShapeMask,
        out LayerStackBitmapItem item)
    {
        item = default;
        // A null render is a success with an empty item, so the stack simply leaves this layer
        // out.
        var source = renderDrawingLayerBitmap(drawingLayer);
        if (source == null)
        {
            return true;
        }

        if (!TryEnsureFrozen(source, out var frozen))
        {
            return false;
        }

        // The key format matches the one AddDrawingLayerSnapshot uses for the drawing mask brush.
        var shapeMaskAlpha = TryCopyShapeAlpha(getShapeMask($"drawing:{drawingLayer.Id}"), out var shapeMaskWidth, out var shapeMaskHeight);
        // The null and 0 arguments mean no layer mask, and the compositor stretches the frozen
        // bitmap over the full target area.
        item = new LayerStackBitmapItem(frozen, 0d, 0d, targetWidth, targetHeight, null, 0, 0, 0, shapeMaskAlpha, shapeMaskWidth, shapeMaskHeight);
        return true;
    }

    /// <summary>
    /// Rasterizes the annotation canvas on the calling thread into a full-size stack item. With
    /// includeHidden left false, a hidden canvas gives an empty item.
    /// </summary>
    private static bool TryCaptureAnnotationLayerBitmapItem(
        Canvas annotationCanvas,
        int targetWidth,
        int targetHeight,
        Func<string?, Brush?> createLayerMaskBrush,
        out LayerStackBitmapItem item,
        bool includeHidden = false)
    {
        item = default;
        // An empty annotation canvas yields no item even when includeHidden is set.
        if ((!includeHidden && annotationCanvas.Visibility != Visibility.Visible) || annotationCanvas.Children.Count == 0)
        {
            return true;
        }

        // The opacity mask brush is set on the snapshot before rendering, so the mask ends up
        // inside the rendered pixels.
        var snapshot = PainterWpfRenderHelpers.BuildAnnotationSnapshot(annotationCanvas, targetWidth, targetHeight);
        snapshot.OpacityMask = createLayerMaskBrush("arrowTextGroup");
        // The annotation layer is rendered at a fixed 96 DPI, whatever DPI the target uses.
        var rendered = PainterWpfRenderHelpers.RenderVisualToBitmap(snapshot, 96d, 96d);
        // A rendered bitmap that cannot be frozen fails the whole capture, as any other unfrozen
        // layer would.
        if (!TryEnsureFrozen(rendered, out var frozen))
        {
            return false;
        }

        // The masks are passed as null because the mask brush is already part of the rendered
        // pixels.
        item = new LayerStackBitmapItem(frozen, 0d, 0d, targetWidth, targetHeight, null!, 0, 0, 0, null!, 0, 0);
        return true;
    }

    /// <summary>
    /// Returns a private copy of a shape mask's alpha bytes, or null with both sizes 0 when there
    /// is no usable mask. For example, a 4x3 mask needs exactly 12 bytes, so 11 or 13 bytes give
    /// null.
    /// </summary>
    private static byte[]? TryCopyShapeAlpha(PainterShapeMask? shapeMask, out int width, out int height)
    {
        // The sizes start at 0 so that every null return reports an empty mask.
        width = 0;
        height = 0;
        // A shape mask is used only when its alpha buffer has exactly width times height bytes.
        // Any other mask is ignored and not read out of bounds.
        if (shapeMask?.Alpha is not { Length: > 0 } alpha ||
            shapeMask.AlphaWidth <= 0 ||
            shapeMask.AlphaHeight <= 0 ||
            alpha.Length != shapeMask.AlphaWidth * shapeMask.AlphaHeight)
        {
            return null;
        }

        width = shapeMask.AlphaWidth;
        height = shapeMask.AlphaHeight;
        // The alpha is copied so that later edits to the mask cannot change a snapshot that is
        // being composed in the background.
        return alpha.ToArray();
    }

    /// <summary>
    /// Captures a pure-pixel snapshot, with raw Pbgra byte copies of the base, drawing and visible
    /// images instead of frozen bitmaps. Image positions and sizes are used unscaled, and the
    /// images are ordered by ZIndex. The base must match the target pixel size, and any copy that
    /// fails makes the whole capture fail.
    /// </summary>
    private static bool TryCapturePixelMergeSnapshot(
        BitmapSource baseBmp,
        BitmapSource? drawingBitmap,
        Canvas? images,
        int targetWidth,
        int targetHeight,
        Func<string, PainterLayerMask?> getExistingLayerMask,
        out PixelMergeSnapshot snapshot)
    {
        // Measures capture time only. The result is logged on success.
        var captureStart = Stopwatch.GetTimestamp();
        snapshot = default;
        // The pixel merge does not scale, so a base of any other size rejects the snapshot.
        if (baseBmp.PixelWidth != targetWidth || baseBmp.PixelHeight != targetHeight)
        {
            return false;
        }

        // TryCopyPbgraPixels returns the bytes together with their stride, which is later stored
        // beside the pixels in the snapshot.
        if (!PainterPixelCompositor.TryCopyPbgraPixels(baseBmp, out var basePixels, out var basePixelStride))
        {
            return false;
        }

        byte[]? drawingPixels = null;
        var drawingPixelStride = 0;
        // No drawing is allowed, but a drawing whose pixels cannot be copied fails the capture.
        if (drawingBitmap != null && !PainterPixelCompositor.TryCopyPbgraPixels(drawingBitmap, out drawingPixels, out drawingPixelStride))
        {
            return false;
        }

        var imageSnapshots = new List<PixelImageSnapshot>();
        if (images != null)
        {
            // Only ImageItem children are considered. Other elements on the canvas are ignored.
            foreach (var image in images.Children.OfType<ImageItem>())
            {
                if (GetImageSourceForRender(image) is not BitmapSource source || image.Visibility != Visibility.Visible)
                {
                    continue;
                }

                if (!PainterPixelCompositor.TryCopyPbgraPixels(source, out var imagePixels, out var imagePixelStride))
                {
                    return false;
                }

                var left = GetCanvasLeft(image);
                var top = GetCanvasTop(image);
                // Rounded and held to at least 1 pixel, as in the bitmap capture.
                var width = Math.Max(1, (int)Math.Round(image.Width));
                var height = Math.Max(1, (int)Math.Round(image.Height));
                // getExistingLayerMask looks up masks under the same image identity as the other
                // paths.
                var layerMask = getExistingLayerMask(PainterLayerController.GetImageLayerIdentity(image));
                var layerMaskAlpha = layerMask == null || layerMask.IsFullyVisible ? null : layerMask.CopyPixels();
                imageSnapshots.Add(new PixelImageSnapshot(
                    imagePixels,
                    source.PixelWidth,
                    source.PixelHeight,
                    imagePixelStride,
                    left,
                    top,
                    width,
                    height,
                    Panel.GetZIndex(image),
                    layerMaskAlpha,
                    layerMaskAlpha == null ? 0 : layerMask!.Width,
                    layerMaskAlpha == null ? 0 : layerMask!.Height,
                    layerMaskAlpha == null ? 0 : layerMask!.Width));
            }
        }

        // OrderBy is stable, so images with equal ZIndex keep their order among the canvas
        // children.
        snapshot = new PixelMergeSnapshot(
            basePixels,
            baseBmp.PixelWidth,
            baseBmp.PixelHeight,
            basePixelStride,
            baseBmp.DpiX,
            baseBmp.DpiY,
            drawingPixels,
            drawingPixelStride,
            imageSnapshots.OrderBy(image => image.ZIndex).ToArray());
        // hasDrawing reflects whether drawing pixels were copied.
        PainterDebug.Write($"[Painter][Render] Capture pixel merge snapshot ms={TicksToMilliseconds(Stopwatch.GetTimestamp() - captureStart):0.###} images={snapshot.Images.Length} hasDrawing={drawingPixels != null}");
        return true;
    }

    /// <summary>
    /// Captures everything the threaded merge needs: frozen base and drawing at exactly the target
    /// size, frozen visible images with unscaled canvas positions and copied masks, and an
    /// annotation bitmap rasterized now. Any size mismatch or unfreezable bitmap returns false, and
    /// MergeAllOntoBaseAsync then falls back to the visual-tree merge.
    /// </summary>
    private static bool TryCaptureBitmapMergeSnapshot(
        BitmapSource baseBmp,
        BitmapSource? drawingBitmap,
        Canvas? images,
        Canvas? annotations,
        int targetWidth,
        int targetHeight,
        Func<string, PainterLayerMask?> getExistingLayerMask,
        Func<string?, Brush?> createLayerMaskBrush,
        out BitmapMergeSnapshot snapshot)
    {
        // Measures capture time on the calling thread.
        var captureStart = Stopwatch.GetTimestamp();
        snapshot = default;
        // A bitmap merge needs the base and drawing at exactly the target pixel size, because they
        // are combined pixel for pixel without scaling.
        if (baseBmp.PixelWidth != targetWidth || baseBmp.PixelHeight != targetHeight ||
            !TryEnsureFrozen(baseBmp, out var frozenBase))
        {
            return false;
        }

        // Stays null when there is no drawing, and the snapshot then has no drawing layer.
        BitmapSource? frozenDrawing = null;
        if (drawingBitmap != null &&
            (drawingBitmap.PixelWidth != targetWidth ||
             drawingBitmap.PixelHeight != targetHeight ||
             !TryEnsureFrozen(drawingBitmap, out frozenDrawing)))
        {
            return false;
        }

        // Collected in child order and sorted by ZIndex when the snapshot is built.
        var imageSnapshots = new List<BitmapImageSnapshot>();
        if (images != null)
        {
            foreach (var image in images.Children.OfType<ImageItem>())
            {
                // Hidden images and images without a BitmapSource are skipped, not treated as
                // failures.
                if (GetImageSourceForRender(image) is not BitmapSource source || image.Visibility != Visibility.Visible)
                {
                    continue;
                }

                // A single image that cannot be frozen fails the whole merge capture.
                if (!TryEnsureFrozen(source, out var frozenSource))
                {
                    return false;
                }

                // Positions are used unscaled in canvas units, since the base already has exactly
                // the target size.
                var left = GetCanvasLeft(image);
                var top = GetCanvasTop(image);
                // Image sizes are rounded and held to at least 1 pixel, so a zero or fractional
                // width still yields a drawable rectangle. For example, a width of 0.4 becomes 1.
                var width = Math.Max(1, (int)Math.Round(image.Width));
                var height = Math.Max(1, (int)Math.Round(image.Height));
                // Masks come from getExistingLayerMask, and a fully visible mask is dropped as
                // null.
                var layerMask = getExistingLayerMask(PainterLayerController.GetImageLayerIdentity(image));
                var layerMaskAlpha = layerMask == null || layerMask.IsFullyVisible ? null : layerMask.CopyPixels();
                imageSnapshots.Add(new BitmapImageSnapshot(
                    frozenSource,
                    left,
                    top,
                    width,
                    height,
                    Panel.GetZIndex(image),
                    layerMaskAlpha,
                    layerMaskAlpha == null ? 0 : layerMask!.Width,
                    layerMaskAlpha == null ? 0 : layerMask!.Height,
                    layerMaskAlpha == null ? 0 : layerMask!.Width));
            }
        }

        BitmapSource? frozenAnnotationBitmap = null;
        // Annotations are rasterized here on the calling thread, since building and rendering
        // visuals cannot happen on the background task. An empty or hidden annotation canvas
        // produces no bitmap at all.
        if (annotations?.Children is { Count: > 0 } &&
            annotations.Visibility == Visibility.Visible)
        {
            // The annotation mask brush is applied before rendering, so the mask is part of the
            // annotation pixels.
            var annotationsCanvas = PainterWpfRenderHelpers.BuildAnnotationSnapshot(annotations, targetWidth, targetHeight);
            annotationsCanvas.OpacityMask = createLayerMaskBrush("arrowTextGroup");
            // Rendered at the base bitmap's DPI, unlike the layer-stack path, which always uses
            // 96.
            var annotationBitmap = PainterWpfRenderHelpers.RenderVisualToBitmap(annotationsCanvas, baseBmp.DpiX, baseBmp.DpiY);
            // The annotation bitmap is frozen only when it can be. If it cannot, it is still
            // passed on.
            if (!annotationBitmap.IsFrozen && annotationBitmap.CanFreeze)
            {
                annotationBitmap.Freeze();
            }

            // Set whether or not the freeze took place.
            frozenAnnotationBitmap = annotationBitmap;
        }

        // OrderBy is stable, so images with equal ZIndex keep their order among the canvas
        // children. The base DPI becomes the output DPI.
        snapshot = new BitmapMergeSnapshot(
            frozenBase,
            targetWidth,
            targetHeight,
            baseBmp.DpiX,
            baseBmp.DpiY,
            frozenDrawing,
            frozenAnnotationBitmap,
            imageSnapshots.OrderBy(image => image.ZIndex).ToArray());
        PainterDebug.Write($"[Painter][Render] Capture bitmap merge snapshot ms={TicksToMilliseconds(Stopwatch.GetTimestamp() - captureStart):0.###} images={snapshot.Images.Length} hasDrawing={frozenDrawing != null} hasAnnotations={frozenAnnotationBitmap != null}");
        return true;
    }

    /// <summary>
    /// This freezes the source itself rather than a clone, so the caller's bitmap becomes immutable
    /// afterwards. It fails only for sources that cannot be frozen.
    /// </summary>
    private static bool TryEnsureFrozen(BitmapSource source, out BitmapSource frozen)
    {
        // frozen is set before the checks, so the out value is never null, even on a false return.
        frozen = source;
        if (source.IsFrozen)
        {
            return true;
        }

        if (!source.CanFreeze)
        {
            return false;
        }

        // Freezes the caller's own instance, which is what lets it be shared with the background
        // composition.
        source.Freeze();
        frozen = source;
        return true;
    }

    /// <summary>
    /// Builds a target-size canvas of scaled, masked copies of the visible images for the
    /// visual-tree merge. For example, an images canvas 800 wide and a target of 1600 give scaleX
    /// 2, so an image 100 wide at Left 10 becomes 200 wide at Left 20.
    /// </summary>
    private static Canvas BuildImageSnapshot(
        Canvas images,
        int targetWidth,
        int targetHeight,
        Func<string?, Brush?> createLayerMaskBrush)
    {
        // An explicit Width or Height wins, and the actual layout size is used only when it is not
        // set. Both being 0 gives a scale of 1.
        var actualWidth = images.Width > 0 ? images.Width : images.ActualWidth;
        var actualHeight = images.Height > 0 ? images.Height : images.ActualHeight;
        var scaleX = actualWidth > 0 ? targetWidth / actualWidth : 1d;
        var scaleY = actualHeight > 0 ? targetHeight / actualHeight : 1d;

        // Gets the target size, so the copies keep their scaled positions within it inside the
        // Grid.
        var snapshot = new Canvas
        {
            Background = Brushes.Transparent,
            Width = targetWidth,
            Height = targetHeight
        };

        // Only ImageItem children are copied. Other elements on the canvas do not appear in the
        // export.
        foreach (var image in images.Children.OfType<ImageItem>())
        {
            var source = GetImageSourceForRender(image);
            // Images without a source and hidden images are left out of the copy.
            if (source == null || image.Visibility != Visibility.Visible)
            {
                continue;
            }

            // OpacityMask comes from the mask brush for the image's layer identity, and the
            // callback may return null, meaning no mask.
            var copy = new Image
            {
                Source = source,
                Width = image.Width * scaleX,
                Height = image.Height * scaleY,
                Stretch = Stretch.Fill,
                OpacityMask = createLayerMaskBrush(PainterLayerController.GetImageLayerIdentity(image))
            };
            Canvas.SetLeft(copy, GetCanvasLeft(image) * scaleX);
            Canvas.SetTop(copy, GetCanvasTop(image) * scaleY);
            // High-quality scaling because the copy may be scaled up or down to reach the target.
            RenderOptions.SetBitmapScalingMode(copy, BitmapScalingMode.HighQuality);
            snapshot.Children.Add(copy);
        }

        return snapshot;
    }

    /// <summary>
    /// The unedited original source is preferred whenever it exists, so exports use full resolution
    /// instead of a display copy.
    /// </summary>
    private static ImageSource? GetImageSourceForRender(ImageItem image) => image.OriginalSource ?? image.Source;

    /// <summary>
    /// Returns the Canvas.Left attached value, with an unset value read as 0.
    /// </summary>
    private static double GetCanvasLeft(UIElement element)
    {
        var left = Canvas.GetLeft(element);
        // An unset Canvas.Left is NaN. It is treated as 0, which matches how Canvas lays out such
        // elements.
        return double.IsNaN(left) ? 0 : left;
    }

    /// <summary>
    /// Same NaN-to-0 rule as GetCanvasLeft, for the Top attached property.
    /// </summary>
    private static double GetCanvasTop(UIElement element)
    {
        var top = Canvas.GetTop(element);
        return double.IsNaN(top) ? 0 : top;
    }

    /// <summary>
    /// Used by every timing log here, always on differences of Stopwatch.GetTimestamp values.
    /// </summary>
    public static double TicksToMilliseconds(long ticks)
    {
        // Stopwatch ticks are converted to milliseconds using Stopwatch.Frequency and not TimeSpan
        // ticks. For example, 5000 ticks at a frequency of 10,000,000 give 0.5 ms.
        return ticks * 1000.0 / Stopwatch.Frequency;
    }
}
