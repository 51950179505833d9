/*
 * Holds one painter mask: a list of vector paths with feather and margin settings, plus a rendered
 * alpha buffer, a preview bitmap and cached bitmaps and brushes built from them. Geometry edits go
 * through MarkGeometryChanged or ScaleGeometry, which bump GeometryVersion and clear the
 * combined-mask cache. Render results come back through MarkRendered, which bumps Version and
 * drops every cached bitmap and brush. Bounds come from the flattened path points, except for an
 * unedited single-path rectangle, which keeps the rectangle it was built with. Clone and
 * GeometryEquals let callers snapshot masks and compare them by path ids, flags and anchor
 * coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NorbeTo.UserControls.Painter
{
    internal sealed class PainterShapeMask
    {
        public const double DefaultRectangleFeather = 10;
        public const double DefaultRectangleMargin = 0;
        public const double DefaultLassoFeather = 3;
        public const double DefaultLassoMargin = 3;
        public const double DefaultFeather = DefaultRectangleFeather;
        public const double DefaultMargin = DefaultRectangleMargin;
        /// <summary>
        /// Set to -1 whenever the combined cache is cleared, marking it as not built.
        /// </summary>
        public int CachedCombinedMaskVersion { get; set; } = -1;

        /// <summary>
        /// Wraps the points in one Combine path and keeps the given bounds for Bounds to report
        /// while the mask is still a single-path rectangle. Feather and margin follow the shape
        /// kind: 10 and 0 for a rectangle, 3 and 3 for a lasso.
        /// </summary>
        public PainterShapeMask(Rect bounds, IReadOnlyList<Point> points, bool isRectangle)
        {
            Paths = new List<PainterShapePath>
            {
                new(points.Select(point => new PainterShapeAnchor(point)), true, null, PainterShapeOperation.Combine)
            };
            LegacyBounds = bounds;
            IsRectangle = isRectangle;
            Feather = GetDefaultFeather(isRectangle);
            Margin = GetDefaultMargin(isRectangle);
        }

        public PainterShapeMask(IEnumerable<PainterShapePath> paths)
        {
            // The mask keeps its own list of path clones, so adding to or removing from the
            // caller's collection later does not change this mask.
            Paths = paths.Select(path => path.Clone()).ToList();
            LegacyBounds = GetPathsBounds(Paths);
            IsRectangle = false;
            Feather = DefaultFeather;
            Margin = DefaultMargin;
            // An empty mask gets the shared one-pixel preview at once, so it has a Preview without
            // any render.
            if (Paths.Count == 0)
            {
                Preview = EmptyMaskPreview;
            }
        }

        private Rect LegacyBounds { get; set; }
        /// <summary>
        /// A rectangle built with bounds (0,0,100,50) reports exactly that until an edit clears
        /// IsRectangle; after that, the box is recomputed from the flattened points of all paths.
        /// </summary>
        public Rect Bounds => Paths.Count == 1 && IsRectangle ? LegacyBounds : GetPathsBounds(Paths);
        /// <summary>
        /// Only the first path is flattened; points of any other paths are not included.
        /// </summary>
        public Point[] Points => Paths.Count == 0 ? [] : Paths[0].GetFlattenedPoints();
        public List<PainterShapePath> Paths { get; }
        public bool IsRectangle { get; private set; }

        public double Feather { get; set; }
        public double Margin { get; set; }
        public int Version { get; private set; }
        public int GeometryVersion { get; private set; }
        public BitmapSource? Preview { get; private set; }
        public byte[]? Alpha { get; private set; }
        public int AlphaWidth { get; private set; }
        public int AlphaHeight { get; private set; }
        public BitmapSource? CachedBitmap { get; set; }
        public Brush? CachedBrush { get; set; }
        public BitmapSource? CachedCombinedBitmap { get; set; }
        public Brush? CachedCombinedBrush { get; set; }
        public Vector PreviewTranslation { get; private set; }
        /// <summary>
        /// Offsets of 0.001 or less on both axes count as no translation.
        /// </summary>
        public bool HasPreviewTranslation => Math.Abs(PreviewTranslation.X) > 0.001 || Math.Abs(PreviewTranslation.Y) > 0.001;

        public static double GetDefaultFeather(bool isRectangle)
            => isRectangle ? DefaultRectangleFeather : DefaultLassoFeather;

        public static double GetDefaultMargin(bool isRectangle)
            => isRectangle ? DefaultRectangleMargin : DefaultLassoMargin;

        public void InvalidateCombinedMaskCache()
        {
            CachedCombinedBitmap = null;
            CachedCombinedBrush = null;
            CachedCombinedMaskVersion = -1;
        }

        /// <summary>
        /// IsRectangle never becomes true again after this, so Bounds is computed from the points
        /// from then on. Alpha and Preview are kept; only the combined cache is dropped.
        /// </summary>
        public void MarkGeometryChanged(PainterShapePath? changedPath = null)
        {
            changedPath?.InvalidateGeometry();
            IsRectangle = false;
            GeometryVersion++;
            InvalidateCombinedMaskCache();
        }

        public void ScaleGeometry(double scaleX, double scaleY)
        {
            // Scales that are not finite or not positive are ignored, and nothing changes, not
            // even the versions.
            if (!double.IsFinite(scaleX)
                || !double.IsFinite(scaleY)
                || scaleX <= 0
                || scaleY <= 0)
            {
                return;
            }

            foreach (PainterShapePath path in Paths)
            {
                foreach (PainterShapeAnchor anchor in path.Anchors)
                {
                    anchor.Point = ScalePoint(anchor.Point, scaleX, scaleY);
                    anchor.InControl = ScalePoint(anchor.InControl, scaleX, scaleY);
                    anchor.OutControl = ScalePoint(anchor.OutControl, scaleX, scaleY);
                }

                path.InvalidateGeometry();
            }

            // Rect.Empty has negative-infinite width and height, and building a Rect with a
            // negative size throws, so the empty case is skipped.
            if (!LegacyBounds.IsEmpty)
            {
                LegacyBounds = new Rect(
                    LegacyBounds.X * scaleX,
                    LegacyBounds.Y * scaleY,
                    LegacyBounds.Width * scaleX,
                    LegacyBounds.Height * scaleY);
            }

            // Feather and margin use the geometric mean of the two scales: scaling by 2 and 0.5
            // leaves them as they are, while 2 and 2 turns a feather of 10 into 20.
            double uniformScale = Math.Sqrt(scaleX * scaleY);
            Feather *= uniformScale;
            Margin *= uniformScale;
            GeometryVersion++;
            InvalidateCombinedMaskCache();
        }

        /// <summary>
        /// A new render already reflects the current position, so any preview offset is reset.
        /// Every cached bitmap and brush is built from the previous render, so they are all
        /// cleared.
        /// </summary>
        public void MarkRendered(byte[] alpha, int width, int height, BitmapSource preview)
        {
            PreviewTranslation = default;
            Alpha = alpha;
            AlphaWidth = width;
            AlphaHeight = height;
            Preview = preview;
            CachedBitmap = null;
            CachedBrush = null;
            CachedCombinedBitmap = null;
            CachedCombinedBrush = null;
            CachedCombinedMaskVersion = -1;
            Version++;
        }

        public void SetPreviewTranslation(Vector translation)
        {
            PreviewTranslation = translation;
        }

        public void ClearPreviewTranslation()
        {
            PreviewTranslation = default;
        }

        /// <summary>
        /// Copies the geometry, settings, versions and rendered data, but no cached bitmaps or
        /// brushes and no preview translation. The initializer overrides the defaults that the
        /// constructor sets. The alpha array is shared by reference.
        /// </summary>
        public PainterShapeMask Clone()
        {
            return new PainterShapeMask(Paths)
            {
                LegacyBounds = LegacyBounds,
                IsRectangle = IsRectangle,
                Feather = Feather,
                Margin = Margin,
                GeometryVersion = GeometryVersion,
                Version = Version,
                Preview = Preview,
                Alpha = Alpha,
                AlphaWidth = AlphaWidth,
                AlphaHeight = AlphaHeight
            };
        }

        /// <summary>
        /// Paths and anchors are compared by position with exact coordinate equality, so the same
        /// shapes in a different order or with different ids are unequal. Feather and margin are
        /// not compared.
        /// </summary>
        public bool GeometryEquals(PainterShapeMask other)
        {
            if (Paths.Count != other.Paths.Count)
            {
                return false;
            }

            for (int pathIndex = 0; pathIndex < Paths.Count; pathIndex++)
            {
                PainterShapePath path = Paths[pathIndex];
                PainterShapePath otherPath = other.Paths[pathIndex];
                if (path.Id != otherPath.Id
                    || path.IsClosed != otherPath.IsClosed
                    || path.Operation != otherPath.Operation
                    || path.Anchors.Count != otherPath.Anchors.Count)
                {
                    return false;
                }

                for (int anchorIndex = 0; anchorIndex < path.Anchors.Count; anchorIndex++)
                {
                    PainterShapeAnchor anchor = path.Anchors[anchorIndex];
                    PainterShapeAnchor otherAnchor = otherPath.Anchors[anchorIndex];
                    if (anchor.Point != otherAnchor.Point
                        || anchor.InControl != otherAnchor.InControl
                        || anchor.OutControl != otherAnchor.OutControl)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        private static Point ScalePoint(Point point, double scaleX, double scaleY)
            => new(point.X * scaleX, point.Y * scaleY);

        private static Rect GetPathsBounds(IReadOnlyList<PainterShapePath> paths)
        {
            // Curves are compared through their flattened points, so the box covers the sampled
            // outline rather than the control points.
            Point[] points = paths.SelectMany(path => path.GetFlattenedPoints()).ToArray();
            if (points.Length == 0)
            {
                // With no points the bounds are Rect.Empty, which ScaleGeometry then leaves alone.
                return Rect.Empty;
            }

            double left = points.Min(point => point.X);
            double top = points.Min(point => point.Y);
            double right = points.Max(point => point.X);
            double bottom = points.Max(point => point.Y);
            // A single point gives a zero-size rectangle at that point.
            return new Rect(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
        }

        /// <summary>
        /// One frozen bitmap is shared by all empty masks.
        /// </summary>
        private static readonly BitmapSource EmptyMaskPreview = CreateEmptyMaskPreview();

        private static BitmapSource CreateEmptyMaskPreview()
        {
            // A single opaque white pixel at 96 DPI, with a stride of 4 bytes for one Bgra32
            // pixel.
            BitmapSource bitmap = BitmapSource.Create(
                1,
                1,
                96,
                96,
                PixelFormats.Bgra32,
                null,
                new byte[] { 255, 255, 255, 255 },
                4);
            // Freezing makes the bitmap immutable, so one shared instance can be used from any
            // thread.
            bitmap.Freeze();
            return bitmap;
        }
    }
}
