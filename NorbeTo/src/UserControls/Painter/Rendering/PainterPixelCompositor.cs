/*
 * Composites premultiplied BGRA (Pbgra32) pixel buffers into one frozen bitmap on the CPU. Each
 * merge entry point starts from a base buffer, or a transparent one for the layer stack, and
 * paints image layers in order with bilinear resampling and mask coverage. It then blends
 * full-size overlays and wraps the bytes with BitmapSource.Create and Freeze. The layer-stack path
 * also runs adjustment layers in place over what has been painted so far, handing them a per-pixel
 * alpha surface filled by the latest content layer. All painting goes through BlendPbgraPixel,
 * whose 8-bit arithmetic rounds through ScaleByte.
 */
using System;
using System.Diagnostics;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using NorbeTo.UserControls.Painter.Adjustments;

namespace NorbeTo.UserControls.Painter.Rendering;

/// <summary>
/// Narrow CPU compositor for UI-thread-snapshotted Painter bitmaps.
/// All methods accept plain pixel snapshots; no WPF visuals or controls are used off the UI thread.
/// </summary>
internal static class PainterPixelCompositor
{
    /// <summary>
    /// Gives back tightly packed Pbgra32 bytes for any BitmapSource, converting other formats
    /// first. Any exception, including one from a null bitmap, is caught and reported as false with
    /// an empty array and zero stride, so callers must check the result.
    /// </summary>
    public static bool TryCopyPbgraPixels(BitmapSource bitmap, out byte[] pixels, out int stride)
    {
        try
        {
            var source = bitmap;
            if (source.Format != PixelFormats.Pbgra32)
            {
                // The conversion uses no palette and a zero alpha threshold, and is frozen so the
                // converted source can be read from the calling thread.
                source = new FormatConvertedBitmap(source, PixelFormats.Pbgra32, null, 0);
                source.Freeze();
            }

            // Rows are packed with no padding: a 100-pixel-wide bitmap gets a 400-byte stride and
            // a 100×400-byte buffer for 100 rows.
            stride = source.PixelWidth * 4;
            pixels = new byte[source.PixelHeight * stride];
            source.CopyPixels(pixels, stride, 0);
            return true;
        }
        catch
        {
            pixels = Array.Empty<byte>();
            stride = 0;
            return false;
        }
    }

    /// <summary>
    /// Works entirely on pre-copied byte arrays. Images are painted in array order, so later
    /// entries end up on top, and the drawing buffer is blended last at full coverage over the
    /// whole canvas.
    /// </summary>
    public static BitmapSource MergePixelSnapshot(PixelMergeSnapshot snapshot)
    {
        // The base is copied so the caller's snapshot buffer is never written to.
        var outputPixels = new byte[snapshot.BasePixels.Length];
        Buffer.BlockCopy(snapshot.BasePixels, 0, outputPixels, 0, outputPixels.Length);

        foreach (var image in snapshot.Images)
            CompositeImage(outputPixels, snapshot.Width, snapshot.Height, snapshot.Stride, image);

        if (snapshot.DrawingPixels is not null)
        {
            CompositePbgraBitmap(
                outputPixels,
                snapshot.Width,
                snapshot.Height,
                snapshot.Stride,
                snapshot.DrawingPixels,
                snapshot.DrawingStride);
        }

        var output = BitmapSource.Create(
            snapshot.Width,
            snapshot.Height,
            snapshot.DpiX,
            snapshot.DpiY,
            PixelFormats.Pbgra32,
            null,
            outputPixels,
            snapshot.Stride);
        output.Freeze();
        return output;
    }

