/*
 * Rasterizes a shape mask into one alpha byte per pixel, stored row by row at width bytes per row,
 * with 255 inside, 0 outside and a ramp across the feather. A lone rectangle takes an exact
 * signed-distance path. Other masks are flattened to polygons, scan-filled in groups that start at
 * each NewShape path, and then, when feather or margin is set, reshaped from an approximate
 * distance transform of the combined result. The long loops poll the cancellation token and stop
 * by returning false, which RenderAlpha turns into null. CreatePreview shrinks a finished alpha
 * array into a small grayscale image.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NorbeTo.UserControls.Painter;

internal static partial class PainterShapeMaskRenderer
{
    /// <summary>
    /// Returns the filled alpha array, or null if the token was cancelled part way. A negative
    /// feather counts as zero, and the rectangle path is used only when the mask is a rectangle
    /// with exactly one path.
    /// </summary>
    public static byte[]? RenderAlpha(
        PainterShapeMask shapeMask,
        int width,
        int height,
        CancellationToken cancellationToken = default)
    {
        var alpha = new byte[width * height];
        var feather = Math.Max(0, shapeMask.Feather);
        var margin = shapeMask.Margin;

        if (shapeMask.IsRectangle && shapeMask.Paths.Count == 1)
        {
            return RenderRectangle(alpha, width, height, shapeMask.Bounds, feather, margin, cancellationToken)
                ? alpha
                : null;
        }

        return RenderPaths(alpha, width, height, shapeMask.Paths, feather, margin, cancellationToken)
            ? alpha
            : null;
    }

    private static bool RenderPaths(
        byte[] alpha,
        int width,
        int height,
        IReadOnlyList<PainterShapePath> paths,
        double feather,
        double margin,
        CancellationToken cancellationToken)
    {
        // Only closed paths with at least three anchors, and at least three flattened points, can
        // be scan-filled.
        var polygons = paths
            .Where(path => path.IsClosed && path.Anchors.Count >= 3)
            .Select(path => new RenderablePath(path.GetFlattenedPoints(), path.Operation))
            .Where(path => path.Points.Length >= 3)
            .ToArray();
        // With nothing fillable, the whole mask counts as selected.
        if (polygons.Length == 0)
        {
            Array.Fill(alpha, (byte)255);
            return true;
        }

        // The work area is the bounding box of every polygon point, grown by any positive margin
        // plus one pixel so the distance pass can see both sides of the edge. If this area falls
        // entirely off the image, alpha stays all zero.
        var active = ClipRect(
            Inflate(GetPointsBounds(polygons.SelectMany(path => path.Points).ToArray()), Math.Max(0, margin) + 1),
            width,
            height);
        if (active.IsEmpty)
        {
            return true;
        }

        // Splits the polygons into runs that each begin at a NewShape polygon, the first run
        // starting at index 0 whatever its operation. For example, operations [NewShape, Subtract,
        // NewShape] give the runs [0,2) and [2,3). The index runs one past the end so the last run
        // is flushed.
        var start = 0;
        for (var index = 1; index <= polygons.Length; index++)
        {
            if (index >= polygons.Length || polygons[index].Operation == PainterShapeOperation.NewShape)
            {
                if (!RenderPathGroup(
                        alpha,
                        width,
                        height,
                        polygons.AsSpan(start, index - start),
                        cancellationToken))
                {
                    return false;
                }

                start = index;
            }
        }

        // With no feather and no margin, the hard-edged fill is already the final mask.
        if (feather <= 0 && Math.Abs(margin) <= double.Epsilon)
        {
            return true;
        }

        return ApplyCombinedMaskDistance(alpha, width, active, feather, margin, cancellationToken);
    }

    /// <summary>
    /// One flattened polygon paired with the operation it applies to its group.
    /// </summary>
    private readonly record struct RenderablePath(
        Point[] Points,
        PainterShapeOperation Operation);

    /// <summary>
    /// Scan-converts one polygon's edges into groupAlpha, a buffer laid out relative to groupRect,
    /// and combines each covered pixel with the existing value according to the operation. The
    /// default case adds coverage, Subtract clears it, Exclude toggles it, and Intersect clears
    /// every pixel in the row that this polygon does not cover.
    /// </summary>
    private static bool ApplyPolygonOperation(
        byte[] groupAlpha,
        Int32Rect groupRect,
        PolygonEdge[] edges,
        PainterShapeOperation operation,
        CancellationToken cancellationToken)
    {
        if (edges.Length == 0)
        {
            return true;
        }

        var intersections = new double[edges.Length];
        // The per-row buffer marks the columns the polygon covers, so the uncovered ones can be
        // cleared once the spans of that row are known.
        var intersectBuffer = operation == PainterShapeOperation.Intersect
            ? new byte[groupRect.Width]
            : null;
        for (var y = groupRect.Y; y < groupRect.Y + groupRect.Height; y++)
        {
            // Cancellation is checked once every 16 rows to keep the check cheap.
            if ((y & 15) == 0 && cancellationToken.IsCancellationRequested)
            {
                return false;
            }

            if (intersectBuffer is { } currentIntersections)
            {
                Array.Clear(currentIntersections);
            }

            // Sampling at the pixel centre, together with the half-open [MinY, MaxY) test, counts
            // a vertex shared by two edges only once and skips horizontal edges.
            var scanY = y + 0.5;
            var count = 0;
            foreach (var edge in edges)
            {
                if (scanY >= edge.MinY && scanY < edge.MaxY)
                {
                    intersections[count++] = edge.XAt(scanY);
                }
            }

            // A row with fewer than two crossings has no span. Under Intersect the cleared buffer
            // marks nothing, so the whole row is cleared.
            if (count < 2)
            {
                if (intersectBuffer is not null)
                {
                    var unmatchedRowStart = (y - groupRect.Y) * groupRect.Width;
                    for (var x = 0; x < groupRect.Width; x++)
                    {
                        if (intersectBuffer[x] == 0)
                        {
                            groupAlpha[unmatchedRowStart + x] = 0;
                        }
                    }
                }
                continue;
            }

            // Sorted crossings pair up as even-odd spans. Crossings at 2.3 and 5.6 give left 2 and
            // right 6, so pixels 2 through 5 are filled.
            Array.Sort(intersections, 0, count);
            for (var i = 0; i + 1 < count; i += 2)
            {
                var left = Math.Max(groupRect.X, (int)Math.Floor(intersections[i]));
                var right = Math.Min(groupRect.X + groupRect.Width, (int)Math.Ceiling(intersections[i + 1]));
                for (var x = left; x < right; x++)
                {
                    var groupOffset = (y - groupRect.Y) * groupRect.Width
                                     + (x - groupRect.X);
                    switch (operation)
                    {
                        case PainterShapeOperation.Subtract:
                            groupAlpha[groupOffset] = 0;
                            break;
                        case PainterShapeOperation.Exclude:
                            groupAlpha[groupOffset] = groupAlpha[groupOffset] == 0 ? (byte)255 : (byte)0;
                            break;
                        case PainterShapeOperation.Intersect:
                            intersectBuffer![x - groupRect.X] = 1;
                            break;
                        default:
                            groupAlpha[groupOffset] = 255;
                            break;
                    }
                }
            }

            if (intersectBuffer is not null)
            {
                var rowStart = (y - groupRect.Y) * groupRect.Width;
                for (var x = 0; x < groupRect.Width; x++)
                {
                    if (intersectBuffer[x] == 0)
                    {
                        groupAlpha[rowStart + x] = 0;
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Recomputes the alpha inside activeRect from the distance of each pixel to the boundary of
    /// the already combined mask. It uses a two-pass chamfer transform with scaled step costs of 3
    /// for straight steps and 4 for diagonal ones.
    /// </summary>
    private static bool ApplyCombinedMaskDistance(
        byte[] alpha,
        int width,
        Int32Rect activeRect,
        double feather,
        double margin,
        CancellationToken cancellationToken)
    {
        // Pixels outside the image count as outside, so inside pixels on the image border become
        // edge pixels.
        bool IsInside(int x, int y)
        {
            if (x < 0 || y < 0 || x >= width || y >= alpha.Length / width)
            {
                return false;
            }

            return alpha[y * width + x] != 0;
        }

        const int scale = 3;
        // Distances are capped at the feather plus the margin plus 3 pixels, in scaled units, and
        // never below 8. For example, feather 4 and margin 2 give ceil(9×3)=27. The cap stays
        // below ushort.MaxValue so that adding a step cost still fits.
        var clamp = (ushort)Math.Min(
            ushort.MaxValue - 4,
            Math.Max(8, Math.Ceiling((feather + Math.Abs(margin) + 3) * scale)));
        var distance = new ushort[activeRect.Width * activeRect.Height];
        Array.Fill(distance, clamp);

        // Seeds the transform by marking as distance 0 every pixel whose inside state differs from
        // one of its four neighbours. This reads alpha before any value is rewritten.
        for (var y = activeRect.Y; y < activeRect.Y + activeRect.Height; y++)
        {
            if ((y & 31) == 0 && cancellationToken.IsCancellationRequested)
            {
                return false;
            }

            var rowOffset = (y - activeRect.Y) * activeRect.Width;
            for (var x = activeRect.X; x < activeRect.X + activeRect.Width; x++)
            {
                var inside = IsInside(x, y);
                if (inside != IsInside(x - 1, y) || inside != IsInside(x + 1, y)
                    || inside != IsInside(x, y - 1) || inside != IsInside(x, y + 1))
                {
                    distance[rowOffset + (x - activeRect.X)] = 0;
                }
            }
        }

        // The forward pass spreads distances from the left, upper, upper-left and upper-right
        // neighbours.
        for (var row = 0; row < activeRect.Height; row++)
        {
            var rowOffset = row * activeRect.Width;
            for (var column = 0; column < activeRect.Width; column++)
            {
                var index = rowOffset + column;
                var value = distance[index];
                if (column > 0)
                {
                    value = Math.Min(
                        value,
                        (ushort)Math.Min(clamp, distance[index - 1] + scale));
                }
                if (row > 0)
                {
                    value = Math.Min(
                        value,
                        (ushort)Math.Min(clamp, distance[index - activeRect.Width] + scale));
                    if (column > 0)
                    {
                        value = Math.Min(
                            value,
                            (ushort)Math.Min(clamp, distance[index - activeRect.Width - 1] + (scale + 1)));
                    }
                    if (column + 1 < activeRect.Width)
                    {
                        value = Math.Min(
                            value,
                            (ushort)Math.Min(clamp, distance[index - activeRect.Width + 1] + (scale + 1)));
                    }
                }
                distance[index] = value;
            }
        }

        // The backward pass spreads distances from the right, lower, lower-left and lower-right
        // neighbours, so each pixel ends up with its shortest chamfer path to the edge.
        for (var row = activeRect.Height - 1; row >= 0; row--)
        {
            var rowOffset = row * activeRect.Width;
            for (var column = activeRect.Width - 1; column >= 0; column--)
            {
                var index = rowOffset + column;
                var value = distance[index];
                if (column + 1 < activeRect.Width)
                {
                    value = Math.Min(
                        value,
                        (ushort)Math.Min(clamp, distance[index + 1] + scale));
                }
                if (row + 1 < activeRect.Height)
                {
                    value = Math.Min(
                        value,
                        (ushort)Math.Min(clamp, distance[index + activeRect.Width] + scale));
                    if (column > 0)
                    {
                        value = Math.Min(
                            value,
                            (ushort)Math.Min(clamp, distance[index + activeRect.Width - 1] + (scale + 1)));
                    }
                    if (column + 1 < activeRect.Width)
                    {
                        value = Math.Min(
                            value,
                            (ushort)Math.Min(clamp, distance[index + activeRect.Width + 1] + (scale + 1)));
                    }
                }
                distance[index] = value;
            }
        }

        for (var y = activeRect.Y; y < activeRect.Y + activeRect.Height; y++)
        {
            if ((y & 31) == 0 && cancellationToken.IsCancellationRequested)
            {
                return false;
            }

            var globalRowOffset = y * width;
            var activeRowOffset = (y - activeRect.Y) * activeRect.Width;
            for (var x = activeRect.X; x < activeRect.X + activeRect.Width; x++)
            {
                var globalIndex = globalRowOffset + x;
                // Converts back to pixels with a half-pixel offset, so an edge pixel with distance
                // 0 gets 0.5 and one with distance 3 gets 1.5. The sign is positive inside and
                // negative outside.
                var edgeDistance = (distance[activeRowOffset + (x - activeRect.X)] + (scale / 2.0)) / scale;
                var signedDistance = alpha[globalIndex] != 0 ? edgeDistance : -edgeDistance;
                // Adding the margin shifts the boundary outward when the margin is positive and
                // inward when it is negative, before the feather ramp is applied.
                alpha[globalIndex] = ResolveAlpha(signedDistance + margin, feather);
            }
        }

        return true;
    }

    /// <summary>
    /// Produces an opaque gray Bgra32 image whose longest side is at most 96 pixels and which is
    /// never larger than the source. For example, a 400×200 mask gives scale 0.24 and a 96×48
    /// preview. Each preview pixel takes its value from the nearest source sample.
    /// </summary>
    public static BitmapSource CreatePreview(byte[] alpha, int width, int height)
    {
        var maxSize = 96;
        var scale = Math.Min(1, maxSize / (double)Math.Max(width, height));
        var previewWidth = Math.Max(1, (int)Math.Round(width * scale));
        var previewHeight = Math.Max(1, (int)Math.Round(height * scale));
        var pixels = new byte[previewWidth * previewHeight * 4];

        for (var y = 0; y < previewHeight; y++)
        {
            var sourceY = Math.Min(height - 1, (int)(y / (double)previewHeight * height));
            for (var x = 0; x < previewWidth; x++)
            {
                var sourceX = Math.Min(width - 1, (int)(x / (double)previewWidth * width));
                var value = alpha[sourceY * width + sourceX];
                var offset = (y * previewWidth + x) * 4;
                pixels[offset] = value;
                pixels[offset + 1] = value;
                pixels[offset + 2] = value;
                pixels[offset + 3] = 255;
            }
        }

        var source = BitmapSource.Create(
            previewWidth,
            previewHeight,
            96,
            96,
            PixelFormats.Bgra32,
            null,
            pixels,
            previewWidth * 4);
        // Freezing makes the bitmap read-only, so it can be used from threads other than the one
        // that created it.
        source.Freeze();
        return source;
    }

    /// <summary>
    /// Writes the exact signed distance to the rectangle for each pixel centre inside the bounds
    /// grown by any positive margin. Pixels outside that area keep their existing value.
    /// </summary>
    private static bool RenderRectangle(
        byte[] alpha,
        int width,
        int height,
        Rect bounds,
        double feather,
        double margin,
        CancellationToken cancellationToken)
    {
        var expanded = Inflate(bounds, Math.Max(0, margin));
        var active = ClipRect(expanded, width, height);
        if (active.IsEmpty)
        {
            return true;
        }

        for (var y = active.Y; y < active.Y + active.Height; y++)
        {
            if ((y & 15) == 0 && cancellationToken.IsCancellationRequested)
            {
                return false;
            }

            var pixelY = y + 0.5;
            var rowOffset = y * width;
            for (var x = active.X; x < active.X + active.Width; x++)
            {
                var signedDistance = SignedDistanceToRectangle(x + 0.5, pixelY, bounds);
                alpha[rowOffset + x] = ResolveAlpha(signedDistance + margin, feather);
            }
        }

        return true;
    }

    /// <summary>
    /// Renders a single polygon with the same fill-then-distance steps. The feathering here
    /// measures the exact distance to each edge rather than using the chamfer transform.
    /// </summary>
    private static bool RenderPolygon(
        byte[] alpha,
        int width,
        int height,
        IReadOnlyList<Point> points,
        double feather,
        double margin,
        CancellationToken cancellationToken)
    {
        if (points.Count < 3)
        {
            return true;
        }

        var expanded = Inflate(GetPointsBounds(points), Math.Max(0, margin));
        var active = ClipRect(expanded, width, height);
        if (active.IsEmpty)
        {
            return true;
        }

        var edges = CreatePolygonEdges(points);
        if (edges.Length == 0)
        {
            return true;
        }

        if (!FillPolygonInterior(alpha, width, active, edges, cancellationToken))
        {
            return false;
        }

        if (feather <= 0 && Math.Abs(margin) <= double.Epsilon)
        {
            return true;
        }

        return ApplyPolygonEdgeDistance(alpha, width, height, active, edges, feather, margin, cancellationToken);
    }

    /// <summary>
    /// Sets alpha to 255 over the even-odd spans of each row, in image coordinates, using the same
    /// pixel-centre sampling as ApplyPolygonOperation. It never clears any pixel.
    /// </summary>
    private static bool FillPolygonInterior(
        byte[] alpha,
        int width,
        Int32Rect activeRect,
        PolygonEdge[] edges,
        CancellationToken cancellationToken)
    {
        var intersections = new double[edges.Length];
        for (var y = activeRect.Y; y < activeRect.Y + activeRect.Height; y++)
        {
            if ((y & 15) == 0 && cancellationToken.IsCancellationRequested)
            {
                return false;
            }

            var pixelY = y + 0.5;
            var count = 0;
            foreach (var edge in edges)
            {
                if (pixelY < edge.MinY || pixelY >= edge.MaxY)
                    continue;

                intersections[count++] = edge.XAt(pixelY);
            }

            if (count < 2)
            {
                continue;
            }

            Array.Sort(intersections, 0, count);
            var rowOffset = y * width;
            for (var i = 0; i + 1 < count; i += 2)
            {
                var left = Math.Max(activeRect.X, (int)Math.Floor(intersections[i]));
                var right = Math.Min(activeRect.X + activeRect.Width, (int)Math.Ceiling(intersections[i + 1]));
                for (var x = left; x < right; x++)
                {
                    alpha[rowOffset + x] = 255;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// For each edge, scans a box around it grown by maximumDistance and keeps each pixel's
    /// smallest squared distance to any edge. Pixels farther than that from every edge keep their
    /// filled value of 0 or 255.
    /// </summary>
    private static bool ApplyPolygonEdgeDistance(
        byte[] alpha,
        int width,
        int height,
        Int32Rect activeRect,
        PolygonEdge[] edges,
        double feather,
        double margin,
        CancellationToken cancellationToken)
    {
        // The search reach is the feather plus the absolute margin plus one pixel, and at least 1.
        // For example, feather 3 and margin -2 give 6.
        var maximumDistance = Math.Max(1, feather + Math.Abs(margin) + 1);
        var maximumDistanceSquared = maximumDistance * maximumDistance;
        var bufferWidth = activeRect.Width;
        var bufferHeight = activeRect.Height;
        var distances = new double[bufferWidth * bufferHeight];
        Array.Fill(distances, double.PositiveInfinity);

        foreach (var edge in edges)
        {
            var minX = Math.Clamp(
                (int)Math.Floor(Math.Min(edge.A.X, edge.B.X) - maximumDistance),
                activeRect.X,
                activeRect.X + activeRect.Width);
            var minY = Math.Clamp(
                (int)Math.Floor(Math.Min(edge.A.Y, edge.B.Y) - maximumDistance),
                activeRect.Y,
                activeRect.Y + activeRect.Height);
            var maxX = Math.Clamp(
                (int)Math.Ceiling(Math.Max(edge.A.X, edge.B.X) + maximumDistance),
                activeRect.X,
                activeRect.X + activeRect.Width);
            var maxY = Math.Clamp(
                (int)Math.Ceiling(Math.Max(edge.A.Y, edge.B.Y) + maximumDistance),
                activeRect.Y,
                activeRect.Y + activeRect.Height);
            if (maxX <= minX || maxY <= minY)
            {
                continue;
            }

            for (var y = minY; y < maxY; y++)
            {
                if ((y & 15) == 0 && cancellationToken.IsCancellationRequested)
                {
                    return false;
                }

                var pixelY = y + 0.5;
                var bufferRowOffset = (y - activeRect.Y) * bufferWidth;
                for (var x = minX; x < maxX; x++)
                {
                    var pixelX = x + 0.5;
                    var distanceSquared = DistanceToSegmentSquared(
                        pixelX,
                        pixelY,
                        edge.A.X,
                        edge.A.Y,
                        edge.B.X,
                        edge.B.Y);
                    if (distanceSquared > maximumDistanceSquared)
                    {
                        continue;
                    }

                    var bufferIndex = bufferRowOffset + (x - activeRect.X);
                    if (distanceSquared < distances[bufferIndex])
                    {
                        distances[bufferIndex] = distanceSquared;
                    }
                }
            }
        }

        for (var y = activeRect.Y; y < activeRect.Y + activeRect.Height; y++)
        {
            if ((y & 15) == 0 && cancellationToken.IsCancellationRequested)
            {
                return false;
            }

            var rowOffset = y * width;
            var bufferRowOffset = (y - activeRect.Y) * bufferWidth;
            for (var x = activeRect.X; x < activeRect.X + activeRect.Width; x++)
            {
                var bufferIndex = bufferRowOffset + (x - activeRect.X);
                var distanceSquared = distances[bufferIndex];
                if (double.IsPositiveInfinity(distanceSquared))
                {
                    continue;
                }

                var offset = rowOffset + x;
                // The sign comes from the fill result, so pixels inside the polygon measure
                // positive distances and outside pixels measure negative ones.
                var distance = alpha[offset] > 0
                    ? Math.Sqrt(distanceSquared)
                    : -Math.Sqrt(distanceSquared);
                alpha[offset] = ResolveAlpha(distance + margin, feather);
            }
        }

        return true;
    }

    /// <summary>
    /// A directed polygon side whose Y range is computed once, for the scanline tests.
    /// </summary>
    private readonly record struct PolygonEdge(Point A, Point B)
    {
        public double MinY { get; } = Math.Min(A.Y, B.Y);
        public double MaxY { get; } = Math.Max(A.Y, B.Y);

        /// <summary>
        /// Linear interpolation along the edge. For example, A(0,0) and B(4,8) give XAt(2)=1. A
        /// horizontal edge returns A.X to avoid dividing by zero.
        /// </summary>
        public double XAt(double y)
        {
            if (Math.Abs(B.Y - A.Y) <= double.Epsilon)
            {
                return A.X;
            }

            return A.X + (y - A.Y) * (B.X - A.X) / (B.Y - A.Y);
        }
    }

    /// <summary>
    /// The modulo adds the closing edge from the last point back to the first. Zero-length edges
    /// between repeated points are dropped.
    /// </summary>
    private static PolygonEdge[] CreatePolygonEdges(IReadOnlyList<Point> points)
    {
        var edges = new List<PolygonEdge>(points.Count);
        for (var i = 0; i < points.Count; i++)
        {
            var a = points[i];
            var b = points[(i + 1) % points.Count];
            if (Math.Abs(a.Y - b.Y) > double.Epsilon || Math.Abs(a.X - b.X) > double.Epsilon)
            {
                edges.Add(new PolygonEdge(a, b));
            }
        }

        return edges.ToArray();
    }

    /// <summary>
    /// Maps a signed distance to alpha. With no feather it is a hard cut at zero. Otherwise it
    /// ramps from 0 at the boundary to 255 at the feather distance inside. For example, feather 4
    /// and distance 1 give round(0.25×255)=64, and any negative distance gives 0.
    /// </summary>
    private static byte ResolveAlpha(double signedDistance, double feather)
    {
        if (feather <= 0)
        {
            return signedDistance >= 0 ? (byte)255 : (byte)0;
        }

        return (byte)Math.Round(Math.Clamp(signedDistance / feather, 0, 1) * 255);
    }

    /// <summary>
    /// Inside the rectangle, returns the positive distance to the nearest side. Outside, returns
    /// the negative Euclidean distance to the rectangle. For example, with rect 0..10, the point
    /// (12,5) gives dx 2, dy 0 and a result of -2.
    /// </summary>
    private static double SignedDistanceToRectangle(double x, double y, Rect rect)
    {
        var dx = Math.Max(Math.Max(rect.Left - x, 0), x - rect.Right);
        var dy = Math.Max(Math.Max(rect.Top - y, 0), y - rect.Bottom);
        if (dx > 0 || dy > 0)
        {
            return -Math.Sqrt(dx * dx + dy * dy);
        }

        return Math.Min(Math.Min(x - rect.Left, rect.Right - x), Math.Min(y - rect.Top, rect.Bottom - y));
    }

    /// <summary>
    /// Returns the minimum distance from the point to any side, including the closing side from the
    /// last point to the first.
    /// </summary>
    private static double DistanceToPolygon(Point point, IReadOnlyList<Point> polygon)
    {
        var minimum = double.MaxValue;
        for (var i = 0; i < polygon.Count; i++)
        {
            var a = polygon[i];
            var b = polygon[(i + 1) % polygon.Count];
            minimum = Math.Min(minimum, DistanceToSegmentSquared(point, a, b));
        }

        return Math.Sqrt(minimum);
    }

    private static double DistanceToSegmentSquared(Point p, Point a, Point b)
    {
        return DistanceToSegmentSquared(p.X, p.Y, a.X, a.Y, b.X, b.Y);
    }

    /// <summary>
    /// Projects the point onto the segment with the parameter t clamped to [0,1], then measures the
    /// distance to that closest point. For example, a(0,0), b(10,0) and p(15,3) give t=1.5, clamped
    /// to 1, so the result is 25+9=34. A degenerate segment is treated as the single point a.
    /// </summary>
    private static double DistanceToSegmentSquared(
        double px,
        double py,
        double ax,
        double ay,
        double bx,
        double by)
    {
        var vx = bx - ax;
        var vy = by - ay;
        var lengthSquared = vx * vx + vy * vy;
        if (lengthSquared <= double.Epsilon)
        {
            var fx = px - ax;
            var fy = py - ay;
            return fx * fx + fy * fy;
        }

        var t = Math.Clamp(((px - ax) * vx + (py - ay) * vy) / lengthSquared, 0, 1);
        var cx = ax + t * vx;
        var cy = ay + t * vy;
        var dx = px - cx;
        var dy = py - cy;
        return dx * dx + dy * dy;
    }

    /// <summary>
    /// An even-odd ray cast to the right: each side that straddles the point's Y and crosses to the
    /// right of it flips the result.
    /// </summary>
    private static bool IsPointInPolygon(Point point, IReadOnlyList<Point> polygon)
    {
        var inside = false;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            var pi = polygon[i];
            var pj = polygon[j];
            if (((pi.Y > point.Y) != (pj.Y > point.Y)) &&
                point.X < (pj.X - pi.X) * (point.Y - pi.Y) / (pj.Y - pi.Y) + pi.X)
            {
                inside = !inside;
            }
        }
        return inside;
    }

    private static Rect GetPointsBounds(IReadOnlyList<Point> points)
    {
        var left = double.MaxValue;
        var top = double.MaxValue;
        var right = double.MinValue;
        var bottom = double.MinValue;
        foreach (var point in points)
        {
            left = Math.Min(left, point.X);
            top = Math.Min(top, point.Y);
            right = Math.Max(right, point.X);
            bottom = Math.Max(bottom, point.Y);
        }

        // Width and height are floored at zero, so a box around a single point has zero size
        // instead of a negative one.
        return new Rect(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
    }

    /// <summary>
    /// Rect is a struct, so inflating the parameter leaves the caller's value unchanged.
    /// </summary>
    private static Rect Inflate(Rect rect, double value)
    {
        rect.Inflate(value, value);
        return rect;
    }

    /// <summary>
    /// Floor and ceiling make partly covered pixels count, and the clamp keeps the result inside
    /// the image. A result with no area becomes Int32Rect.Empty.
    /// </summary>
    private static Int32Rect ClipRect(Rect rect, int width, int height)
    {
        var left = Math.Clamp((int)Math.Floor(rect.Left), 0, width);
        var top = Math.Clamp((int)Math.Floor(rect.Top), 0, height);
        var right = Math.Clamp((int)Math.Ceiling(rect.Right), 0, width);
        var bottom = Math.Clamp((int)Math.Ceiling(rect.Bottom), 0, height);
        return right > left && bottom > top
            ? new Int32Rect(left, top, right - left, bottom - top)
            : Int32Rect.Empty;
    }
}
