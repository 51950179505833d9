/*
 * Static helpers that turn painter content into frozen WPF bitmaps and visuals. Tiled layer pixels
 * are assembled into one Pbgra32 buffer and rescaled, when needed, by rendering a stretched Image.
 * Ink strokes are cloned, scaled and stacked over that raster in a Grid. Both paths funnel through
 * RenderVisualToBitmap, which lays out and renders an element that is not in any window. Slow
 * renders are timed and written to PainterDebug.
 */
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NorbeTo.UserControls.Painter.Rendering;

internal static class PainterWpfRenderHelpers
{
    /// <summary>
    /// An explicit Width or Height wins over the Actual size, and a zero size gives scale 1. For
    /// example, an 800-wide canvas snapshotted at 1600 gives scaleX 2, which each item's
    /// CreateSnapshot receives.
    /// </summary>
    public static Canvas BuildAnnotationSnapshot(Canvas annotations, int targetW, int targetH)
    {
        var currentW = annotations.Width > 0 ? annotations.Width : annotations.ActualWidth;
        var currentH = annotations.Height > 0 ? annotations.Height : annotations.ActualHeight;
        var scaleX = currentW > 0 ? targetW / currentW : 1.0;
        var scaleY = currentH > 0 ? targetH / currentH : 1.0;

        var snapshotCanvas = new Canvas { Width = targetW, Height = targetH, Background = Brushes.Transparent };

        // Only visible ArrowTextItem children are copied; other child types and hidden or
        // collapsed items are skipped.
        foreach (var child in annotations.Children.OfType<ArrowTextItem>())
        {
            if (child.Visibility == Visibility.Visible)
                snapshotCanvas.Children.Add(child.CreateSnapshot(scaleX, scaleY));
        }

        return snapshotCanvas;
    }

    /// <summary>
    /// Measure with unbounded space, Arrange at the desired size, then UpdateLayout. This gives a
    /// detached element real ActualWidth and ActualHeight; without these steps they stay 0 and
    /// Render draws nothing.
    /// </summary>
    public static RenderTargetBitmap RenderVisualToBitmap(
        FrameworkElement element,
        double dpiX = 96.0,
        double dpiY = 96.0)
    {
        var totalStopwatch = Stopwatch.GetTimestamp();
        var layoutStopwatch = totalStopwatch;
        element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        element.Arrange(new Rect(element.DesiredSize));
        element.UpdateLayout();
        var layoutTicks = Stopwatch.GetTimestamp() - layoutStopwatch;

        // Rounding and the floor of 1 mean a zero-sized element still yields a 1x1 bitmap, since
        // RenderTargetBitmap needs positive dimensions.
        var width = (int)Math.Max(1, Math.Round(element.ActualWidth));
        var height = (int)Math.Max(1, Math.Round(element.ActualHeight));

        var bmp = new RenderTargetBitmap(width, height, dpiX, dpiY, PixelFormats.Pbgra32);
        var renderStopwatch = Stopwatch.GetTimestamp();
        bmp.Render(element);
        var renderTicks = Stopwatch.GetTimestamp() - renderStopwatch;

        // Freezing makes the bitmap immutable, so it can be shared across threads and cached.
        bmp.Freeze();
        var totalTicks = Stopwatch.GetTimestamp() - totalStopwatch;
        // Only renders taking 8 ms or more are logged.
        if (TicksToMilliseconds(totalTicks) >= 8)
        {
            PainterDebug.Write($"""
                [Painter][Render] RenderVisualToBitmap totalMs={TicksToMilliseconds(totalTicks):0.###} layoutMs={TicksToMilliseconds(layoutTicks):0.###} renderMs={TicksToMilliseconds(renderTicks):0.###} size={width}x{height} element={element.GetType().Name}
                """);
        }

        return bmp;
    }

