/*
 * Produces the cropped Pbgra32 image for a rectangle or lasso marquee selection and manages the
 * marquee overlay canvas. The image comes from one of three sources. A pixel stack is composited
 * from a base bitmap plus layers with masks. A flattened bitmap is cropped, on a thread-pool
 * thread when it is frozen. The live ImageCanvas is rendered through a VisualBrush while overlays
 * are hidden. The stack and flattened paths then clear lasso pixels whose centres fall outside the
 * polygon. The remaining members reset marquee state, keep the overlay canvas above the drawing
 * canvases, remove tagged visuals, and provide geometry and debug-formatting helpers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using NorbeTo.UserControls.Painter.Application;
using NorbeTo.UserControls.Painter.History.Commands;
using Wpf.Ui.Controls;

namespace NorbeTo.UserControls.Painter;

public partial class PainterView
{
    /// <summary>
    /// Builds the selection from layers rather than a flattened image. The base crop is masked,
    /// each layer is blended over it in array order, then lasso clipping runs. pixelBounds is in
    /// base-bitmap pixels and must lie within the base bitmap for CopyPixels.
    /// </summary>
    private static BitmapSource CreateSelectedBitmapFromPixelStack(
        SelectedBitmapPixelStack stack,
        Int32Rect pixelBounds,
        IReadOnlyList<Point> points,
        bool isRectangle,
        Rect bounds,
        bool wasDirty)
    {
        PainterDebug.Write(
            $"[Painter][Marque][SelectedBitmap][PixelStack][Begin] kind={(isRectangle ? "Rectangle" : "Lasso")} " +
            $"bounds={FormatRect(bounds)} pixelBounds={FormatInt32Rect(pixelBounds)} full={FormatBitmap(stack.BaseBitmap)} layers={stack.Layers.Length} wasDirty={wasDirty}");

        // Converting to Pbgra32 lets all byte math below assume four premultiplied bytes per pixel
        // in B, G, R, A order.
        var source = stack.BaseBitmap.Format == PixelFormats.Pbgra32
            ? stack.BaseBitmap
            : new FormatConvertedBitmap(stack.BaseBitmap, PixelFormats.Pbgra32, null, 0);
        // Frozen bitmaps can be read from any thread.
        if (!source.IsFrozen && source.CanFreeze)
            source.Freeze();

        // Rows are tightly packed with no padding: a 10x3 region gives stride 40 and a 120-byte
        // buffer.
        var stride = pixelBounds.Width * 4;
        var pixels = new byte[stride * pixelBounds.Height];
        source.CopyPixels(pixelBounds, pixels, stride, 0);
        // The base mask is applied before any layer, so layers blend over base pixels that are
        // already masked.
        ApplyEffectiveMaskToSelectionPixels(pixels, stride, pixelBounds, stack.BaseMask, stack.BaseShapeMask);

        // Each layer contributes its tiles first, then its stroke bitmap, so later layers end up
        // on top.
        foreach (var layer in stack.Layers)
        {
            CompositeLayerSelectionPixels(pixels, stride, pixelBounds, layer);
            CompositeLayerSelectionBitmap(pixels, stride, pixelBounds, layer);
        }

        // Rectangle selections keep the whole crop; lassos keep only pixels whose centres lie
        // inside the polygon.
        if (!isRectangle)
        {
            for (var y = 0; y < pixelBounds.Height; y++)
            {
                for (var x = 0; x < pixelBounds.Width; x++)
                {
                    // Adding 0.5 tests the pixel centre in canvas coordinates: buffer pixel (0,0)
                    // of bounds at (10,20) is tested at (10.5,20.5).
                    var canvasPoint = new Point(pixelBounds.X + x + 0.5, pixelBounds.Y + y + 0.5);
                    if (IsPointInPolygon(canvasPoint, points))
                        continue;

                    var alphaOffset = y * stride + x * 4;
                    // All four channels are zeroed. In Pbgra32 a pixel with alpha 0 must also have
                    // zero colour to be a valid premultiplied value.
                    pixels[alphaOffset + 0] = 0;
                    pixels[alphaOffset + 1] = 0;
                    pixels[alphaOffset + 2] = 0;
                    pixels[alphaOffset + 3] = 0;
                }
            }
        }

        // The base bitmap's DPI is kept so the crop has the same physical size per pixel.
        var image = BitmapSource.Create(
            pixelBounds.Width,
            pixelBounds.Height,
            stack.BaseBitmap.DpiX,
            stack.BaseBitmap.DpiY,
            PixelFormats.Pbgra32,
            null,
            pixels,
            stride);
        image.Freeze();

        PainterDebug.Write($"[Painter][Marque][SelectedBitmap][PixelStack][Created] bitmap={FormatBitmap(image)}");
        return image;
    }

    /// <summary>
    /// Tiles are positioned in canvas pixel coordinates and each stores tightly packed rows of
    /// tile.Width*4 bytes. Only the overlap of each tile with the selection is visited; a null
    /// Pixels means the layer has no tiles.
    /// </summary>
    private static void CompositeLayerSelectionPixels(
        byte[] target,
        int targetStride,
        Int32Rect selectionBounds,
        SelectedBitmapPixelStackLayer layer)
    {
        if (layer.Pixels == null)
            return;

        foreach (var tile in layer.Pixels.Tiles)
        {
            var tileRightSelection = tile.X + tile.Width;
            var tileBottomSelection = tile.Y + tile.Height;
            // Example: selection X=100, W=50 spans 100..150 and tile X=128, W=64 spans 128..192,
            // so columns 128..150 are blended (22 pixels).
            var left = Math.Max(selectionBounds.X, tile.X);
            var top = Math.Max(selectionBounds.Y, tile.Y);
            var right = Math.Min(selectionBounds.X + selectionBounds.Width, tileRightSelection);
            var bottom = Math.Min(selectionBounds.Y + selectionBounds.Height, tileBottomSelection);
            // An empty intersection means the tile lies wholly outside the selection.
            if (left >= right || top >= bottom)
                continue;

            for (var y = top; y < bottom; y++)
            {
                // Target offsets are relative to the selection origin, source offsets to the tile
                // origin; both then advance four bytes per pixel.
                var targetOffset = (y - selectionBounds.Y) * targetStride + (left - selectionBounds.X) * 4;
                var sourceOffset = (y - tile.Y) * tile.Width * 4 + (left - tile.X) * 4;
                for (var x = left; x < right; x++)
                {
                    var sourceA = tile.Pixels[sourceOffset + 3];
                    // Fully transparent source pixels skip the mask lookup and the blend.
                    if (sourceA != 0)
                    {
                        var maskAlpha = GetEffectiveMaskAlpha(layer.Mask, layer.ShapeMask, x, y);
                        // Rounded divide by 255: sourceA 200 with maskAlpha 128 gives
                        // (25600+127)/255 = 100.
                        var sourceAlpha = (byte)((sourceA * maskAlpha + 127) / 255);
                        if (sourceAlpha != 0)
                            BlendPbgraOver(target, targetOffset, tile.Pixels, sourceOffset, sourceAlpha, maskAlpha);
                    }

                    targetOffset += 4;
                    sourceOffset += 4;
                }
            }
        }
    }

    /// <summary>
    /// The stroke bitmap is read from its own origin while mask lookups use canvas coordinates. Its
    /// pixel (x,y) therefore lands on selection pixel (x,y), as if it were already cropped to the
    /// selection. It must be at least as large as the selection.
    /// </summary>
    private static void CompositeLayerSelectionBitmap(
        byte[] target,
        int targetStride,
        Int32Rect selectionBounds,
        SelectedBitmapPixelStackLayer layer)
    {
        if (layer.StrokeBitmap == null)
            return;

        var source = layer.StrokeBitmap.Format == PixelFormats.Pbgra32
            ? layer.StrokeBitmap
            : new FormatConvertedBitmap(layer.StrokeBitmap, PixelFormats.Pbgra32, null, 0);
        // The whole stroke bitmap is copied, not just the selection region.
        var stride = source.PixelWidth * 4;
        var pixels = new byte[stride * source.PixelHeight];
        source.CopyPixels(pixels, stride, 0);

        for (var y = 0; y < selectionBounds.Height; y++)
        {
            var sourceOffset = y * stride;
            var targetOffset = y * targetStride;
            for (var x = 0; x < selectionBounds.Width; x++)
            {
                var sourceA = pixels[sourceOffset + 3];
                if (sourceA != 0)
                {
                    // The selection origin is added so masks are sampled in canvas coordinates.
                    var maskAlpha = GetEffectiveMaskAlpha(layer.Mask, layer.ShapeMask, selectionBounds.X + x, selectionBounds.Y + y);
                    var sourceAlpha = (byte)((sourceA * maskAlpha + 127) / 255);
                    if (sourceAlpha != 0)
                        BlendPbgraOver(target, targetOffset, pixels, sourceOffset, sourceAlpha, maskAlpha);
                }

                sourceOffset += 4;
                targetOffset += 4;
            }
        }
    }

    /// <summary>
    /// Scales all four premultiplied channels by the combined mask alpha in place. Scaling colour
    /// along with alpha keeps each colour value no larger than its alpha, as Pbgra32 requires.
    /// </summary>
    private static void ApplyEffectiveMaskToSelectionPixels(
        byte[] pixels,
        int stride,
        Int32Rect selectionBounds,
        PainterLayerMask? mask,
        PainterShapeMask? shapeMask)
    {
        // Skips the per-pixel loop when neither mask can lower any alpha.
        if ((mask == null || mask.IsFullyVisible) && !HasRenderedShapeMask(shapeMask))
            return;

        for (var y = 0; y < selectionBounds.Height; y++)
        {
            var maskY = selectionBounds.Y + y;
            var rowOffset = y * stride;
            for (var x = 0; x < selectionBounds.Width; x++)
            {
                var maskX = selectionBounds.X + x;
                var alpha = GetEffectiveMaskAlpha(mask, shapeMask, maskX, maskY);
                if (alpha == 255)
                    continue;

                var offset = rowOffset + x * 4;
                // Example: channel 200 at mask alpha 64 gives (12800+127)/255 = 50.
                pixels[offset + 0] = (byte)((pixels[offset + 0] * alpha + 127) / 255);
                pixels[offset + 1] = (byte)((pixels[offset + 1] * alpha + 127) / 255);
                pixels[offset + 2] = (byte)((pixels[offset + 2] * alpha + 127) / 255);
                pixels[offset + 3] = (byte)((pixels[offset + 3] * alpha + 127) / 255);
            }
        }
    }

    /// <summary>
    /// Combines the layer mask and shape mask by multiplying them, truncating the division. For
    /// example, 128 and 128 give 128*128/255 = 64. Either mask that is absent, fully visible or not
    /// rendered counts as 255.
    /// </summary>
    private static byte GetEffectiveMaskAlpha(PainterLayerMask? mask, PainterShapeMask? shapeMask, int x, int y)
    {
        var alpha = 255;
        if (mask != null && !mask.IsFullyVisible)
        {
            // ScaleCoordinate only clamps, so the mask is read on the canvas pixel grid, and
            // positions past its edge reuse the last row or column.
            var maskX = ScaleCoordinate(x, mask.Width);
            var maskY = ScaleCoordinate(y, mask.Height);
            alpha = mask.GetAlpha(maskX, maskY);
        }

        if (HasRenderedShapeMask(shapeMask))
        {
            var shapeX = ScaleCoordinate(x, shapeMask!.AlphaWidth);
            var shapeY = ScaleCoordinate(y, shapeMask.AlphaHeight);
            // Shape alpha is stored row-major with AlphaWidth bytes per row.
            alpha = alpha * shapeMask.Alpha[shapeY * shapeMask.AlphaWidth + shapeX] / 255;
        }

        return (byte)alpha;
    }

    /// <summary>
    /// A shape mask counts only if its alpha array is non-empty and exactly AlphaWidth*AlphaHeight
    /// long. That keeps the clamped index in GetEffectiveMaskAlpha inside the array.
    /// </summary>
    private static bool HasRenderedShapeMask(PainterShapeMask? shapeMask)
    {
        var alpha = shapeMask?.Alpha;
        return alpha != null &&
               alpha.Length > 0 &&
               shapeMask!.AlphaWidth > 0 &&
               shapeMask.AlphaHeight > 0 &&
               alpha.Length == shapeMask.AlphaWidth * shapeMask.AlphaHeight;
    }

    private static int ScaleCoordinate(int value, int targetSize)
    {
        // Clamps to 0..targetSize-1. With size 256, 300 becomes 255 and -4 becomes 0; a size of 0
        // or less always yields 0.
        return Math.Clamp(value, 0, Math.Max(0, targetSize - 1));
    }

    /// <summary>
    /// Premultiplied source-over: result = source*mask + target*(255-sourceAlpha)/255. Colour bytes
    /// are scaled by maskAlpha alone because they already carry the source's own alpha. The alpha
    /// byte uses sourceAlpha, which is sourceA already scaled by the mask. With sourceAlpha 255,
    /// the target is replaced outright.
    /// </summary>
    private static void BlendPbgraOver(
        byte[] target,
        int targetOffset,
        byte[] source,
        int sourceOffset,
        byte sourceAlpha,
        byte maskAlpha)
    {
        var inverseAlpha = 255 - sourceAlpha;
        target[targetOffset + 0] = (byte)(((source[sourceOffset + 0] * maskAlpha + 127) / 255) + ((target[targetOffset + 0] * inverseAlpha + 127) / 255));
        target[targetOffset + 1] = (byte)(((source[sourceOffset + 1] * maskAlpha + 127) / 255) + ((target[targetOffset + 1] * inverseAlpha + 127) / 255));
        target[targetOffset + 2] = (byte)(((source[sourceOffset + 2] * maskAlpha + 127) / 255) + ((target[targetOffset + 2] * inverseAlpha + 127) / 255));
        // Example: sourceAlpha 100 over target alpha 200 gives 100 + (31000+127)/255 = 100 + 122 =
        // 222.
        target[targetOffset + 3] = (byte)(sourceAlpha + ((target[targetOffset + 3] * inverseAlpha + 127) / 255));
    }

    /// <summary>
    /// Canvas.GetLeft returns NaN when no position is set; that is treated as 0.
    /// </summary>
    private static double GetCanvasLeft(UIElement element)
    {
        var left = Canvas.GetLeft(element);
        return double.IsNaN(left) ? 0d : left;
    }

    private static double GetCanvasTop(UIElement element)
    {
        var top = Canvas.GetTop(element);
        return double.IsNaN(top) ? 0d : top;
    }

    /// <summary>
    /// Returns a Pbgra32, frozen bitmap (when freezable) so it can be read off the UI thread.
    /// </summary>
    private static BitmapSource PrepareBitmapSourceForBackground(BitmapSource bitmap)
    {
        var source = bitmap.Format == PixelFormats.Pbgra32
            ? bitmap
            : new FormatConvertedBitmap(bitmap, PixelFormats.Pbgra32, null, 0);

        if (!source.IsFrozen && source.CanFreeze)
            source.Freeze();

        return source;
    }

    /// <summary>
    /// An unfrozen bitmap belongs to its creating thread and cannot be read from a thread-pool
    /// thread. In that case the crop runs synchronously and an already completed task is returned.
    /// Callers await it either way.
    /// </summary>
    private Task<BitmapSource> CreateSelectedBitmapFromSourceAsync(
        BitmapSource fullBitmap,
        Int32Rect pixelBounds,
        IReadOnlyList<Point> points,
        bool isRectangle,
        Rect bounds,
        bool wasDirty,
        bool reusedComposited)
    {
        if (fullBitmap.IsFrozen)
        {
            return Task.Run(() => CreateSelectedBitmapFromSource(
                fullBitmap,
                pixelBounds,
                points,
                isRectangle,
                bounds,
                wasDirty,
                reusedComposited));
        }

        PainterDebug.Write(
            $"[Painter][Marque][SelectedBitmap][MaskThread] background=False reason=source-not-frozen bitmap={FormatBitmap(fullBitmap)}");
        return Task.FromResult(CreateSelectedBitmapFromSource(
            fullBitmap,
            pixelBounds,
            points,
            isRectangle,
            bounds,
            wasDirty,
            reusedComposited));
    }

    /// <summary>
    /// Crops the region from an already flattened bitmap; no masks or layers are applied here.
    /// Lasso clipping matches the pixel-stack path. The result is frozen so it can be returned from
    /// the Task.Run thread and used on the UI thread.
    /// </summary>
    private BitmapSource CreateSelectedBitmapFromSource(
        BitmapSource fullBitmap,
        Int32Rect pixelBounds,
        IReadOnlyList<Point> points,
        bool isRectangle,
        Rect bounds,
        bool wasDirty,
        bool reusedComposited)
    {
        PainterDebug.Write(
            $"[Painter][Marque][SelectedBitmap][Begin] kind={(isRectangle ? "Rectangle" : "Lasso")} " +
            $"bounds={FormatRect(bounds)} pixelBounds={FormatInt32Rect(pixelBounds)} full={FormatBitmap(fullBitmap)} " +
            $"wasDirty={wasDirty} reusedComposited={reusedComposited}");

        var source = fullBitmap.Format == PixelFormats.Pbgra32
            ? fullBitmap
            : new FormatConvertedBitmap(fullBitmap, PixelFormats.Pbgra32, null, 0);

        var stride = pixelBounds.Width * 4;
        var pixels = new byte[stride * pixelBounds.Height];
        source.CopyPixels(pixelBounds, pixels, stride, 0);

        if (!isRectangle)
        {
            for (var y = 0; y < pixelBounds.Height; y++)
            {
                for (var x = 0; x < pixelBounds.Width; x++)
                {
                    var canvasPoint = new Point(pixelBounds.X + x + 0.5, pixelBounds.Y + y + 0.5);
                    if (IsPointInPolygon(canvasPoint, points))
                        continue;

                    var alphaOffset = y * stride + x * 4;
                    pixels[alphaOffset + 0] = 0;
                    pixels[alphaOffset + 1] = 0;
                    pixels[alphaOffset + 2] = 0;
                    pixels[alphaOffset + 3] = 0;
                }
            }
        }

        // DPI is copied from the source so the crop keeps its physical size.
        var image = new WriteableBitmap(
            pixelBounds.Width,
            pixelBounds.Height,
            fullBitmap.DpiX,
            fullBitmap.DpiY,
            PixelFormats.Pbgra32,
            null);
        image.WritePixels(new Int32Rect(0, 0, pixelBounds.Width, pixelBounds.Height), pixels, stride, 0);
        image.Freeze();

        PainterDebug.Write($"[Painter][Marque][SelectedBitmap][Created] bitmap={FormatBitmap(image)}");
        return image;
    }

    /// <summary>
    /// Captures what ImageCanvas currently shows inside pixelBounds, returning null if there is no
    /// canvas. Overlays and image selection highlights are hidden during the render and restored in
    /// the finally block, even if rendering throws. isRectangle and wasDirty feed only the log, and
    /// no lasso clipping is done here.
    /// </summary>
    private BitmapSource? CreateSelectedBitmapLiveSource(
        Int32Rect pixelBounds,
        bool isRectangle,
        Rect bounds,
        bool wasDirty)
    {
        if (ImageCanvas == null)
            return null;

        var start = Stopwatch.GetTimestamp();
        var previousMarqueVisibility = MarqueCanvas.Visibility;
        var previousSnapVisibility = SnapGuideCanvas.Visibility;
        var previousSoftBrushVisibility = SoftBrushPreviewCanvas.Visibility;
        // Only images selected at entry are touched; their original flag is kept so the finally
        // block can restore it.
        var selectedImages = ImageCanvas.Children
            .OfType<ImageItem>()
            .Where(image => image.IsSelected)
            .Select(image => (image, wasSelected: image.IsSelected))
            .ToArray();

        try
        {
            var hideStart = Stopwatch.GetTimestamp();
            MarqueCanvas.Visibility = Visibility.Collapsed;
            SnapGuideCanvas.Visibility = Visibility.Collapsed;
            SoftBrushPreviewCanvas.Visibility = Visibility.Collapsed;

            foreach (var entry in selectedImages)
                entry.image.IsSelected = false;

            // Values named Ms hold raw Stopwatch ticks until TicksToMilliseconds converts them for
            // the log.
            var hideMs = Stopwatch.GetTimestamp() - hideStart;

            var visualStart = Stopwatch.GetTimestamp();
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                // The absolute Viewbox selects the region in canvas units, and an equal-sized
                // Viewport at the origin draws it at 1:1, so Fill does not rescale.
                var visualBrush = new VisualBrush(ImageCanvas)
                {
                    Viewbox = new Rect(pixelBounds.X, pixelBounds.Y, pixelBounds.Width, pixelBounds.Height),
                    ViewboxUnits = BrushMappingMode.Absolute,
                    Viewport = new Rect(0, 0, pixelBounds.Width, pixelBounds.Height),
                    ViewportUnits = BrushMappingMode.Absolute,
                    Stretch = Stretch.Fill
                };
                context.DrawRectangle(visualBrush, null, new Rect(0, 0, pixelBounds.Width, pixelBounds.Height));
            }

            var visualMs = Stopwatch.GetTimestamp() - visualStart;
            var createStart = Stopwatch.GetTimestamp();
            // Rendering at 96 DPI makes one device-independent unit one pixel, so pixelBounds maps
            // directly to output pixels.
            var renderTarget = new RenderTargetBitmap(
                pixelBounds.Width,
                pixelBounds.Height,
                96d,
                96d,
                PixelFormats.Pbgra32);
            var createMs = Stopwatch.GetTimestamp() - createStart;

            var renderStart = Stopwatch.GetTimestamp();
            renderTarget.Render(visual);
            var renderMs = Stopwatch.GetTimestamp() - renderStart;

            var freezeStart = Stopwatch.GetTimestamp();
            // Freezing lets the result be shared across threads like the other paths' results.
            renderTarget.Freeze();
            var freezeMs = Stopwatch.GetTimestamp() - freezeStart;
            PainterDebug.Write(
                $"[Painter][Marque][SelectedBitmap][LiveCrop] kind={(isRectangle ? "Rectangle" : "Lasso")} " +
                $"totalMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - start):0.###} " +
                $"hideMs={TicksToMilliseconds(hideMs):0.###} visualMs={TicksToMilliseconds(visualMs):0.###} " +
                $"createMs={TicksToMilliseconds(createMs):0.###} renderMs={TicksToMilliseconds(renderMs):0.###} " +
                $"freezeMs={TicksToMilliseconds(freezeMs):0.###} hiddenImageSelections={selectedImages.Length} " +
                $"bounds={FormatRect(bounds)} pixelBounds={FormatInt32Rect(pixelBounds)} wasDirty={wasDirty} " +
                $"bitmap={FormatBitmap(renderTarget)}");
            return renderTarget;
        }
        finally
        {
            foreach (var entry in selectedImages)
                entry.image.IsSelected = entry.wasSelected;

            MarqueCanvas.Visibility = previousMarqueVisibility;
            SnapGuideCanvas.Visibility = previousSnapVisibility;
            SoftBrushPreviewCanvas.Visibility = previousSoftBrushVisibility;
        }
    }

    /// <summary>
    /// Returns a new translated array and leaves the input unchanged: offset (-10,-20) maps (15,25)
    /// to (5,5).
    /// </summary>
    private static Point[] ShiftPoints(IReadOnlyList<Point> points, double offsetX, double offsetY)
    {
        var result = new Point[points.Count];
        for (var i = 0; i < points.Count; i++)
            result[i] = new Point(points[i].X + offsetX, points[i].Y + offsetY);

        return result;
    }

    private void ClearPendingMarqueVisuals()
    {
        RemoveMarqueVisuals("pending");
    }

    /// <summary>
    /// Resets only the selection fields; visuals and the pulse animation are left for
    /// ClearActiveMarqueVisuals.
    /// </summary>
    private void ClearActiveMarqueSelectionState()
    {
        _activeMarqueSelectionPoints = null;
        _activeMarqueSelectionBounds = Rect.Empty;
        _activeMarqueSelectionIsRectangle = false;
        _activeAiGenerationSelectionLayerId = null;
        _marqueSelectionState = MarqueSelectionState.None;
    }

    /// <summary>
    /// State is logged before clearing so the log shows what was removed; the pulse animation is
    /// stopped before its reference is dropped.
    /// </summary>
    private void ClearActiveMarqueVisuals()
    {
        PainterDebug.Write(
            $"[Painter][Marque][ClearActive] hasPulseShape={_activeMarquePulseShape != null} {FormatMarqueVisualState()}");
        ClearActiveMarqueSelectionState();
        ShapePulseAnimator.Stop(_activeMarquePulseShape);
        _activeMarquePulseShape = null;
        RemoveMarqueVisuals("active");
    }

    /// <summary>
    /// Raises MarqueCanvas one above the highest of the Ink, annotation, drawing-layer and
    /// soft-brush canvases, then keeps the snap guides above the marquee. Example: z-indexes 3, 5,
    /// 4 and 6 give marquee 7, and a snap canvas at 7 moves to 8. The marquee is only raised, never
    /// lowered, and ignores hit testing so input reaches the canvases below.
    /// </summary>
    private void EnsureMarqueOverlayLayer()
    {
        var currentMarqueZ = Panel.GetZIndex(MarqueCanvas);
        var requiredMarqueZ = Math.Max(
            Panel.GetZIndex(Ink),
            Math.Max(
                Panel.GetZIndex(AnnotationCanvas),
                Math.Max(
                    Panel.GetZIndex(DrawingLayersCanvas),
                    Panel.GetZIndex(SoftBrushPreviewCanvas)))) + 1;

        if (currentMarqueZ < requiredMarqueZ)
            Panel.SetZIndex(MarqueCanvas, requiredMarqueZ);

        if (Panel.GetZIndex(SnapGuideCanvas) <= Panel.GetZIndex(MarqueCanvas))
            Panel.SetZIndex(SnapGuideCanvas, Panel.GetZIndex(MarqueCanvas) + 1);

        MarqueCanvas.Visibility = Visibility.Visible;
        MarqueCanvas.IsHitTestVisible = false;
    }

    /// <summary>
    /// Removes children whose Tag is a string equal to tag under ordinal comparison; other children
    /// are left alone. Iterating backwards keeps RemoveAt from shifting indexes not yet visited.
    /// </summary>
    private void RemoveMarqueVisuals(string tag)
    {
        var before = MarqueCanvas.Children.Count;
        for (var i = MarqueCanvas.Children.Count - 1; i >= 0; i--)
        {
            if (MarqueCanvas.Children[i] is not FrameworkElement element)
                continue;

            if (element.Tag is string value && value == tag)
                MarqueCanvas.Children.RemoveAt(i);
        }

        if (!string.Equals(tag, "pending", StringComparison.Ordinal))
        {
            PainterDebug.Write(
                $"[Painter][Marque][RemoveVisuals] tag={tag} before={before} after={MarqueCanvas.Children.Count}");
        }
    }

    /// <summary>
    /// A lasso counts as closable when the point lies within ResolveLassoCloseDistance of its first
    /// point; an empty lasso never does.
    /// </summary>
    private bool IsNearFirstLassoPoint(Point point)
    {
        if (_lassoMarquePoints.Count <= 0)
            return false;

        return (point - _lassoMarquePoints[0]).Length <= ResolveLassoCloseDistance();
    }

    private double ResolveLassoCloseDistance()
    {
        // Converts 12 screen pixels into canvas units with a floor of 8: scale 0.5 gives 24, scale
        // 1 gives 12, and scale 2 gives 8 rather than 6. Scale is bounded below to avoid dividing
        // by zero.
        return Math.Max(8d, 12d / Math.Max(EffectiveViewScale, 0.001d));
    }

    /// <summary>
    /// Dragging from (50,40) to (10,60) gives x=10, y=40, w=40, h=20, whichever corner the drag
    /// started from.
    /// </summary>
    private static Rect NormalizeRect(Point start, Point end)
    {
        var left = Math.Min(start.X, end.X);
        var top = Math.Min(start.Y, end.Y);
        var width = Math.Abs(end.X - start.X);
        var height = Math.Abs(end.Y - start.Y);
        return new Rect(left, top, width, height);
    }

    /// <summary>
    /// Enumerable.Min throws on an empty list, so callers need at least one point.
    /// </summary>
    private static Rect GetPointsBounds(IReadOnlyList<Point> points)
    {
        var left = points.Min(point => point.X);
        var top = points.Min(point => point.Y);
        var right = points.Max(point => point.X);
        var bottom = points.Max(point => point.Y);
        return new Rect(new Point(left, top), new Point(right, bottom));
    }

    /// <summary>
    /// Floors the near edges and ceils the far ones so partly covered pixels are included, then
    /// clamps to the bitmap. Example: (10.4, 5.6, 20.2 wide, 3 high) in 100x100 gives (10, 5, 21,
    /// 4). Bounds fully outside give zero width or height.
    /// </summary>
    private static Int32Rect ClampToBitmapBounds(Rect bounds, int pixelWidth, int pixelHeight)
    {
        var left = Math.Clamp((int)Math.Floor(bounds.Left), 0, pixelWidth);
        var top = Math.Clamp((int)Math.Floor(bounds.Top), 0, pixelHeight);
        var right = Math.Clamp((int)Math.Ceiling(bounds.Right), 0, pixelWidth);
        var bottom = Math.Clamp((int)Math.Ceiling(bounds.Bottom), 0, pixelHeight);
        return new Int32Rect(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
    }

    /// <summary>
    /// A non-positive margin or an empty rect is returned unchanged.
    /// </summary>
    private static Rect ExpandRect(Rect bounds, double margin)
    {
        if (margin <= 0 || bounds.IsEmpty)
            return bounds;

        return new Rect(
            bounds.Left - margin,
            bounds.Top - margin,
            bounds.Width + margin * 2,
            bounds.Height + margin * 2);
    }

    /// <summary>
    /// Even-odd ray casting: it flips on every edge crossed by a ray running right from the point.
    /// The straddle test comes first, so the division only runs when pi.Y and pj.Y differ. An empty
    /// polygon yields false, and points exactly on an edge may fall either side.
    /// </summary>
    private static bool IsPointInPolygon(Point point, IReadOnlyList<Point> polygon)
    {
        var isInside = false;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            var pi = polygon[i];
            var pj = polygon[j];
            var intersects = pi.Y > point.Y != pj.Y > point.Y &&
                             point.X < (pj.X - pi.X) * (point.Y - pi.Y) / (pj.Y - pi.Y) + pi.X;
            if (intersects)
                isInside = !isInside;
        }

        return isInside;
    }

    /// <summary>
    /// MarqueCanvas is null-checked here, reporting -1 children when absent.
    /// </summary>
    private string FormatMarqueVisualState()
    {
        return
            $"state={_marqueSelectionState} surface={PainterBitmapWidth}x{PainterBitmapHeight} " +
            $"scale={EffectiveViewScale:0.###} marqueCanvas={FormatElementState(MarqueCanvas)} " +
            $"canvasChildren={MarqueCanvas?.Children.Count ?? -1} ink={FormatElementState(Ink)}";
    }

    /// <summary>
    /// Null elements format as "null", so logging works before the template is loaded.
    /// </summary>
    private static string FormatElementState(FrameworkElement element)
    {
        if (element == null)
            return "null";

        return
            $"{element.GetType().Name}[loaded={element.IsLoaded},visibility={element.Visibility}," +
            $"width={FormatDouble(element.Width)},height={FormatDouble(element.Height)}," +
            $"actual={element.ActualWidth:0.##}x{element.ActualHeight:0.##}]";
    }

    private static string FormatBitmap(BitmapSource? bitmap)
    {
        return bitmap == null
            ? "null"
            : $"{bitmap.PixelWidth}x{bitmap.PixelHeight} dpi={bitmap.DpiX:0.##}x{bitmap.DpiY:0.##} fmt={bitmap.Format}";
    }

    private static string FormatPoint(Point point) => $"{point.X:0.##},{point.Y:0.##}";

    private static string FormatNullablePoint(Point? point) => point.HasValue ? FormatPoint(point.Value) : "null";

    private static string FormatRect(Rect rect)
        => $"x={rect.X:0.##},y={rect.Y:0.##},w={rect.Width:0.##},h={rect.Height:0.##}";
}