    /// <summary>
    /// Same order as MergePixelSnapshot, but every input is a BitmapSource that is copied to
    /// Pbgra32 first; a failed copy of the base, any image, the drawing or the annotation throws
    /// instead of skipping that layer. The output stride comes from the base bitmap's pixel width,
    /// while the loops use snapshot.Width and Height, so the base must be at least that large.
    /// </summary>
    public static BitmapSource MergeBitmapSnapshot(BitmapMergeSnapshot snapshot)
    {
        if (!TryCopyPbgraPixels(snapshot.BaseBitmap, out var outputPixels, out var outputStride))
            throw new InvalidOperationException("Cannot copy base bitmap pixels.");

        foreach (var image in snapshot.Images)
        {
            if (!TryCopyPbgraPixels(image.Bitmap, out var imagePixels, out var imageStride))
                throw new InvalidOperationException("Cannot copy image layer pixels.");

            // The decoded pixel size becomes the source size, while Left, Top, Width and Height
            // place the image on the canvas, so a layer can be scaled as it is drawn.
            CompositeImage(
                outputPixels,
                snapshot.Width,
                snapshot.Height,
                outputStride,
                new PixelImageSnapshot(
                    imagePixels,
                    image.Bitmap.PixelWidth,
                    image.Bitmap.PixelHeight,
                    imageStride,
                    image.Left,
                    image.Top,
                    image.Width,
                    image.Height,
                    image.ZIndex,
                    image.MaskPixels,
                    image.MaskWidth,
                    image.MaskHeight,
                    image.MaskStride));
        }

        if (snapshot.DrawingBitmap is not null)
        {
            if (!TryCopyPbgraPixels(snapshot.DrawingBitmap, out var drawingPixels, out var drawingStride))
                throw new InvalidOperationException("Cannot copy drawing bitmap pixels.");

            CompositePbgraBitmap(outputPixels, snapshot.Width, snapshot.Height, outputStride, drawingPixels, drawingStride);
        }

        // The annotation is blended after the drawing, so it ends up on top of everything else.
        if (snapshot.AnnotationBitmap is not null)
        {
            if (!TryCopyPbgraPixels(snapshot.AnnotationBitmap, out var annotationPixels, out var annotationStride))
                throw new InvalidOperationException("Cannot copy annotation bitmap pixels.");

            CompositePbgraBitmap(outputPixels, snapshot.Width, snapshot.Height, outputStride, annotationPixels, annotationStride);
        }

        var output = BitmapSource.Create(
            snapshot.Width,
            snapshot.Height,
            snapshot.DpiX,
            snapshot.DpiY,
            PixelFormats.Pbgra32,
            null,
            outputPixels,
            outputStride);
        output.Freeze();
        return output;
    }

    /// <summary>
    /// Builds the image from an ordered layer list onto a transparent canvas. Content layers are
    /// blended in; adjustment layers rewrite the pixels painted so far. Cancellation is checked
    /// before each layer, every 16 rows inside compositing, and once more before the bitmap is
    /// created.
    /// </summary>
    public static BitmapSource MergeLayerStackSnapshot(
        LayerStackBitmapSnapshot snapshot,
        CancellationToken cancellationToken = default)
    {
        var sw = Stopwatch.GetTimestamp();
        var outputStride = snapshot.Width * 4;
        var outputPixels = new byte[snapshot.Height * outputStride];
        // One byte per canvas pixel holding the effective alpha (source alpha times coverage) of
        // the most recent content layer, passed to each following adjustment. Before any content
        // layer it is all zero.
        var alphaSurface = new byte[snapshot.Width * snapshot.Height];
        // Set once a content layer has been painted; only the first content layer may take the
        // block-copy path, because a copy would overwrite anything below it.
        var hasContent = false;

        foreach (var layer in snapshot.Layers)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (layer.Adjustment is { } adjustment)
            {
                var adjustmentSw = Stopwatch.GetTimestamp();
                PainterAdjustmentProcessor.Apply(
                    outputPixels,
                    snapshot.Width,
                    snapshot.Height,
                    outputStride,
                    adjustment,
                    layer.MaskPixels,
                    layer.MaskWidth,
                    layer.MaskHeight,
                    layer.ShapeAlpha,
                    layer.ShapeWidth,
                    layer.ShapeHeight,
                    alphaSurface,
                    cancellationToken);
                PainterDebug.Write(
                    $"[Painter][PixelCompositor][Adjustment] kind={adjustment.Kind} size={snapshot.Width}x{snapshot.Height} ms={ToMilliseconds(Stopwatch.GetTimestamp() - adjustmentSw):0.###}");
                // Adjustments do not set hasContent, so a first content layer that follows one may
                // still be block-copied over the adjusted pixels.
                continue;
            }

            var contentSw = Stopwatch.GetTimestamp();
            // A non-adjustment layer without a bitmap, or one whose pixels cannot be copied,
            // aborts the whole merge.
            if (layer.Bitmap is null ||
                !TryCopyPbgraPixels(layer.Bitmap, out var imagePixels, out var imageStride))
                throw new InvalidOperationException("Cannot copy layer bitmap pixels.");

            // The resampling path writes the alpha surface only inside the clipped layer bounds,
            // so clearing keeps the previous layer's values from surviving outside them.
            Array.Clear(alphaSurface);
            var item = new LayerStackPixelItem(
                imagePixels,
                layer.Bitmap.PixelWidth,
                layer.Bitmap.PixelHeight,
                imageStride,
                layer.Left,
                layer.Top,
                layer.Width,
                layer.Height,
                layer.MaskPixels,
                layer.MaskWidth,
                layer.MaskHeight,
                layer.MaskStride,
                layer.ShapeAlpha,
                layer.ShapeWidth,
                layer.ShapeHeight);
            // The copy equals a normal blend here: source-over onto all-zero pixels at full
            // coverage yields the source bytes unchanged.
            var copyInitial = !hasContent && CanCopyInitialDirectLayer(
                snapshot.Width,
                snapshot.Height,
                outputStride,
                item);
            if (copyInitial)
                CopyInitialDirectLayer(outputPixels, outputStride, item, alphaSurface, cancellationToken);
            else
                CompositeLayerStackBitmap(
                    outputPixels, snapshot.Width, snapshot.Height, outputStride, item, alphaSurface, cancellationToken);
            hasContent = true;
            PainterDebug.Write(
                $"[Painter][PixelCompositor][Content] source={layer.Bitmap.PixelWidth}x{layer.Bitmap.PixelHeight} target={layer.Width}x{layer.Height} position={layer.Left:0.##},{layer.Top:0.##} direct={CanCompositeDirect(snapshot.Width, snapshot.Height, item)} initialCopy={copyInitial} ms={ToMilliseconds(Stopwatch.GetTimestamp() - contentSw):0.###}");
        }