    /// <summary>
    /// Output size is targetW/targetH when given. Otherwise it is the ink canvas's explicit or
    /// actual size, rounded with a minimum of 1. With neither ink nor a target, the result is 1x1.
    /// </summary>
    public static BitmapSource RenderInkOnly(
        BitmapSource? layerPixelsBitmap,
        InkCanvas? ink,
        double dpiX = 96.0,
        double dpiY = 96.0,
        int? targetW = null,
        int? targetH = null)
    {
        var totalStopwatch = Stopwatch.GetTimestamp();
        // These sizes are the strokes' source coordinate space and later set the scale factors.
        // Without ink they only feed the output size.
        var currentW = ink != null ? (ink.Width > 0 ? ink.Width : ink.ActualWidth) : (targetW ?? 1);
        var currentH = ink != null ? (ink.Height > 0 ? ink.Height : ink.ActualHeight) : (targetH ?? 1);
        var width = targetW ?? (int)Math.Max(1, Math.Round(currentW));
        var height = targetH ?? (int)Math.Max(1, Math.Round(currentH));

        var raw = new Grid
        {
            Background = Brushes.Transparent,
            Width = width,
            Height = height
        };

        // The raster is added first so the ink canvas added later draws on top of it. It is
        // stretched to the output size with high-quality scaling.
        if (layerPixelsBitmap != null)
        {
            var rasterVisual = new Image
            {
                Source = layerPixelsBitmap,
                Width = width,
                Height = height,
                Stretch = Stretch.Fill
            };
            RenderOptions.SetBitmapScalingMode(rasterVisual, BitmapScalingMode.HighQuality);
            raw.Children.Add(rasterVisual);
        }

        var strokesStopwatch = Stopwatch.GetTimestamp();
        var strokeCount = 0;
        if (ink != null)
        {
            var scaledInk = new InkCanvas
            {
                Background = Brushes.Transparent,
                Width = width,
                Height = height
            };

            // For example, ink sized 500x400 with a target of 1000x800 gives scale 2 on both axes.
            // Stroke points are doubled, and a pen width of 3 becomes 6.
            var scaleX = currentW > 0 ? width / currentW : 1.0;
            var scaleY = currentH > 0 ? height / currentH : 1.0;

            foreach (var s in ink.Strokes)
            {
                // Cloning keeps the caller's live stroke collection unchanged.
                var newStroke = s.Clone();
                // The 0.0001 tolerance skips the transform when sizes already match.
                if (Math.Abs(scaleX - 1.0) > 0.0001 || Math.Abs(scaleY - 1.0) > 0.0001)
                {
                    // Passing false leaves the stylus tip untransformed, so pen width and height
                    // are scaled by hand below.
                    newStroke.Transform(new Matrix(scaleX, 0, 0, scaleY, 0, 0), false);
                    var newAttributes = newStroke.DrawingAttributes.Clone();
                    // The absolute value handles negative scales. The 0.1 floor keeps the pen size
                    // positive under extreme downscaling.
                    newAttributes.Width = Math.Max(0.1, newAttributes.Width * Math.Abs(scaleX));
                    newAttributes.Height = Math.Max(0.1, newAttributes.Height * Math.Abs(scaleY));
                    newStroke.DrawingAttributes = newAttributes;
                }
                scaledInk.Strokes.Add(newStroke);
                strokeCount++;
            }

            raw.Children.Add(scaledInk);
        }
        var strokesTicks = Stopwatch.GetTimestamp() - strokesStopwatch;

        var renderStopwatch = Stopwatch.GetTimestamp();
        var bmp = RenderVisualToBitmap(raw, dpiX, dpiY);
        var renderTicks = Stopwatch.GetTimestamp() - renderStopwatch;
        {
            // Unlike RenderVisualToBitmap, this logs every call regardless of duration.
            PainterDebug.Write($"""
                [Painter][Render] RenderInkOnly totalMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - totalStopwatch):0.###} strokesMs={TicksToMilliseconds(strokesTicks):0.###} renderMs={TicksToMilliseconds(renderTicks):0.###} size={width}x{height} hasPixels={layerPixelsBitmap is not null} strokes={strokeCount}
                """);
            return bmp;
        }
    }

    /// <summary>
    /// Strokes are cloned but not scaled, so width and height only size the canvas. It is not
    /// hit-testable, so it never takes input.
    /// </summary>
    public static InkCanvas BuildInkCanvasSnapshot(StrokeCollection strokes, int width, int height)
    {
        var ink = new InkCanvas
        {
            Background = Brushes.Transparent,
            Width = width,
            Height = height,
            IsHitTestVisible = false
        };

        foreach (var s in strokes)
        {
            ink.Strokes.Add(s.Clone());
        }

        return ink;
    }

