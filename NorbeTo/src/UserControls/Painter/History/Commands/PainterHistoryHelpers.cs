/*
 * Supports undo history for ink: deep copies of stroke collections, value comparison of two
 * collections, and rough byte estimates of stroke and layer-pixel snapshots. Collections are
 * compared stroke by stroke in order, first by drawing attributes and then point by point.
 */
using System.Linq;
using System.Windows.Ink;

namespace NorbeTo.UserControls.Painter.History.Commands
{
    internal static class PainterHistoryHelpers
    {
        public static StrokeCollection CloneStrokes(StrokeCollection strokes)
        {
            // Clones each stroke, so later edits to the originals do not change the copy.
            return new StrokeCollection(strokes.Select(stroke => stroke.Clone()));
        }

        public static bool StrokesEqual(StrokeCollection left, StrokeCollection right)
        {
            // Comparison depends on order: the same strokes in a different order compare unequal.
            if (left.Count != right.Count)
            {
                return false;
            }

            for (var index = 0; index < left.Count; index++)
            {
                if (!StrokesEqual(left[index], right[index]))
                {
                    return false;
                }
            }

            return true;
        }

        public static long EstimateStrokeBytes(StrokeCollection strokes)
        {
            // Estimates 32 bytes per stylus point plus 128 per stroke; for example, a 100-point
            // stroke counts as 3,328 bytes.
            return strokes.Sum(stroke => stroke.StylusPoints.Count * 32L + 128L);
        }

        public static long EstimatePainterLayerPixelsBytes(PainterLayerPixels snapshot)
        {
            // A null snapshot counts as 0; otherwise the pixel array lengths of all tiles are
            // summed.
            return snapshot == null ? 0L : snapshot.Tiles.Sum(tile => (long)tile.Pixels.Length);
        }

        private static bool StrokesEqual(Stroke left, Stroke right)
        {
            if (!DrawingAttributesEqual(left.DrawingAttributes, right.DrawingAttributes))
            {
                return false;
            }

            if (left.StylusPoints.Count != right.StylusPoints.Count)
            {
                return false;
            }

            for (var index = 0; index < left.StylusPoints.Count; index++)
            {
                var leftPoint = left.StylusPoints[index];
                var rightPoint = right.StylusPoints[index];
                // Exact floating-point comparison of X, Y and pressure only; other stylus point
                // data is not compared.
                if (leftPoint.X != rightPoint.X ||
                    leftPoint.Y != rightPoint.Y ||
                    leftPoint.PressureFactor != rightPoint.PressureFactor)
                {
                    return false;
                }
            }

            return true;
        }

        private static bool DrawingAttributesEqual(DrawingAttributes left, DrawingAttributes right)
        {
            // Strokes are equal only if all eight of these attributes match; any other attribute
            // data is not compared.
            return left.Color == right.Color &&
                   left.Width == right.Width &&
                   left.Height == right.Height &&
                   left.StylusTip == right.StylusTip &&
                   left.StylusTipTransform == right.StylusTipTransform &&
                   left.FitToCurve == right.FitToCurve &&
                   left.IgnorePressure == right.IgnorePressure &&
                   left.IsHighlighter == right.IsHighlighter;
        }
    }
}
