/*
 * Helpers for the layer controller that keep layer-panel items in step with session state, and
 * prepare their images and pixel data. Each layer is keyed by an identity string from
 * GetLayerIdentity. That key indexes the saved visibility and mask-selection maps, the session's
 * masks and shape masks, and the z-index map. ApplyLayerState combines those pieces for one item,
 * and the sort-key helpers decide stack order. The remaining methods size thumbnails, cache scaled
 * image previews, cut solid colours or whole bitmaps into Pbgra32 tiles of pixelTileSize, and
 * clear pixels that fall outside a polygon outline.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows;
using System.Windows.Media.Imaging;
using NorbeTo.UserControls.Painter.Adjustments;
using NorbeTo.UserControls.Painter.Rendering;

namespace NorbeTo.UserControls.Painter.Application;

internal sealed partial class PainterLayerController
{
    /// <summary>
    /// Record with value equality: two tags built from the same key string compare equal and hash
    /// alike.
    /// </summary>
    private sealed record DrawingLayerRunVisualTag(string Key);

    /// <summary>
    /// Rebuilds one item's flags after the layer list is regenerated. The three dictionaries carry
    /// the earlier UI state by identity, so a layer keeps its visibility and mask selection across
    /// refreshes. Layers absent from the maps fall back to the state held by their targets.
    /// </summary>
    private void ApplyLayerState(
        PainterLayerItem layer,
        IReadOnlyDictionary<string, bool> previousVisibility,
        IReadOnlyDictionary<string, bool> previousMaskSelection,
        IReadOnlyDictionary<string, bool> previousShapeMaskSelection,
        LayerStackContext context)
    {
        var identity = GetLayerIdentity(layer);
        // Every layer except the pending selection gets a shape-mask entry before the shape-mask
        // checks below read session.ShapeMasks.
        if (layer.Kind != PainterLayerKind.PendingSelection)
        {
            EnsureDefaultShapeMask(identity);
        }

        // A saved value wins over the target's own flag. It is also written back into the drawing
        // or adjustment target so the item and its target agree.
        if (previousVisibility.TryGetValue(identity, out var previousLayerVisibility))
        {
            layer.IsVisible = previousLayerVisibility;
            if (layer.Target is PainterDrawingLayer previousDrawingLayer)
            {
                previousDrawingLayer.IsVisible = previousLayerVisibility;
            }
            else if (layer.Target is PainterAdjustmentLayer previousAdjustmentLayer)
            {
                previousAdjustmentLayer.IsVisible = previousLayerVisibility;
            }
        }
        else
        {
            layer.IsVisible = GetLayerVisibility(layer, context);
        }
        // A missing key, a saved false, or a layer that no longer has a mask all give false, so a
        // stale selection cannot point at a deleted mask.
        layer.IsMaskSelected = previousMaskSelection.TryGetValue(identity, out var selected) && selected && LayerHasMask(layer, identity);
        layer.IsShapeMaskSelected = previousShapeMaskSelection.TryGetValue(identity, out var shapeSelected) && shapeSelected && LayerHasShapeMask(identity);
        layer.HasMask = LayerHasMask(layer, identity);
        layer.HasShapeMask = LayerHasShapeMask(identity);
        layer.IsLocked = LayerIsLocked(layer);
        if (layer.Target is PainterDrawingLayer drawingStateLayer)
        {
            layer.Animation = drawingStateLayer.Animation ?? default;
            layer.GenerationError = drawingStateLayer.GenerationError;
            layer.Status = drawingStateLayer.Status ?? default;
        }
        // Each selected layer overwrites session.ActiveMaskLayer, so if several were selected, the
        // last one processed becomes active.
        if (layer.IsMaskSelected)
        {
            session.ActiveMaskLayer = layer;
            context.UpdateLayerMaskEditingState();
        }
        if (layer.IsShapeMaskSelected)
        {
            session.ActiveShapeMaskLayer = layer;
        }

        layer.IsActive = identity == session.ActiveMainLayerIdentity;
        SetLayerVisibility(layer, layer.IsVisible, context);
        ApplyLayerThumbnailSize(layer, context.PainterBitmapWidth, context.PainterBitmapHeight);
        layer.MaskPreview = context.GetExistingLayerMaskPreview(layer);
        layer.ShapeMaskPreview = context.GetExistingShapeMaskPreview(identity);
        // Adjustment layers have no pixel thumbnail. Their preview is cleared, the main thumbnail
        // is hidden and the adjustment icon is shown, and clipping is copied from the target.
        if (layer.Target is PainterAdjustmentLayer adjustmentLayer)
        {
            layer.Preview = null;
            layer.IsMainThumbnailVisible = false;
            layer.IconKind = PainterLayerIconKind.Adjustment;
            layer.IsClipped = adjustmentLayer.IsClipped;
        }
        // Diagnostic trace only, with no effect on state. It logs the mask bookkeeping for
        // AI-generated layers.
        if (layer.ContentKind == PainterLayerContentKind.AiGenerated)
        {
            var mask = session.LayerMasks.TryGetValue(identity, out var loadedMask) ? loadedMask : null;
            PainterDebug.Write($"[Painter][LayerMask][AiGeneratedState] key={identity} name={layer.Name} hasMask={layer.HasMask} layersWithMask={session.LayersWithMask.Contains(identity)} layerMaskExists={mask is not null} mask={(mask is not null ? $"{mask.Width}x{mask.Height} fullyVisible={mask.IsFullyVisible} version={mask.Version}" : "null")} maskPreview={layer.MaskPreview is not null} active={layer.IsActive} visible={layer.IsVisible}");
        }
    }

    /// <summary>
    /// Adds an empty shape mask only when the identity has none. An existing mask, even an empty
    /// one, is left as it is.
    /// </summary>
    private void EnsureDefaultShapeMask(string identity)
    {
        if (!session.ShapeMasks.ContainsKey(identity))
        {
            session.ShapeMasks[identity] = new PainterShapeMask([]);
        }
    }

    /// <summary>
    /// Fallback visibility used when no saved value exists. Drawing and adjustment layers read
    /// their target's flag, and the pending selection is always visible. Any other kind counts as
    /// visible unless its target is a UIElement that is not Visible, so a null or non-element
    /// target gives true.
    /// </summary>
    private bool GetLayerVisibility(PainterLayerItem layer, LayerStackContext context)
    {
        if (layer.Kind == PainterLayerKind.Adjustment)
        {
            return layer.Target is PainterAdjustmentLayer adjustmentLayer ? adjustmentLayer.IsVisible : layer.IsVisible;
        }

        if (layer.Kind == PainterLayerKind.Drawing)
        {
            return layer.Target is PainterDrawingLayer drawingLayer ? drawingLayer.IsVisible : layer.IsVisible;
        }

        if (layer.Kind == PainterLayerKind.PendingSelection)
        {
            return true;
        }

        return layer.Target is not UIElement element || element.Visibility == Visibility.Visible;
    }
    /// <summary>
    /// Debug text for a drawing layer's mask: its key, size, visibility, version and preview, or
    /// "null" when the context has no mask for that key.
    /// </summary>
    private static string DescribeDrawingMask(PainterDrawingLayer layer, DrawingLayerContext context)
    {
        var key = GetDrawingLayerIdentity(layer);
        var mask = context.GetExistingLayerMask(key);
        return mask is not null
            ? $"{key} {mask.Width}x{mask.Height} fullyVisible={mask.IsFullyVisible} version={mask.Version} preview={PainterMaskController.DescribeImageSource(mask.Preview)}"
            : "null";
    }
    /// <summary>
    /// Numeric stack position for sorting. The pending selection gets double.MaxValue so it sorts
    /// above everything. The active drawing layer takes the ink canvas z-index, while other drawing
    /// layers use their zero-based list position: the third, inactive one gives 2. A drawing layer
    /// not in the list gives -1, and unmatched kinds or targets give 0.
    /// </summary>
    public static double GetLayerSortKey(
        PainterLayerItem layer,
        PainterDrawingLayer? activeDrawingLayer,
        IReadOnlyList<PainterDrawingLayer> drawingLayers,
        Canvas annotationCanvas,
        InkCanvas ink)
    {
        return layer.Kind switch
        {
            PainterLayerKind.Image when layer.Target is UIElement element =>
                Panel.GetZIndex(element),
            PainterLayerKind.Adjustment when layer.Target is PainterAdjustmentLayer adjustmentLayer =>
                adjustmentLayer.StackOrder,
            PainterLayerKind.PendingSelection =>
                double.MaxValue,
            PainterLayerKind.ArrowTextGroup =>
                Panel.GetZIndex(annotationCanvas),
            PainterLayerKind.Drawing when layer.Target is PainterDrawingLayer drawingLayer =>
                ReferenceEquals(drawingLayer, activeDrawingLayer) ? Panel.GetZIndex(ink) : IndexOfDrawingLayer(drawingLayers, drawingLayer),
            _ => 0
        };
    }
    /// <summary>
    /// The document source image is pinned below every other layer with double.MinValue. All other
    /// layers use the normal sort key.
    /// </summary>
    private static double GetDefaultLayerSortKey(
        PainterLayerItem layer,
        PainterDrawingLayer? activeDrawingLayer,
        IReadOnlyList<PainterDrawingLayer> drawingLayers,
        Canvas annotationCanvas,
        InkCanvas ink)
    {
        if (layer.Kind == PainterLayerKind.Image && layer.Target is ImageItem { IsDocumentSource: true })
        {
            return double.MinValue;
        }

        return GetLayerSortKey(layer, activeDrawingLayer, drawingLayers, annotationCanvas, ink);
    }

    /// <summary>
    /// Matches by reference rather than Equals, so two distinct layers with equal values keep
    /// separate positions. Returns -1 when the layer is absent.
    /// </summary>
    private static int IndexOfDrawingLayer(IReadOnlyList<PainterDrawingLayer> drawingLayers, PainterDrawingLayer drawingLayer)
    {
        for (var index = 0; index < drawingLayers.Count; index++)
        {
            if (ReferenceEquals(drawingLayers[index], drawingLayer))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Fits the canvas aspect into a box 42 wide and 34 tall, with each side at least 12. For
    /// 1920x1080 the scale is min(42/1920, 34/1080) = 0.021875, which gives 42x24. The divisors are
    /// clamped to 1, but the multiplication uses the raw size, so a zero width yields 0 and then
    /// the 12 floor.
    /// </summary>
    public static void ApplyLayerThumbnailSize(PainterLayerItem layer, int painterWidth, int painterHeight)
    {
        var safeWidth = Math.Max(1, painterWidth);
        var safeHeight = Math.Max(1, painterHeight);
        var maxDimension = 42d;
        var maxWidth = 34d;
        var scale = Math.Min(maxDimension / safeWidth, maxWidth / safeHeight);
        layer.ThumbnailWidth = Math.Max(12d, Math.Round(painterWidth * scale));
        layer.ThumbnailHeight = Math.Max(12d, Math.Round(painterHeight * scale));
    }

    /// <summary>
    /// Returns null without a source. Otherwise it reuses the cached preview while the source
    /// reference and rounded item size are unchanged, and renders a new one only when either
    /// differs.
    /// </summary>
    private static BitmapSource? RenderImagePreview(ImageItem item)
    {
        if (item.Source is null)
        {
            return null;
        }

        var width = Math.Max(1, (int)Math.Round(item.Width));
        var height = Math.Max(1, (int)Math.Round(item.Height));
        if (item.LayerThumbnailPreview is not null &&
            ReferenceEquals(item.LayerThumbnailPreviewSource, item.Source) &&
            Math.Abs(item.LayerThumbnailPreviewWidth - width) < 0.001d &&
            Math.Abs(item.LayerThumbnailPreviewHeight - height) < 0.001d)
        {
            return item.LayerThumbnailPreview;
        }

        const int previewMaxDimension = 96;
        // Shrinks so the longest side is at most 96 and never enlarges. For example, 400x200 gives
        // a scale of 0.24 and a 96x48 image, while 50x30 stays 50x30.
        var previewScale = Math.Min(1d, previewMaxDimension / (double)Math.Max(width, height));
        width = Math.Max(1, (int)Math.Round(width * previewScale));
        height = Math.Max(1, (int)Math.Round(height * previewScale));
        var image = new Image
        {
            Source = item.Source,
            Width = width,
            Height = height,
            Stretch = Stretch.Fill
        };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        item.LayerThumbnailPreview = PainterWpfRenderHelpers.RenderVisualToBitmap(image, previewMaxDimension, previewMaxDimension);
        item.LayerThumbnailPreviewSource = item.Source;
        // The cache records the unscaled rounded size, matching the values computed before
        // scaling, so the next call's comparison lines up.
        item.LayerThumbnailPreviewWidth = Math.Max(1, (int)Math.Round(item.Width));
        item.LayerThumbnailPreviewHeight = Math.Max(1, (int)Math.Round(item.Height));
        return item.LayerThumbnailPreview;
    }

    /// <summary>
    /// Assigns z-indexes in steps of 100 from the bottom: the first layer gets 100, the third gets
    /// 300. A repeated identity keeps the later, higher value.
    /// </summary>
    public static Dictionary<string, int> GetLayerVisualZIndexes(IReadOnlyList<PainterLayerItem> bottomToTop)
    {
        var zIndexes = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var index = 0; index < bottomToTop.Count; index++)
        {
            zIndexes[GetLayerIdentity(bottomToTop[index])] = (index + 1) * 100;
        }

        return zIndexes;
    }
    /// <summary>
    /// Builds the key shared by all the session maps. Most kinds get a stable or fixed string. Any
    /// other kind falls back to the kind name plus the target's object-identity hash, so that key
    /// follows the target instance, not its contents.
    /// </summary>
    public static string GetLayerIdentity(PainterLayerItem layer)
    {
        return layer.Kind switch
        {
            PainterLayerKind.Image when layer.Target is ImageItem { IsDocumentSource: true } => "source",
            PainterLayerKind.Drawing when layer.Target is PainterDrawingLayer drawingLayer => GetDrawingLayerIdentity(drawingLayer),
            PainterLayerKind.Adjustment when layer.Target is PainterAdjustmentLayer adjustmentLayer =>
                $"adjustment:{adjustmentLayer.Id:N}",
            PainterLayerKind.ArrowTextGroup => "arrowTextGroup",
            PainterLayerKind.PendingSelection => PendingSelectionLayerIdentity,
            _ => $"{layer.Kind}:{RuntimeHelpers.GetHashCode(layer.Target)}"
        };
    }

    /// <summary>
    /// Produces the same string GetLayerIdentity gives for an image layer wrapping this item, so
    /// callers holding only the ImageItem can look up the same entries.
    /// </summary>
    public static string GetImageLayerIdentity(ImageItem image)
    {
        return image.IsDocumentSource
            ? "source"
            : $"{PainterLayerKind.Image}:{RuntimeHelpers.GetHashCode(image)}";
    }

    private static bool IsDocumentSourceImageLayer(PainterLayerItem layer)
    {
        return layer.Kind == PainterLayerKind.Image && layer.Target is ImageItem { IsDocumentSource: true };
    }

    /// <summary>
    /// Uses a non-blank LayerName first. Otherwise it numbers from one, so index 0 gives "Image 1";
    /// the document source is just "Image".
    /// </summary>
    private static string ResolveImageLayerName(ImageItem item, int index)
    {
        if (!string.IsNullOrWhiteSpace(item.LayerName))
        {
            return item.LayerName;
        }

        return item.IsDocumentSource ? "Image" : $"Image {index + 1}";
    }

    /// <summary>
    /// Placeholder item with no target. It is locked and pinned with a pulsing pending status, and
    /// its identity comes from PendingSelectionLayerIdentity.
    /// </summary>
    private static PainterLayerItem CreatePendingSelectionLayer()
    {
        return new PainterLayerItem(PainterLayerKind.PendingSelection, null, "Selected area", PainterLayerContentKind.Default)
        {
            Animation = PainterLayerAnimation.Pulse,
            Status = PainterLayerStatus.Pending,
            IsLocked = true,
            IsPinned = true
        };
    }

    private static PainterLayerContentKind GetDrawingLayerContentKind(PainterDrawingLayer layer)
    {
        return layer.ContentKind;
    }

    /// <summary>
    /// The "drawing:" prefix keeps drawing keys apart from image, adjustment and source keys in the
    /// same maps.
    /// </summary>
    private static string GetDrawingLayerIdentity(PainterDrawingLayer layer)
    {
        return $"drawing:{layer.Id}";
    }
    private PainterLayerPixels CreateSolidPainterLayerPixels(int width, int height, System.Windows.Media.Color color)
    {
        // Tiles are pixelTileSize square except at the right and bottom edges, which are cut to the
        // remaining size. The colour is premultiplied by alpha to match Pbgra32: colour (200, 100,
        // 50) at alpha 128 stores 100, 50, 25.
        var stride = width * 4;
        // Stride describes a whole-image row, while each tile buffer is packed tightly at its own
        // width.
        const int pixelBytes = 4;
        var alpha = color.A;
        var premultipliedBlue = (byte)(color.B * alpha / 255);
        var premultipliedGreen = (byte)(color.G * alpha / 255);
        var premultipliedRed = (byte)(color.R * alpha / 255);
        var tiles = new List<PainterLayerPixelTile>();
        for (var tileY = 0; tileY < height; tileY += pixelTileSize)
        {
            var tileHeight = Math.Min(pixelTileSize, height - tileY);
            for (var tileX = 0; tileX < width; tileX += pixelTileSize)
            {
                var tileWidth = Math.Min(pixelTileSize, width - tileX);
                var pixels = new byte[tileWidth * tileHeight * pixelBytes];
                for (var index = 0; index < pixels.Length; index += pixelBytes)
                {
                    pixels[index] = premultipliedBlue;
                    pixels[index + 1] = premultipliedGreen;
                    pixels[index + 2] = premultipliedRed;
                    pixels[index + 3] = alpha;
                }

                tiles.Add(new PainterLayerPixelTile(tileX, tileY, tileWidth, tileHeight, pixels));
            }
        }

        // Every tile is emitted, even for a fully transparent colour. The has-pixels flag is
        // simply whether alpha is above zero.
        return new PainterLayerPixels(width, height, stride, pixelTileSize, tiles.ToArray(), alpha > 0);
    }

    /// <summary>
    /// Converts to Pbgra32 when needed and copies the full image once. It then slices rows into
    /// tiles, keeping only tiles that contain a non-zero alpha byte. Width and height are expected
    /// to match the bitmap, because the copy uses width*4 as the stride over the whole buffer.
    /// </summary>
    private PainterLayerPixels CreatePainterLayerPixelsFromFullBitmap(BitmapSource bitmap, int width, int height)
    {
        var convertedBitmap = bitmap.Format == System.Windows.Media.PixelFormats.Pbgra32
            ? bitmap
            : new FormatConvertedBitmap(bitmap, System.Windows.Media.PixelFormats.Pbgra32, null, 0);
        const int pixelBytes = 4;
        var stride = width * pixelBytes;
        var fullPixels = new byte[stride * height];
        convertedBitmap.CopyPixels(fullPixels, stride, 0);

        var tiles = new List<PainterLayerPixelTile>();
        var hasPixels = false;
        for (var tileY = 0; tileY < height; tileY += pixelTileSize)
        {
            var tileHeight = Math.Min(pixelTileSize, height - tileY);
            for (var tileX = 0; tileX < width; tileX += pixelTileSize)
            {
                var tileWidth = Math.Min(pixelTileSize, width - tileX);
                var pixels = new byte[tileWidth * tileHeight * pixelBytes];
                var tileHasPixels = false;
                for (var row = 0; row < tileHeight; row++)
                {
                    var sourceOffset = (tileY + row) * stride + tileX * pixelBytes;
                    var destinationOffset = row * tileWidth * pixelBytes;
                    Buffer.BlockCopy(fullPixels, sourceOffset, pixels, destinationOffset, tileWidth * pixelBytes);
                    // The break leaves only the column scan. The row loop keeps going, so the rest
                    // of the tile's rows are still copied after a visible pixel is found.
                    for (var col = 0; col < tileWidth; col++)
                    {
                        if (pixels[destinationOffset + col * pixelBytes + 3] != 0)
                        {
                            tileHasPixels = true;
                            hasPixels = true;
                            break;
                        }
                    }
                }

                if (tileHasPixels)
                {
                    // Fully transparent tiles are left out. A bitmap with no visible pixel gives
                    // no tiles and hasPixels false.
                    tiles.Add(new PainterLayerPixelTile(tileX, tileY, tileWidth, tileHeight, pixels));
                }
            }
        }

        return new PainterLayerPixels(width, height, stride, pixelTileSize, tiles.ToArray(), hasPixels);
    }

    /// <summary>
    /// Pixels whose centre lies outside the polygon get all four bytes set to zero, so in
    /// premultiplied Pbgra32 they are fully transparent with no colour. The
    /// result is frozen so it can be shared across threads.
    /// </summary>
    private static BitmapSource ApplyPolygonAlphaMask(BitmapSource bitmap, int width, int height, IReadOnlyList<System.Windows.Point> polygon)
    {
        var convertedBitmap = bitmap.Format == System.Windows.Media.PixelFormats.Pbgra32
            ? bitmap
            : new FormatConvertedBitmap(bitmap, System.Windows.Media.PixelFormats.Pbgra32, null, 0);
        var stride = width * 4;
        var pixels = new byte[stride * height];
        convertedBitmap.CopyPixels(pixels, stride, 0);

        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                // Tests the pixel centre, so pixel (3, 7) is sampled at (3.5, 7.5). This runs the
                // full polygon test once for every pixel.
                if (!IsPointInPolygon(new System.Windows.Point(x + 0.5, y + 0.5), polygon))
                {
                    var offset = y * stride + x * 4;
                    Array.Clear(pixels, offset, 4);
                }
            }
        }

        // Keeps the source bitmap's DPI, so the masked result has the same physical size.
        var result = new WriteableBitmap(width, height, bitmap.DpiX, bitmap.DpiY, System.Windows.Media.PixelFormats.Pbgra32, null);
        result.WritePixels(new Int32Rect(0, 0, width, height), pixels, stride, 0);
        result.Freeze();
        return result;
    }

    /// <summary>
    /// Even-odd ray cast: each edge crossed by a horizontal ray running right from the point
    /// toggles the result. For the square (0,0),(10,0),(10,10),(0,10) and point (5,5), only the
    /// edge at x=10 lies to the right, giving one crossing, so the point is inside. Horizontal
    /// edges fail the first test, so their zero Y difference is never divided. An empty polygon
    /// returns false.
    /// </summary>
    private static bool IsPointInPolygon(System.Windows.Point point, IReadOnlyList<System.Windows.Point> polygon)
    {
        var isInside = false;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            var pi = polygon[i];
            var pj = polygon[j];
            var intersects = (pi.Y > point.Y) != (pj.Y > point.Y) &&
                             point.X < ((pj.X - pi.X) * (point.Y - pi.Y) / (pj.Y - pi.Y)) + pi.X;
            if (intersects)
            {
                isInside = !isInside;
            }
        }

        return isInside;
    }
    private static double TicksToMilliseconds(long ticks)
    {
        // Converts Stopwatch ticks using its frequency. At 10,000,000 ticks per second, 25,000
        // ticks is 2.5 ms.
        return ticks * 1000d / Stopwatch.Frequency;
    }

    /// <summary>
    /// Bundles the canvas size, DPI and per-layer items for a compose pass. Each item carries the
    /// layer tiles and bitmap with its mask bytes, shape alpha bytes and their sizes.
    /// </summary>
    private sealed record DrawingComposeSnapshot(
        int Width,
        int Height,
        double DpiX,
        double DpiY,
        DrawingComposeItem[] Items);

    private sealed partial record DrawingComposeItem(
        PainterLayerPixels LayerPixels,
        BitmapSource Bitmap,
        byte[] MaskPixels,
        int MaskWidth,
        int MaskHeight,
        byte[] ShapeAlpha,
        int ShapeWidth,
        int ShapeHeight);
}