    /// <summary>
    /// Returns null when the snapshot has no pixels or no tiles. Otherwise the tiles are assembled
    /// at 96 DPI. A matching size is returned as-is, while, say, a 512x512 snapshot with a
    /// 1024x1024 target is re-rendered through a stretched Image.
    /// </summary>
    public static BitmapSource? CreateLayerPixelsBitmap(PainterLayerPixels snapshot, int targetWidth, int targetHeight)
    {
        if (!snapshot.HasPixels || snapshot.Tiles.Length == 0)
            return null;

        var source = CreateFrozenBitmap(
            snapshot.Width,
            snapshot.Height,
            96,
            96,
            MaterializePainterLayerPixels(snapshot),
            snapshot.Stride);

        if (snapshot.Width == targetWidth && snapshot.Height == targetHeight)
            return source;

        var visual = new Image
        {
            Source = source,
            Width = targetWidth,
            Height = targetHeight,
            Stretch = Stretch.Fill
        };
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        // The Image's fixed Width and Height become its desired size, so the result is exactly
        // targetWidth x targetHeight at 96 DPI.
        return RenderVisualToBitmap(visual);
    }

    public static BitmapSource CreateFrozenBitmap(
        int width,
        int height,
        double dpiX,
        double dpiY,
        byte[] pixels,
        int stride)
    {
        // The bytes are read as premultiplied BGRA, so pixels must hold at least height times
        // stride bytes.
        var bitmap = BitmapSource.Create(width, height, dpiX, dpiY, PixelFormats.Pbgra32, null, pixels, stride);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// A zeroed Pbgra32 buffer is fully transparent. Stride is 4 bytes per pixel, and size and DPI
    /// match the source.
    /// </summary>
    public static BitmapSource CreateTransparentBitmapLike(BitmapSource source)
    {
        var stride = source.PixelWidth * 4;
        return CreateFrozenBitmap(
            source.PixelWidth,
            source.PixelHeight,
            source.DpiX,
            source.DpiY,
            new byte[source.PixelHeight * stride],
            stride);
    }

    /// <summary>
    /// Without a viewbox, the whole bitmap is stretched over the target area from its top-left
    /// corner. With one, only that rectangle of the image, in absolute units, is stretched.
    /// </summary>
    public static Brush CreateRenderingLayerMaskBrush(BitmapSource bitmap, Rect? viewbox = null)
    {
        if (viewbox is null)
        {
            return new ImageBrush(bitmap)
            {
                Stretch = Stretch.Fill,
                AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Top
            };
        }

        return new ImageBrush(bitmap)
        {
            Stretch = Stretch.Fill,
            ViewboxUnits = BrushMappingMode.Absolute,
            Viewbox = viewbox.Value,
            AlignmentX = AlignmentX.Left,
            AlignmentY = AlignmentY.Top
        };
    }

    /// <summary>
    /// Starts from a zero-filled, fully transparent full-size buffer and copies each tile row by
    /// row; areas no tile covers stay transparent. Tile pixels are tightly packed at width times 4
    /// bytes per row. Where tiles overlap, later tiles overwrite earlier ones.
    /// </summary>
    public static byte[] MaterializePainterLayerPixels(PainterLayerPixels snapshot)
    {
        var materialized = new byte[snapshot.Height * snapshot.Stride];
        foreach (var tile in snapshot.Tiles)
        {
            for (var y = 0; y < tile.Height; y++)
            {
                var sourceOffset = y * tile.Width * 4;
                // For example, a tile at X=64, Y=32 with stride 4096 puts its row 0 at byte
                // 32*4096+256.
                var destinationOffset = (tile.Y + y) * snapshot.Stride + tile.X * 4;
                System.Buffer.BlockCopy(
                    tile.Pixels,
                    sourceOffset,
                    materialized,
                    destinationOffset,
                    tile.Width * 4);
            }
        }

        return materialized;
    }

    private static double TicksToMilliseconds(long ticks)
    {
        // The conversion uses Stopwatch.Frequency, because GetTimestamp ticks are not TimeSpan
        // ticks.
        return ticks * 1000.0 / Stopwatch.Frequency;
    }
}
