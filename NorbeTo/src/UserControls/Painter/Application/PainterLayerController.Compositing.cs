/*
 * Flattens the visible drawing layers into one frozen premultiplied BGRA bitmap by blending each
 * layer, bottom to top, into a plain byte buffer. Layers whose pixel tiles can be blended directly
 * are grouped into runs, which may be served from a small cache keyed by a per-run signature;
 * other layers are rendered to bitmaps and blended at full coverage. The async variant captures a
 * snapshot of layer pixels, masks and frozen bitmaps on the calling thread, then does the blending
 * in a background task. The rest of the file keeps pinned layers at the front, saves and restores
 * drawing-layer state for history, and answers mask and lock queries.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Diagnostics;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NorbeTo.UserControls.Painter.History;
using NorbeTo.UserControls.Painter.History.Commands;
using NorbeTo.UserControls.Painter.Rendering;

namespace NorbeTo.UserControls.Painter.Application;

internal sealed partial class PainterLayerController
{
    /// <summary>
    /// Returns null when there is no painter surface or when nothing was blended. Items are walked
    /// in reverse, so the last item in the collection is blended first and index 0 ends up on top.
    /// Consecutive pixel-only layers are gathered into pixelRun and blended together by
    /// FlushPixelRun; any other item closes the current run first.
    /// </summary>
    public BitmapSource? RenderVisibleDrawingLayersBitmap(ObservableCollection<PainterLayerItem> painterLayers, DrawingLayerContext context)
    {
        if (!context.HasPainterSurface)
        {
            return null;
        }

        var totalStart = Stopwatch.GetTimestamp();
        int width = context.PainterBitmapWidth;
        int height = context.PainterBitmapHeight;
        // Four bytes per pixel with no row padding, so a 1000 pixel wide surface gives a stride of
        // 4000 and a buffer of height * 4000 bytes, starting fully transparent.
        int stride = width * 4;
        var composeTarget = new byte[height * stride];
        bool hasContent = false;
        int pixelLayers = 0;
        int bitmapLayers = 0;
        int cachedRunLayers = 0;
        int cachedRuns = 0;
        // These tick counters and layer counts only feed the debug line written at the end.
        long pixelTicks = 0;
        long bitmapTicks = 0;
        long cachedRunTicks = 0;
        var pixelRun = new List<PainterDrawingLayer>();

        // Blends the pending run, then empties it so the next run starts fresh. A cache hit on the
        // run's signature replaces the per-layer work with one full-surface blend; on a miss, or
        // if the cached pixels can't be copied, each layer's tiles are blended with its masks.
        void FlushPixelRun()
        {
            if (pixelRun.Count == 0)
            {
                return;
            }

            // Copies the run before clearing the shared list, because the signature and the blend
            // loop still need the layers.
            var run = pixelRun.ToArray();
            pixelRun.Clear();

            string runSignature = CreateVisibleDrawingLayersSignature(run, context);
            if (session.DrawingLayerRunBitmapCache.TryGetValue(runSignature, out var cachedBitmap) &&
                PainterPixelCompositor.TryCopyPbgraPixels(cachedBitmap, out var runPixels, out int runStride))
            {
                var cachedRunStart = Stopwatch.GetTimestamp();
                CompositeFullPbgraBitmap(composeTarget, width, height, stride, runPixels, runStride);
                cachedRunTicks += Stopwatch.GetTimestamp() - cachedRunStart;
                cachedRuns++;
                // Counts every layer the cached bitmap stood for, not just the one blend.
                cachedRunLayers += run.Length;
                hasContent = true;
                return;
            }

            foreach (var layer in run)
            {
                var pixelStart = Stopwatch.GetTimestamp();
                CompositePainterLayerPixels(
                    composeTarget,
                    width,
                    height,
                    stride,
                    layer.Pixels!,
                    GetDrawingLayerIdentity(layer),
                    context);
                pixelTicks += Stopwatch.GetTimestamp() - pixelStart;
                pixelLayers++;
                hasContent = true;
            }
        }

        foreach (var layerItem in painterLayers.Reverse())
        {
            // A non-drawing item breaks the run so a cached run only ever covers layers that sit
            // next to each other with nothing between them.
            if (layerItem.Kind != PainterLayerKind.Drawing ||
                layerItem.Target is not PainterDrawingLayer layer)
            {
                FlushPixelRun();
                continue;
            }

            // Hidden or empty drawing layers also end the run, which keeps the signature of a run
            // matched to an unbroken set of layers.
            if (!layerItem.IsVisible || !layer.HasContent)
            {
                FlushPixelRun();
                continue;
            }

            if (CanUsePixelOnlyVisual(layer, context))
            {
                pixelRun.Add(layer);
                continue;
            }

            // The pending run must be blended before this layer so the bottom-to-top order is
            // kept.
            FlushPixelRun();

            var bitmapStart = Stopwatch.GetTimestamp();
            var bitmap = RenderDrawingLayerBitmap(layer, context);
            // A layer that renders to null or whose pixels can't be copied is skipped without
            // marking content, though its time is still counted.
            if (bitmap is not null &&
                PainterPixelCompositor.TryCopyPbgraPixels(bitmap, out var layerPixels, out int layerStride))
            {
                CompositeFullPbgraBitmap(composeTarget, width, height, stride, layerPixels, layerStride);
                bitmapLayers++;
                hasContent = true;
            }
            bitmapTicks += Stopwatch.GetTimestamp() - bitmapStart;
        }

        // Blends a run that reaches the top of the stack, since the loop only flushes when it
        // meets a breaking item.
        FlushPixelRun();

        if (!hasContent)
        {
            return null;
        }

        var frozenBitmap = PainterWpfRenderHelpers.CreateFrozenBitmap(
            width,
            height,
            context.PainterDpiX,
            context.PainterDpiY,
            composeTarget,
            stride);
        PainterDebug.Write($"[Painter][Render] RenderVisibleDrawingLayersBitmapPixels totalMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - totalStart):0.###} pixelMs={TicksToMilliseconds(pixelTicks):0.###} bitmapMs={TicksToMilliseconds(bitmapTicks):0.###} cachedRunMs={TicksToMilliseconds(cachedRunTicks):0.###} pixelLayers={pixelLayers} bitmapLayers={bitmapLayers} cachedRuns={cachedRuns} cachedRunLayers={cachedRunLayers} size={width}x{height}");
        return frozenBitmap;
    }

    /// <summary>
    /// Returns a completed null task when there is no surface or no visible drawing layer with
    /// content. Otherwise the snapshot is taken right away on the calling thread, and only the
    /// blending runs in Task.Run, so the background work reads nothing but what the snapshot holds.
    /// </summary>
    public Task<BitmapSource?> RenderVisibleDrawingLayersBitmapAsync(ObservableCollection<PainterLayerItem> painterLayers, DrawingLayerContext context)
    {
        if (!context.HasPainterSurface)
        {
            return Task.FromResult<BitmapSource?>(null);
        }

        var totalStart = Stopwatch.GetTimestamp();
        var snapshotStart = Stopwatch.GetTimestamp();
        var snapshot = CaptureVisibleDrawingLayersSnapshot(painterLayers, context);
        long snapshotTicks = Stopwatch.GetTimestamp() - snapshotStart;
        // Unlike the sync path, this checks for items before blending; an item list that blends to
        // nothing still yields a transparent bitmap.
        if (snapshot.Items.Length == 0)
        {
            return Task.FromResult<BitmapSource?>(null);
        }

        return Task.Run(() =>
        {
            var composeStart = Stopwatch.GetTimestamp();
            var bitmap = RenderDrawingSnapshot(snapshot);
            PainterDebug.Write($"[Painter][Render] RenderVisibleDrawingLayersBitmapAsync totalMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - totalStart):0.###} snapshotMs={TicksToMilliseconds(snapshotTicks):0.###} composeMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - composeStart):0.###} items={snapshot.Items.Length} pixelItems={snapshot.Items.Count(item => item.LayerPixels is not null)} bitmapItems={snapshot.Items.Count(item => item.Bitmap is not null)} size={snapshot.Width}x{snapshot.Height}");
            return (BitmapSource?)bitmap;
        });
    }

    /// <summary>
    /// Gathers, bottom to top, everything the background blend needs. Pixel-only layers keep their
    /// tiles plus mask data taken now; other layers are rendered here and frozen so another thread
    /// may read them. Layers whose bitmap is null or can't be frozen are left out.
    /// </summary>
    private DrawingComposeSnapshot CaptureVisibleDrawingLayersSnapshot(ObservableCollection<PainterLayerItem> painterLayers, DrawingLayerContext context)
    {
        var items = new List<DrawingComposeItem>();

        foreach (var layerItem in painterLayers.Reverse())
        {
            if (layerItem.Kind != PainterLayerKind.Drawing ||
                layerItem.Target is not PainterDrawingLayer layer ||
                !layerItem.IsVisible ||
                !layer.HasContent)
            {
                continue;
            }

            string identity = GetDrawingLayerIdentity(layer);
            var layerMask = context.GetExistingLayerMask(identity);
            // A mask that is fully visible is stored as null, so the snapshot alpha lookup can
            // skip it without a visibility flag.
            byte[]? layerMaskPixels = layerMask is not null && !layerMask.IsFullyVisible
                ? layerMask.CopyPixels()
                : null;
            int layerMaskWidth = layerMaskPixels is null ? 0 : layerMask!.Width;
            int layerMaskHeight = layerMaskPixels is null ? 0 : layerMask!.Height;
            session.ShapeMasks.TryGetValue(identity, out var shapeMask);
            // The shape alpha is copied with ToArray so later edits to the mask array don't reach
            // the snapshot; an empty alpha array counts as no shape mask.
            byte[]? shapeMaskPixels = shapeMask?.Alpha is { Length: > 0 } alpha
                ? alpha.ToArray()
                : null;
            // Sizes are zero whenever the matching pixel array is null, and the alpha lookup
            // treats a zero size as no mask.
            int shapeMaskWidth = shapeMaskPixels is null ? 0 : shapeMask!.AlphaWidth;
            int shapeMaskHeight = shapeMaskPixels is null ? 0 : shapeMask!.AlphaHeight;

            if (CanUsePixelOnlyVisual(layer, context))
            {
                items.Add(new DrawingComposeItem(
                    layer.Pixels!,
                    null,
                    layerMaskPixels,
                    layerMaskWidth,
                    layerMaskHeight,
                    shapeMaskPixels,
                    shapeMaskWidth,
                    shapeMaskHeight));
                continue;
            }

            var bitmap = RenderDrawingLayerBitmap(layer, context);
            if (bitmap is not null && TryEnsureFrozen(bitmap, out var frozen))
            {
                // Bitmap items carry no mask data and are blended at full coverage.
                items.Add(new DrawingComposeItem(
                    null,
                    frozen,
                    null,
                    0,
                    0,
                    null,
                    0,
                    0));
            }
        }

        return new DrawingComposeSnapshot(
            context.PainterBitmapWidth,
            context.PainterBitmapHeight,
            context.PainterDpiX,
            context.PainterDpiY,
            items.ToArray());
    }

    /// <summary>
    /// Runs on the background task, so it touches only the snapshot and frozen bitmaps. Items are
    /// blended in stored order, which is bottom to top.
    /// </summary>
    private static BitmapSource RenderDrawingSnapshot(DrawingComposeSnapshot snapshot)
    {
        var composeTarget = new byte[snapshot.Height * snapshot.Width * 4];
        int targetStride = snapshot.Width * 4;

        foreach (var item in snapshot.Items)
        {
            if (item.LayerPixels is not null)
            {
                CompositePainterLayerPixelsSnapshot(composeTarget, snapshot.Width, snapshot.Height, targetStride, item);
                continue;
            }

            if (item.Bitmap is not null &&
                PainterPixelCompositor.TryCopyPbgraPixels(item.Bitmap, out var bitmapPixels, out int bitmapStride))
            {
                CompositeFullPbgraBitmap(composeTarget, snapshot.Width, snapshot.Height, targetStride, bitmapPixels, bitmapStride);
            }
        }

        return PainterWpfRenderHelpers.CreateFrozenBitmap(
            snapshot.Width,
            snapshot.Height,
            snapshot.DpiX,
            snapshot.DpiY,
            composeTarget,
            targetStride);
    }

    /// <summary>
    /// Same tile walk as CompositePainterLayerPixels, but reads mask alpha from the snapshot's
    /// arrays instead of live mask objects.
    /// </summary>
    private static void CompositePainterLayerPixelsSnapshot(
        byte[] target,
        int targetWidth,
        int targetHeight,
        int targetStride,
        DrawingComposeItem item)
    {
        var layerPixels = item.LayerPixels!;

        foreach (var tile in layerPixels.Tiles)
        {
            int tileStride = tile.Width * 4;
            for (int row = 0; row < tile.Height; row++)
            {
                int y = tile.Y + row;
                // Rows outside the surface are skipped whole; sourceRow and targetRow are worked
                // out per row, so skipping needs no offset fix-up.
                if (y < 0 || y >= targetHeight)
                {
                    continue;
                }

                int sourceRow = row * tileStride;
                // Can point before the row start when tile.X is negative. With tile.X = -2 the
                // offset starts 8 bytes early, columns 0 and 1 are skipped, and column 2 lands on
                // x = 0 at exactly y * targetStride.
                int targetRow = y * targetStride + tile.X * 4;

                for (int col = 0; col < tile.Width; col++)
                {
                    int x = tile.X + col;
                    if (x < 0 || x >= targetWidth)
                    {
                        // Both offsets still step by one pixel so later columns stay lined up with
                        // their source bytes.
                        sourceRow += 4;
                        targetRow += 4;
                        continue;
                    }

                    // Fully transparent source pixels are skipped before the mask lookup, since
                    // they can't change the target.
                    if (tile.Pixels[sourceRow + 3] != 0)
                    {
                        byte effectiveAlpha = GetEffectiveLayerAlpha(
                            item.MaskPixels,
                            item.MaskWidth,
                            item.MaskHeight,
                            item.ShapeAlpha,
                            item.ShapeWidth,
                            item.ShapeHeight,
                            x,
                            y);
                        BlendPbgraPixel(target, targetRow, tile.Pixels, sourceRow, effectiveAlpha);
                    }

                    sourceRow += 4;
                    targetRow += 4;
                }
            }
        }
    }

    /// <summary>
    /// Blends a list of pixel-only layers into a fresh surface and returns null when the list is
    /// empty or no layer in it can be blended as pixels. Layers that need bitmap rendering are
    /// skipped rather than rendered.
    /// </summary>
    private BitmapSource? RenderPixelDrawingLayerRunBitmap(
        IReadOnlyList<PainterDrawingLayer> layers,
        DrawingLayerContext context)
    {
        if (layers.Count == 0)
        {
            return null;
        }

        int width = context.PainterBitmapWidth;
        int height = context.PainterBitmapHeight;
        int stride = width * 4;
        var composeTarget = new byte[height * stride];
        bool hasContent = false;

        foreach (var layer in layers)
        {
            if (!CanUsePixelOnlyVisual(layer, context))
            {
                continue;
            }

            CompositePainterLayerPixels(
                composeTarget,
                width,
                height,
                stride,
                layer.Pixels!,
                GetDrawingLayerIdentity(layer),
                context);
            hasContent = true;
        }

        if (!hasContent)
        {
            return null;
        }

        return PainterWpfRenderHelpers.CreateFrozenBitmap(
            width,
            height,
            context.PainterDpiX,
            context.PainterDpiY,
            composeTarget,
            stride);
    }

    /// <summary>
    /// Builds a run bitmap from the cached bitmap of the same run minus its last layer, blending
    /// only that last (topmost) layer on top. Returns null with usedIncremental false when the run
    /// has fewer than two layers, the shorter run isn't cached, the top layer isn't pixel-only, or
    /// the cached pixels can't be copied.
    /// </summary>
    private BitmapSource? TryRenderPixelDrawingLayerRunBitmapIncremental(
        IReadOnlyList<PainterDrawingLayer> layers,
        string runSignature,
        DrawingLayerContext context,
        out bool usedIncremental)
    {
        usedIncremental = false;
        if (layers.Count < 2)
        {
            return null;
        }

        var previousLayers = layers.Take(layers.Count - 1).ToArray();
        var previousSignature = CreateVisibleDrawingLayersSignature(previousLayers, context);
        if (!session.DrawingLayerRunBitmapCache.TryGetValue(previousSignature, out var cachedBitmap))
        {
            return null;
        }

        var topLayer = layers[layers.Count - 1];
        if (!CanUsePixelOnlyVisual(topLayer, context))
        {
            return null;
        }

        int width = context.PainterBitmapWidth;
        int height = context.PainterBitmapHeight;
        int stride = width * 4;
        if (!PainterPixelCompositor.TryCopyPbgraPixels(
                cachedBitmap,
                out var composeTarget,
                out int cachedStride))
        {
            return null;
        }

        // The cached bitmap may have padded rows; each row's first width * 4 bytes are copied into
        // a tightly packed buffer so the blend can use stride width * 4.
        if (cachedStride != stride)
        {
            var normalizedTarget = new byte[height * stride];
            for (int y = 0; y < height; y++)
            {
                Buffer.BlockCopy(composeTarget, y * cachedStride, normalizedTarget, y * stride, stride);
            }

            composeTarget = normalizedTarget;
        }

        CompositePainterLayerPixels(
            composeTarget,
            width,
            height,
            stride,
            topLayer.Pixels!,
            GetDrawingLayerIdentity(topLayer),
            context);
        usedIncremental = true;
        var result = PainterWpfRenderHelpers.CreateFrozenBitmap(
            width,
            height,
            context.PainterDpiX,
            context.PainterDpiY,
            composeTarget,
            stride);
        // runSignature is used only for its length in this log line.
        PainterDebug.Write($"[Painter][Render] PixelRunIncremental totalLayers={layers.Count} previousLayers={previousLayers.Length} size={width}x{height} signatureUpdated={runSignature.Length}");
        return result;
    }

    /// <summary>
    /// Keeps at most six run bitmaps, removing the oldest first. A signature is queued only when it
    /// is new, so overwriting an existing entry keeps its old place in the queue. For example,
    /// adding a seventh new signature dequeues and removes the first one added.
    /// </summary>
    private void CacheDrawingLayerRunBitmap(string signature, BitmapSource bitmap)
    {
        if (!session.DrawingLayerRunBitmapCache.ContainsKey(signature))
        {
            session.DrawingLayerRunBitmapCacheOrder.Enqueue(signature);
        }

        session.DrawingLayerRunBitmapCache[signature] = bitmap;
        while (session.DrawingLayerRunBitmapCacheOrder.Count > 6)
        {
            var oldest = session.DrawingLayerRunBitmapCacheOrder.Dequeue();
            // Stops the entry just written from being removed if its own signature is the one
            // dequeued.
            if (!string.Equals(oldest, signature, StringComparison.Ordinal))
            {
                session.DrawingLayerRunBitmapCache.Remove(oldest);
            }
        }
    }

    /// <summary>
    /// Visibility comes from the matching layer item when one targets this layer, and from the
    /// layer's own flag otherwise. The query is lazy, so the collection is searched again each time
    /// it is enumerated.
    /// </summary>
    private IEnumerable<PainterDrawingLayer> GetVisibleContentDrawingLayers(ObservableCollection<PainterLayerItem> painterLayers)
    {
        return session.DrawingLayers.Where(layer =>
        {
            var item = painterLayers.FirstOrDefault(item => ReferenceEquals(item.Target, layer));
            return (item?.IsVisible ?? layer.IsVisible) && layer.HasContent;
        });
    }

    /// <summary>
    /// Builds a cache key like "WxH|id:hash:tiles:strokes:maskVersion:shapeVersion" for each layer
    /// in order. The hash is RuntimeHelpers.GetHashCode of the pixels object, so it follows object
    /// identity, not pixel contents; swapping in a new pixels object changes the key, while edits
    /// inside the same object change it only through tile count, stroke count or mask versions. A
    /// missing mask shows as -1.
    /// </summary>
    private string CreateVisibleDrawingLayersSignature(
        IReadOnlyList<PainterDrawingLayer> layers,
        DrawingLayerContext context)
    {
        var builder = new System.Text.StringBuilder();
        builder.Append(context.PainterBitmapWidth);
        builder.Append('x');
        builder.Append(context.PainterBitmapHeight);
        foreach (var layer in layers)
        {
            var identity = GetDrawingLayerIdentity(layer);
            var layerMask = context.GetExistingLayerMask(identity);
            session.ShapeMasks.TryGetValue(identity, out var shapeMask);
            builder.Append('|');
            builder.Append(layer.Id);
            builder.Append(':');
            builder.Append(layer.Pixels is not null ? RuntimeHelpers.GetHashCode(layer.Pixels) : 0);
            builder.Append(':');
            builder.Append(layer.Pixels?.Tiles.Length ?? 0);
            builder.Append(':');
            builder.Append(layer.Strokes.Count);
            builder.Append(':');
            builder.Append(layerMask?.Version ?? -1);
            builder.Append(':');
            builder.Append(shapeMask?.Version ?? -1);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Looks up the layer and shape masks once per layer, then walks each tile row by row, clipping
    /// to the surface and blending each non-transparent pixel scaled by the combined mask alpha.
    /// </summary>
    private void CompositePainterLayerPixels(
        byte[] target,
        int targetWidth,
        int targetHeight,
        int targetStride,
        PainterLayerPixels layerPixels,
        string identity,
        DrawingLayerContext context)
    {
        var layerMask = context.GetExistingLayerMask(identity);
        session.ShapeMasks.TryGetValue(identity, out var shapeMask);
        foreach (var tile in layerPixels.Tiles)
        {
            int tileStride = tile.Width * 4;
            for (int row = 0; row < tile.Height; row++)
            {
                int y = tile.Y + row;
                if (y < 0 || y >= targetHeight)
                {
                    continue;
                }

                int sourceRow = row * tileStride;
                // With a negative tile.X this offset starts before the row; the clipped columns
                // below step past those bytes without indexing them.
                int targetRow = y * targetStride + tile.X * 4;

                for (int col = 0; col < tile.Width; col++)
                {
                    int x = tile.X + col;
                    if (x < 0 || x >= targetWidth)
                    {
                        sourceRow += 4;
                        targetRow += 4;
                        continue;
                    }

                    if (tile.Pixels[sourceRow + 3] != 0)
                    {
                        byte effectiveAlpha = GetEffectiveLayerAlpha(layerMask, shapeMask, x, y);
                        BlendPbgraPixel(target, targetRow, tile.Pixels, sourceRow, effectiveAlpha);
                    }

                    sourceRow += 4;
                    targetRow += 4;
                }
            }
        }
    }

    /// <summary>
    /// Starts fully opaque, takes the layer mask value unless the mask is fully visible, then
    /// multiplies by the shape alpha. For example, mask 128 and shape 128 give 128 * 128 / 255 =
    /// 64.
    /// </summary>
    private static byte GetEffectiveLayerAlpha(PainterLayerMask? mask, PainterShapeMask? shapeMask, int x, int y)
    {
        int alpha = 255;
        if (mask is not null && !mask.IsFullyVisible)
        {
            // Coordinates past the mask edge are clamped, so pixels outside the mask reuse the
            // nearest edge value.
            int maskX = Math.Clamp(x, 0, mask.Width - 1);
            int maskY = Math.Clamp(y, 0, mask.Height - 1);
            alpha = mask.GetAlpha(maskX, maskY);
        }

        var shapeAlpha = shapeMask?.Alpha;
        if (shapeAlpha is { Length: > 0 } &&
            shapeMask!.AlphaWidth > 0 &&
            shapeMask.AlphaHeight > 0)
        {
            int shapeX = Math.Clamp(x, 0, shapeMask.AlphaWidth - 1);
            int shapeY = Math.Clamp(y, 0, shapeMask.AlphaHeight - 1);
            // Integer multiply then divide keeps the result within 0 to 255 when both inputs are.
            alpha = alpha * shapeAlpha[shapeY * shapeMask.AlphaWidth + shapeX] / 255;
        }

        return (byte)alpha;
    }

    /// <summary>
    /// Array form used by snapshot blending; a fully visible layer mask was already stored as null,
    /// so only null and zero sizes are checked here.
    /// </summary>
    private static byte GetEffectiveLayerAlpha(byte[]? maskPixels, int maskWidth, int maskHeight, byte[]? shapeAlpha, int shapeWidth, int shapeHeight, int x, int y)
    {
        int alpha = 255;
        if (maskPixels is not null &&
            maskWidth > 0 &&
            maskHeight > 0)
        {
            int mx = Math.Clamp(x, 0, maskWidth - 1);
            int my = Math.Clamp(y, 0, maskHeight - 1);
            alpha = maskPixels[my * maskWidth + mx];
        }

        if (shapeAlpha is not null &&
            shapeWidth > 0 &&
            shapeHeight > 0)
        {
            int sx = Math.Clamp(x, 0, shapeWidth - 1);
            int sy = Math.Clamp(y, 0, shapeHeight - 1);
            alpha = alpha * shapeAlpha[sy * shapeWidth + sx] / 255;
        }

        return (byte)alpha;
    }

    /// <summary>
    /// An unfrozen bitmap is cloned and the clone frozen, leaving the source untouched. If cloning
    /// or freezing throws, it returns false with the source in the out value, and the caller drops
    /// that layer.
    /// </summary>
    private static bool TryEnsureFrozen(BitmapSource source, out BitmapSource frozen)
    {
        try
        {
            if (source.IsFrozen)
            {
                frozen = source;
                return true;
            }

            frozen = source.Clone();
            frozen.Freeze();
            return true;
        }
        catch
        {
            frozen = source;
            return false;
        }
    }

    /// <summary>
    /// Blends a whole source bitmap over the target at full coverage. The source stride may include
    /// row padding, so each row starts at y * sourceStride while only width pixels are read.
    /// </summary>
    private static void CompositeFullPbgraBitmap(
        byte[] target,
        int width,
        int height,
        int targetStride,
        byte[] source,
        int sourceStride)
    {
        for (int y = 0; y < height; y++)
        {
            int targetRow = y * targetStride;
            int sourceRow = y * sourceStride;
            for (int x = 0; x < width; x++)
            {
                BlendPbgraPixel(target, targetRow, source, sourceRow, 255);
                targetRow += 4;
                sourceRow += 4;
            }
        }
    }

    /// <summary>
    /// Premultiplied source-over: the source channels are scaled by coverage, then the destination
    /// is kept in proportion to 255 minus the scaled alpha. A scaled alpha of 0 leaves the target
    /// as it is.
    /// </summary>
    private static void BlendPbgraPixel(byte[] target, int targetOffset, byte[] source, int sourceOffset, byte coverage)
    {
        byte alpha = PainterPixelCompositor.ScaleByte(source[sourceOffset + 3], coverage);
        if (alpha == 0)
        {
            return;
        }

        byte blue = PainterPixelCompositor.ScaleByte(source[sourceOffset], coverage);
        byte green = PainterPixelCompositor.ScaleByte(source[sourceOffset + 1], coverage);
        byte red = PainterPixelCompositor.ScaleByte(source[sourceOffset + 2], coverage);

        // An opaque result fully hides the destination, so the scaled source is written directly.
        if (alpha == 255)
        {
            target[targetOffset] = blue;
            target[targetOffset + 1] = green;
            target[targetOffset + 2] = red;
            target[targetOffset + 3] = alpha;
            return;
        }

        // With alpha 200, the destination keeps a weight of 55 and the scaled source is added to
        // it.
        byte inverseAlpha = (byte)(255 - alpha);
        target[targetOffset] = (byte)(blue + PainterPixelCompositor.ScaleByte(target[targetOffset], inverseAlpha));
        target[targetOffset + 1] = (byte)(green + PainterPixelCompositor.ScaleByte(target[targetOffset + 1], inverseAlpha));
        target[targetOffset + 2] = (byte)(red + PainterPixelCompositor.ScaleByte(target[targetOffset + 2], inverseAlpha));
        target[targetOffset + 3] = (byte)(alpha + PainterPixelCompositor.ScaleByte(target[targetOffset + 3], inverseAlpha));
    }

    /// <summary>
    /// Moves pinned items to the front while keeping their relative order and the order of the
    /// others. For [A, P1, B, P2], P1 moves to index 0, giving [P1, A, B, P2]; then P2 moves to
    /// index 1, giving [P1, P2, A, B]. Because compositing walks the list in reverse, the front
    /// items end up on top.
    /// </summary>
    public void EnforcePinnedLayerOrder(ObservableCollection<PainterLayerItem> painterLayers)
    {
        int insertIndex = 0;
        for (int index = 0; index < painterLayers.Count; index++)
        {
            if (painterLayers[index].IsPinned)
            {
                if (index != insertIndex)
                {
                    // Move keeps the item instances and raises a move change on the collection
                    // instead of a remove and add.
                    painterLayers.Move(index, insertIndex);
                }

                insertIndex++;
            }
        }
    }

    /// <summary>
    /// Captures one snapshot per drawing layer in session order.
    /// </summary>
    public NorbeTo.UserControls.Painter.History.Commands.DrawingLayerSnapshot[] CaptureDrawingLayerSnapshots()
    {
        return session.DrawingLayers.Select(CaptureDrawingLayerSnapshot).ToArray();
    }

    /// <summary>
    /// Replaces all drawing layers with ones rebuilt from the snapshots. The active layer is
    /// cleared first so nothing points at a removed layer during the rebuild.
    /// </summary>
    public void RestoreDrawingLayers(
        IReadOnlyList<NorbeTo.UserControls.Painter.History.Commands.DrawingLayerSnapshot> snapshots,
        int activeLayerId,
        DrawingLayerContext context)
    {
        session.DrawingLayers.Clear();
        session.ActiveDrawingLayer = null;

        foreach (var snapshot in snapshots)
        {
            session.DrawingLayers.Add(PainterLayerStateService.RestoreDrawingLayer(snapshot));
        }

        if (session.DrawingLayers.Count == 0)
        {
            // With no layers, ids start again at 1 and no layer is active.
            session.NextDrawingLayerId = 1;
        }
        else
        {
            // The next id is one past the highest restored id, so new layers can't reuse a
            // restored id.
            session.NextDrawingLayerId = session.DrawingLayers.Max(layer => layer.Id) + 1;
            // If the saved active id is not among the restored layers, the first layer becomes
            // active.
            session.ActiveDrawingLayer = session.DrawingLayers.FirstOrDefault(layer => layer.Id == activeLayerId)
                ?? session.DrawingLayers[0];
        }

        // The active layer is loaded onto the surface before visuals are refreshed.
        LoadActiveDrawingLayerToSurface(context);
        RefreshDrawingLayerVisuals(context.PainterLayers(), null, context);
    }

    /// <summary>
    /// Restores only the mask slot bookkeeping from the snapshots, then logs counts and the state
    /// of AI-generated layers.
    /// </summary>
    public void RestoreLayerStates(IReadOnlyList<NorbeTo.UserControls.Painter.History.Commands.DrawingLayerSnapshot> snapshots)
    {
        PainterLayerStateService.RestoreLayerMaskSlots(session, snapshots);
        PainterDebug.Write($"[Painter][LayerState][Restore] snapshots={snapshots.Count} maskSlots={snapshots.Count(snapshot => snapshot.HasLayerMask)} layersWithMask={session.LayersWithMask.Count} ai={DescribeSnapshotLayerStates(snapshots)}");
    }

    private NorbeTo.UserControls.Painter.History.Commands.DrawingLayerSnapshot CaptureDrawingLayerSnapshot(PainterDrawingLayer layer)
    {
        // A layer counts as masked when its identity is in either the set of masked layers or the
        // mask dictionary.
        bool hasLayerMask = session.LayersWithMask.Contains(GetDrawingLayerIdentity(layer))
            || session.LayerMasks.ContainsKey(GetDrawingLayerIdentity(layer));
        return PainterLayerStateService.CaptureDrawingLayerSnapshot(layer, hasLayerMask);
    }

    /// <summary>
    /// Lists only AI-generated snapshots, joined by commas; the error field shows whether an error
    /// text is present, not the text.
    /// </summary>
    private static string DescribeSnapshotLayerStates(IReadOnlyList<NorbeTo.UserControls.Painter.History.Commands.DrawingLayerSnapshot> snapshots)
    {
        return string.Join(
            ",",
            snapshots
                .Where(snapshot => snapshot.ContentKind == PainterLayerContentKind.AiGenerated)
                .Select(snapshot => $"drawing:{snapshot.Id}:slot={snapshot.HasLayerMask} status={snapshot.Status} error={!string.IsNullOrWhiteSpace(snapshot.GenerationError)} pixels={snapshot.Pixels is not null}"));
    }

    /// <summary>
    /// Drawing and adjustment layers always report a mask; other kinds depend on their identity
    /// being registered. The identity can be passed in so the caller's value is used instead of
    /// computing it again.
    /// </summary>
    public bool LayerHasMask(PainterLayerItem layer, string? identity = null)
    {
        identity ??= GetLayerIdentity(layer);
        return layer.Kind is PainterLayerKind.Drawing or PainterLayerKind.Adjustment
            || session.LayersWithMask.Contains(identity)
            || session.LayerMasks.ContainsKey(identity);
    }

    public bool LayerHasShapeMask(string identity)
    {
        return session.ShapeMasks.ContainsKey(identity);
    }

    /// <summary>
    /// Pending selections always count as locked, and image items follow their own flag; every
    /// other layer reports unlocked.
    /// </summary>
    public bool LayerIsLocked(PainterLayerItem layer)
    {
        return layer.Kind == PainterLayerKind.PendingSelection
            || layer.Target is ImageItem { IsLocked: true };
    }
}