        cancellationToken.ThrowIfCancellationRequested();
        var output = BitmapSource.Create(
            snapshot.Width,
            snapshot.Height,
            snapshot.DpiX,
            snapshot.DpiY,
            PixelFormats.Pbgra32,
            null,
            outputPixels,
            outputStride);
        output.Freeze();
        PainterDebug.Write(
            $"[Painter][PixelCompositor][Stack] size={snapshot.Width}x{snapshot.Height} layers={snapshot.Layers.Length} ms={ToMilliseconds(Stopwatch.GetTimestamp() - sw):0.###}");
        return output;
    }

    /// <summary>
    /// Multiplies all four channels of each pixel by the mask byte, which keeps premultiplied data
    /// consistent. The mask has one byte per pixel with its own row stride. Fully opaque mask bytes
    /// are skipped because scaling by 255 changes nothing.
    /// </summary>
    public static void ApplyAlphaMask(
        byte[] pixels,
        int width,
        int height,
        int stride,
        byte[] mask,
        int maskStride)
    {
        for (var y = 0; y < height; y++)
        {
            var pixelOffset = y * stride;
            var maskOffset = y * maskStride;
            for (var x = 0; x < width; x++)
            {
                var alpha = mask[maskOffset + x];
                if (alpha == byte.MaxValue)
                {
                    pixelOffset += 4;
                    continue;
                }

                pixels[pixelOffset] = ScaleByte(pixels[pixelOffset], alpha);
                pixels[pixelOffset + 1] = ScaleByte(pixels[pixelOffset + 1], alpha);
                pixels[pixelOffset + 2] = ScaleByte(pixels[pixelOffset + 2], alpha);
                pixels[pixelOffset + 3] = ScaleByte(pixels[pixelOffset + 3], alpha);
                pixelOffset += 4;
            }
        }
    }

    /// <summary>
    /// Returns the input bitmap unchanged when its pixels cannot be copied. Otherwise the mask is
    /// applied 1:1 if its size matches the target, or by nearest-neighbour scaling if not. The mask
    /// width is passed as its stride, so its rows are treated as tightly packed.
    /// </summary>
    public static BitmapSource ApplyLayerMaskToBitmap(
        BitmapSource bitmap,
        PainterLayerMask mask,
        int targetWidth,
        int targetHeight)
    {
        if (!TryCopyPbgraPixels(bitmap, out var pixels, out var stride))
            return bitmap;

        var maskPixels = mask.CopyPixels();
        if (mask.Width == targetWidth && mask.Height == targetHeight)
        {
            ApplyAlphaMask(pixels, targetWidth, targetHeight, stride, maskPixels, mask.Width);
        }
        else
        {
            ApplyScaledAlphaMask(
                pixels,
                targetWidth,
                targetHeight,
                stride,
                maskPixels,
                mask.Width,
                mask.Height);
        }

        return PainterWpfRenderHelpers.CreateFrozenBitmap(
            targetWidth,
            targetHeight,
            bitmap.DpiX,
            bitmap.DpiY,
            pixels,
            stride);
    }

    /// <summary>
    /// Rounds value × alpha / 255 to the nearest integer: ScaleByte(200, 128) = (25600 + 127) / 255
    /// = 100. Scaling by 255 returns the value unchanged, and the result never exceeds 255.
    /// </summary>
    public static byte ScaleByte(byte value, byte alpha)
        => (byte)((value * alpha + 127) / 255);

    /// <summary>
    /// Nearest-neighbour lookup that maps each target row and column proportionally onto the mask.
    /// With a 50-row mask over 200 rows, y = 3 gives floor(0.75) = 0 and y = 4 gives row 1. Unlike
    /// ApplyAlphaMask, every pixel is rescaled.
    /// </summary>
    private static void ApplyScaledAlphaMask(
        byte[] pixels,
        int width,
        int height,
        int stride,
        byte[] mask,
        int maskWidth,
        int maskHeight)
    {
        for (var y = 0; y < height; y++)
        {
            var sourceY = Math.Clamp((int)Math.Floor(y * (double)maskHeight / height), 0, maskHeight - 1);
            var pixelOffset = y * stride;
            for (var x = 0; x < width; x++)
            {
                var sourceX = Math.Clamp((int)Math.Floor(x * (double)maskWidth / width), 0, maskWidth - 1);
                var alpha = mask[sourceY * maskWidth + sourceX];
                pixels[pixelOffset] = ScaleByte(pixels[pixelOffset], alpha);
                pixels[pixelOffset + 1] = ScaleByte(pixels[pixelOffset + 1], alpha);
                pixels[pixelOffset + 2] = ScaleByte(pixels[pixelOffset + 2], alpha);
                pixels[pixelOffset + 3] = ScaleByte(pixels[pixelOffset + 3], alpha);
                pixelOffset += 4;
            }
        }
    }

    /// <summary>
    /// Draws one placed image onto the destination. The covered area is the floor/ceiling of the
    /// placement rectangle, clipped to the canvas; an area that is empty after clipping returns
    /// early. Each destination pixel centre maps to normalized u, v across the rectangle and then
    /// to a source coordinate sampled bilinearly.
    /// </summary>
    private static void CompositeImage(
        byte[] dest,
        int destWidth,
        int destHeight,
        int destStride,
        PixelImageSnapshot image)
    {
        var left = (int)Math.Floor(image.Left);
        var top = (int)Math.Floor(image.Top);
        var right = (int)Math.Ceiling(image.Left + image.Width);
        var bottom = (int)Math.Ceiling(image.Top + image.Height);

        var clipLeft = Math.Max(0, left);
        var clipTop = Math.Max(0, top);
        var clipRight = Math.Min(destWidth, right);
        var clipBottom = Math.Min(destHeight, bottom);
        if (clipLeft >= clipRight || clipTop >= clipBottom)
            return;

        for (var py = clipTop; py < clipBottom; py++)
        {
            // The half-pixel offsets align pixel centres. With Top = 10, Height = 20 and
            // SourceHeight = 40, py = 10 gives v = 0.025 and sourceY = 0.5, while py = 29 gives
            // sourceY = 38.5. Edge pixels from a fractional position clamp to the border row.
            var v = (py + 0.5 - image.Top) / image.Height;
            var sourceY = Math.Clamp(v * image.SourceHeight - 0.5, 0, image.SourceHeight - 1);
            var destOffset = py * destStride + clipLeft * 4;

            for (var px = clipLeft; px < clipRight; px++)
            {
                var u = (px + 0.5 - image.Left) / image.Width;
                var sourceX = Math.Clamp(u * image.SourceWidth - 0.5, 0, image.SourceWidth - 1);

                var coverage = (byte)255;
                if (image.MaskPixels is not null)
                {
                    // The mask is stretched over the placed rectangle and sampled
                    // nearest-neighbour from the same u, v.
                    var maskX = Math.Clamp((int)Math.Floor(u * image.MaskWidth), 0, image.MaskWidth - 1);
                    var maskY = Math.Clamp((int)Math.Floor(v * image.MaskHeight), 0, image.MaskHeight - 1);
                    coverage = image.MaskPixels[maskY * image.MaskStride + maskX];
                }

                SampleBilinearPbgra(
                    image.Pixels,
                    image.SourceWidth,
                    image.SourceHeight,
                    image.SourceStride,
                    sourceX,
                    sourceY,
                    out var sourceB,
                    out var sourceG,
                    out var sourceR,
                    out var sourceA);
                BlendPbgraPixel(dest, destOffset, sourceB, sourceG, sourceR, sourceA, coverage);
                destOffset += 4;
            }
        }
    }

    /// <summary>
    /// Blends a same-size overlay pixel for pixel at full coverage. The source must hold at least
    /// height rows of width pixels at its own stride.
    /// </summary>
    private static void CompositePbgraBitmap(
        byte[] dest,
        int width,
        int height,
        int destStride,
        byte[] source,
        int sourceStride)
    {
        for (var y = 0; y < height; y++)
        {
            var destOffset = y * destStride;
            var sourceOffset = y * sourceStride;
            for (var x = 0; x < width; x++)
            {
                BlendPbgraPixel(dest, destOffset, source, sourceOffset, byte.MaxValue);
                destOffset += 4;
                sourceOffset += 4;
            }
        }
    }

    /// <summary>
    /// Like CompositeImage, but coverage combines the layer mask and shape alpha, and each painted
    /// pixel's effective alpha is recorded in sourceAlpha at index py × destWidth + px for later
    /// adjustments. Layers that map 1:1 onto the canvas go to the direct path.
    /// </summary>
    private static void CompositeLayerStackBitmap(
        byte[] dest,
        int destWidth,
        int destHeight,
        int destStride,
        LayerStackPixelItem image,
        byte[] sourceAlpha,
        CancellationToken cancellationToken)
    {
        if (CanCompositeDirect(destWidth, destHeight, image))
        {
            CompositeLayerStackBitmapDirect(
                dest, destWidth, destHeight, destStride, image, sourceAlpha, cancellationToken);
            return;
        }

        var left = (int)Math.Floor(image.Left);
        var top = (int)Math.Floor(image.Top);
        var right = (int)Math.Ceiling(image.Left + image.Width);
        var bottom = (int)Math.Ceiling(image.Top + image.Height);

        var clipLeft = Math.Max(0, left);
        var clipTop = Math.Max(0, top);
        var clipRight = Math.Min(destWidth, right);
        var clipBottom = Math.Min(destHeight, bottom);
        if (clipLeft >= clipRight || clipTop >= clipBottom)
            return;

        for (var py = clipTop; py < clipBottom; py++)
        {
            // (py & 15) == 0 checks cancellation on rows 0, 16, 32 and so on, limiting the cost of
            // the check.
            if ((py & 15) == 0)
                cancellationToken.ThrowIfCancellationRequested();

            var v = (py + 0.5 - image.Top) / image.Height;
            var sourceY = Math.Clamp(v * image.SourceHeight - 0.5, 0, image.SourceHeight - 1);
            var destOffset = py * destStride + clipLeft * 4;

            for (var px = clipLeft; px < clipRight; px++)
            {
                var u = (px + 0.5 - image.Left) / image.Width;
                var sourceX = Math.Clamp(u * image.SourceWidth - 0.5, 0, image.SourceWidth - 1);
                var coverage = GetLayerStackCoverage(image, u, v);
                SampleBilinearPbgra(
                    image.Pixels,
                    image.SourceWidth,
                    image.SourceHeight,
                    image.SourceStride,
                    sourceX,
                    sourceY,
                    out var sourceB,
                    out var sourceG,
                    out var sourceR,
                    out var sourceA);
                BlendPbgraPixel(dest, destOffset, sourceB, sourceG, sourceR, sourceA, coverage);
                sourceAlpha[py * destWidth + px] = ScaleByte(sourceA, coverage);
                destOffset += 4;
            }
        }
    }

    /// <summary>
    /// True when the layer sits at the origin, within 0.001, and both its placed and source sizes
    /// equal the canvas. For such a layer, the general mapping gives sourceX = (px + 0.5) / W × W −
    /// 0.5 = px, so skipping the resampling yields the same pixels.
    /// </summary>
    private static bool CanCompositeDirect(
        int destWidth,
        int destHeight,
        LayerStackPixelItem image)
        => Math.Abs(image.Left) < 0.001 &&
           Math.Abs(image.Top) < 0.001 &&
           image.Width == destWidth &&
           image.Height == destHeight &&
           image.SourceWidth == destWidth &&
           image.SourceHeight == destHeight;

    /// <summary>
    /// The block copy also needs an identical row stride, so the byte layouts match, and no mask or
    /// shape alpha, so coverage is 255 everywhere.
    /// </summary>
    private static bool CanCopyInitialDirectLayer(
        int destWidth,
        int destHeight,
        int destStride,
        LayerStackPixelItem image)
        => CanCompositeDirect(destWidth, destHeight, image) &&
           image.SourceStride == destStride &&
           image.MaskPixels is null &&
           image.ShapeAlpha is null;

    /// <summary>
    /// Copies dest.Length bytes straight from the layer, which covers the whole canvas because the
    /// sizes and strides match. It then fills the alpha surface from byte 3 of each pixel. Parallel
    /// rows write disjoint slices of sourceAlpha, so no locking is needed, and a cancelled token
    /// stops the loop with an OperationCanceledException.
    /// </summary>
    private static void CopyInitialDirectLayer(
        byte[] dest,
        int destStride,
        LayerStackPixelItem image,
        byte[] sourceAlpha,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Buffer.BlockCopy(image.Pixels, 0, dest, 0, dest.Length);
        Parallel.For(0, image.SourceHeight, new ParallelOptions { CancellationToken = cancellationToken }, rowIndex =>
        {
            var sourceOffset = rowIndex * image.SourceStride + 3;
            var alphaOffset = rowIndex * image.SourceWidth;
            for (var x = 0; x < image.SourceWidth; x++)
            {
                sourceAlpha[alphaOffset + x] = image.Pixels[sourceOffset];
                sourceOffset += 4;
            }
        });
    }

    /// <summary>
    /// Reads source and destination at the same pixel index, each with its own stride, with no
    /// resampling. Coverage is looked up only when a mask or shape alpha exists, otherwise it stays
    /// 255.
    /// </summary>
    private static void CompositeLayerStackBitmapDirect(
        byte[] dest,
        int destWidth,
        int destHeight,
        int destStride,
        LayerStackPixelItem image,
        byte[] sourceAlpha,
        CancellationToken cancellationToken)
    {
        var hasCoverage = image.MaskPixels is not null || image.ShapeAlpha is not null;
        for (var py = 0; py < destHeight; py++)
        {
            if ((py & 15) == 0)
                cancellationToken.ThrowIfCancellationRequested();

            var destOffset = py * destStride;
            var sourceOffset = py * image.SourceStride;
            var alphaOffset = py * destWidth;
            for (var px = 0; px < destWidth; px++)
            {
                var coverage = hasCoverage
                    ? GetDirectLayerStackCoverage(image, px, py, destWidth, destHeight)
                    : byte.MaxValue;

                var sourceA = image.Pixels[sourceOffset + 3];
                BlendPbgraPixel(
                    dest,
                    destOffset,
                    image.Pixels[sourceOffset],
                    image.Pixels[sourceOffset + 1],
                    image.Pixels[sourceOffset + 2],
                    sourceA,
                    coverage);

                sourceAlpha[alphaOffset + px] = ScaleByte(sourceA, coverage);
                destOffset += 4;
                sourceOffset += 4;
            }
        }
    }

    /// <summary>
    /// Scales pixel coordinates onto the mask and shape with integer division: x × 100 / 400 maps
    /// canvas column 399 of a 400-wide canvas to mask column 99. Shape rows are indexed with
    /// ShapeWidth as their stride.
    /// </summary>
    private static byte GetDirectLayerStackCoverage(
        LayerStackPixelItem image,
        int x,
        int y,
        int width,
        int height)
    {
        var coverage = 255;
        if (image.MaskPixels is not null)
        {
            var maskX = Math.Clamp(x * image.MaskWidth / width, 0, image.MaskWidth - 1);
            var maskY = Math.Clamp(y * image.MaskHeight / height, 0, image.MaskHeight - 1);
            coverage = image.MaskPixels[maskY * image.MaskStride + maskX];
        }

        if (image.ShapeAlpha is not null)
        {
            var shapeX = Math.Clamp(x * image.ShapeWidth / width, 0, image.ShapeWidth - 1);
            var shapeY = Math.Clamp(y * image.ShapeHeight / height, 0, image.ShapeHeight - 1);
            // Mask and shape are multiplied with truncation, not ScaleByte rounding: 128 × 128 /
            // 255 = 64.
            coverage = coverage * image.ShapeAlpha[shapeY * image.ShapeWidth + shapeX] / 255;
        }

        return (byte)coverage;
    }

    /// <summary>
    /// Same combination as the direct version, but it takes normalized u, v and floors them onto
    /// the mask and shape grids, clamping values just outside 0..1 to the edge cells.
    /// </summary>
    private static byte GetLayerStackCoverage(
        LayerStackPixelItem image,
        double u,
        double v)
    {
        var coverage = 255;
        if (image.MaskPixels is not null)
        {
            var maskX = Math.Clamp((int)Math.Floor(u * image.MaskWidth), 0, image.MaskWidth - 1);
            var maskY = Math.Clamp((int)Math.Floor(v * image.MaskHeight), 0, image.MaskHeight - 1);
            coverage = image.MaskPixels[maskY * image.MaskStride + maskX];
        }

        if (image.ShapeAlpha is not null)
        {
            var shapeX = Math.Clamp((int)Math.Floor(u * image.ShapeWidth), 0, image.ShapeWidth - 1);
            var shapeY = Math.Clamp((int)Math.Floor(v * image.ShapeHeight), 0, image.ShapeHeight - 1);
            coverage = coverage * image.ShapeAlpha[shapeY * image.ShapeWidth + shapeX] / 255;
        }

        return (byte)coverage;
    }

    /// <summary>
    /// Unpacks the four source bytes at sourceOffset in B, G, R, A order and forwards them with the
    /// coverage.
    /// </summary>
    private static void BlendPbgraPixel(
        byte[] dest,
        int destOffset,
        byte[] source,
        int sourceOffset,
        byte coverage)
        => BlendPbgraPixel(
            dest,
            destOffset,
            source[sourceOffset],
            source[sourceOffset + 1],
            source[sourceOffset + 2],
            source[sourceOffset + 3],
            coverage);

    /// <summary>
    /// Premultiplied source-over: each destination byte becomes source × coverage plus destination
    /// × (255 − effective alpha). Opaque pixels at full coverage simply overwrite, and an effective
    /// alpha of 0 leaves the destination untouched. The sums stay within a byte only while every
    /// colour byte is at most its alpha, as premultiplied data requires.
    /// </summary>
    private static void BlendPbgraPixel(
        byte[] dest,
        int destOffset,
        byte sourceB,
        byte sourceG,
        byte sourceR,
        byte sourceA,
        byte coverage)
    {
        if (sourceA == byte.MaxValue && coverage == byte.MaxValue)
        {
            dest[destOffset] = sourceB;
            dest[destOffset + 1] = sourceG;
            dest[destOffset + 2] = sourceR;
            dest[destOffset + 3] = byte.MaxValue;
            return;
        }

        var sourceAlpha = ScaleByte(sourceA, coverage);
        if (sourceAlpha is 0)
            return;

        if (sourceAlpha is byte.MaxValue)
        {
            dest[destOffset] = ScaleByte(sourceB, coverage);
            dest[destOffset + 1] = ScaleByte(sourceG, coverage);
            dest[destOffset + 2] = ScaleByte(sourceR, coverage);
            dest[destOffset + 3] = sourceAlpha;
            return;
        }

        // Example: source B = 100 and A = 128 at coverage 255 over an opaque destination with B =
        // 200 gives inverseAlpha 127, so B = 100 + ScaleByte(200, 127) = 100 + 100 = 200 and alpha
        // = 128 + 127 = 255.
        var inverseAlpha = 255 - sourceAlpha;
        dest[destOffset] = (byte)(ScaleByte(sourceB, coverage) + ScaleByte(dest[destOffset], (byte)inverseAlpha));
        dest[destOffset + 1] = (byte)(ScaleByte(sourceG, coverage) + ScaleByte(dest[destOffset + 1], (byte)inverseAlpha));
        dest[destOffset + 2] = (byte)(ScaleByte(sourceR, coverage) + ScaleByte(dest[destOffset + 2], (byte)inverseAlpha));
        dest[destOffset + 3] = (byte)(sourceAlpha + ScaleByte(dest[destOffset + 3], (byte)inverseAlpha));
    }

    /// <summary>
    /// Reads the four pixels around (x, y) and interpolates each channel separately. The right and
    /// bottom neighbours clamp to the last column and row, so at the edge both taps are the same
    /// pixel. x = 2.25 uses columns 2 and 3 with tx = 0.25.
    /// </summary>
    private static void SampleBilinearPbgra(
        byte[] pixels,
        int width,
        int height,
        int stride,
        double x,
        double y,
        out byte b,
        out byte g,
        out byte r,
        out byte a)
    {
        var x0 = Math.Clamp((int)Math.Floor(x), 0, width - 1);
        var y0 = Math.Clamp((int)Math.Floor(y), 0, height - 1);
        var x1 = Math.Min(width - 1, x0 + 1);
        var y1 = Math.Min(height - 1, y0 + 1);
        var tx = x - x0;
        var ty = y - y0;

        var topLeft = y0 * stride + x0 * 4;
        var topRight = y0 * stride + x1 * 4;
        var bottomLeft = y1 * stride + x0 * 4;
        var bottomRight = y1 * stride + x1 * 4;

        b = LerpByte(pixels[topLeft], pixels[topRight], pixels[bottomLeft], pixels[bottomRight], tx, ty);
        g = LerpByte(pixels[topLeft + 1], pixels[topRight + 1], pixels[bottomLeft + 1], pixels[bottomRight + 1], tx, ty);
        r = LerpByte(pixels[topLeft + 2], pixels[topRight + 2], pixels[bottomLeft + 2], pixels[bottomRight + 2], tx, ty);
        a = LerpByte(pixels[topLeft + 3], pixels[topRight + 3], pixels[bottomLeft + 3], pixels[bottomRight + 3], tx, ty);
    }

    /// <summary>
    /// Interpolates both rows horizontally, then blends them vertically, rounds and clamps to a
    /// byte. For corners 0, 100, 100, 200 with tx = 0.25 and ty = 0.5: top = 25, bottom = 125,
    /// result 75.
    /// </summary>
    private static byte LerpByte(
        byte topLeft,
        byte topRight,
        byte bottomLeft,
        byte bottomRight,
        double tx,
        double ty)
    {
        var top = topLeft + (topRight - topLeft) * tx;
        var bottom = bottomLeft + (bottomRight - bottomLeft) * tx;
        return (byte)Math.Clamp(Math.Round(top + (bottom - top) * ty), 0, 255);
    }

    /// <summary>
    /// Converts Stopwatch timestamp ticks to milliseconds; with a Frequency of 10,000,000 ticks per
    /// second, 25,000 ticks give 2.5 ms.
    /// </summary>
    private static double ToMilliseconds(long ticks)
        => ticks * 1000d / Stopwatch.Frequency;
}

/// <summary>
/// Input for MergePixelSnapshot. BasePixels is laid out with Stride for Width × Height and is
/// copied, not modified. DrawingPixels is optional and read with its own DrawingStride, and Images
/// are painted in array order.
/// </summary>
internal readonly record struct PixelMergeSnapshot(
    byte[] BasePixels,
    int Width,
    int Height,
    int Stride,
    double DpiX,
    double DpiY,
    byte[]? DrawingPixels,
    int DrawingStride,
    PixelImageSnapshot[] Images);
