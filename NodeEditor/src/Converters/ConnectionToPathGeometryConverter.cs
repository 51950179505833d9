using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

using NodeEditor.Wpf.Enums;

namespace NodeEditor.Converters
{
    public class ConnectionToPathGeometryConverter : IMultiValueConverter
    {
        public string LineType { get; set; } = "Tangent";
        private const double HANDLE_OFFSET = 100;

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Any other argument count, a non-double or non-finite coordinate, or a missing port
            // type yields null, so nothing is drawn.
            if (values.Length == 6)
            {
                if (values[0] is double startX &&
                    values[1] is double startY &&
                    values[2] is double endX &&
                    values[3] is double endY &&
                    double.IsFinite(startX) &&
                    double.IsFinite(startY) &&
                    double.IsFinite(endX) &&
                    double.IsFinite(endY) &&
                    values[4] is PortType startPortType &&
                    values[5] is PortType endPortType)
                {
                    var geometry = new PathGeometry();
                    var figure = new PathFigure { StartPoint = new Point(startX, startY) };

                    // Apply coordinate transformations for square edges rule
                    double sSign = startPortType == PortType.Output ? 1 : -1;
                    double eSign = endPortType == PortType.Output ? 1 : -1;

                    if (LineType == "Perpendicular")
                    {
                        // Perpendicular Line logic (right-angled)
                        // Determine if we need to break at midpoint based on direction conflict
                        bool breakAtMidpoint = ShouldBreakAtMidpoint(startX, startY, sSign, endX, endY, eSign, startPortType, endPortType);

                        if (breakAtMidpoint)
                        {
                            // Break at midpoint for 3-segment path
                            var midX = (startX + endX) / 2;
                            var midY = (startY + endY) / 2;

                            // Segment 1: Start to first handle (horizontal)
                            var startHandle = new Point(startX + (sSign * HANDLE_OFFSET), startY);
                            figure.Segments.Add(new LineSegment(startHandle, true));

                            // Segment 2: Vertical to midpoint Y
                            var midVertical = new Point(startHandle.X, midY);
                            figure.Segments.Add(new LineSegment(midVertical, true));

                            // Segment 3: Horizontal to final X at midpoint Y
                            var midHorizontal = new Point(midX, midY);
                            figure.Segments.Add(new LineSegment(midHorizontal, true));

                            // Segment 4: Continue to end handle position
                            var endHandle = new Point(endX + (eSign * HANDLE_OFFSET), midY);
                            figure.Segments.Add(new LineSegment(endHandle, true));

                            // Segment 5: Vertical to final end Y
                            var endVertical = new Point(endHandle.X, endY);
                            figure.Segments.Add(new LineSegment(endVertical, true));

                            // Segment 6: Final horizontal to end point
                            var end = new Point(endX, endY);
                            figure.Segments.Add(new LineSegment(end, true));
                        }
                        else
                        {
                            // Original 3-segment path for compatible directions
                            // Calculate adaptive handle offsets to prevent U-turn at close distances
                            var horizontalDistance = Math.Abs(endX - startX);
                            var adaptiveHandleOffset = Math.Min(HANDLE_OFFSET, horizontalDistance / 2);

                            // Both handles respect their port coordinate systems
                            var startHandle = new Point(startX + (sSign * adaptiveHandleOffset), startY);     // Start handle
                            var endHandle = new Point(endX + (eSign * adaptiveHandleOffset), endY);        // End handle

                            // First segment: Start to first handle (Horizontal)
                            figure.Segments.Add(new LineSegment(startHandle, true));

                            // Second segment: First handle to x-coord of second handle (Vertical)
                            var midPoint = new Point(startHandle.X, endHandle.Y);
                            figure.Segments.Add(new LineSegment(midPoint, true));

                            // Third segment: Mid point to second handle (Horizontal)
                            figure.Segments.Add(new LineSegment(endHandle, true));

                            // Fourth Segment: Second handle to static end backup handle (Horizontal)
                            figure.Segments.Add(new LineSegment(new Point(endX, endY), true));
                        }
                    }
                    else if (LineType == "Tangent")
                    {
                        // Bezier Curve logic (handles already respect port coordinate systems)
                        var startHandle = new Point(startX + (sSign * HANDLE_OFFSET), startY);     // Start handle  
                        var endHandle = new Point(endX + (eSign * HANDLE_OFFSET), endY);        // End handle

                        // Bezier Segment
                        var bezierSegment = new BezierSegment(startHandle, endHandle, new Point(endX, endY), true);
                        figure.Segments.Add(bezierSegment);
                    }
                    else
                    {
                        // Straight Line
                        var start = new Point(startX, startY);
                        var end = new Point(endX, endY);
                        // The first segment goes to the start point itself, so it has zero length;
                        // the visible line is the second segment.
                        figure.Segments.Add(new LineSegment(start, true));
                        figure.Segments.Add(new LineSegment(end, true));
                    }

                    geometry.Figures.Add(figure);
                    return geometry;
                }
            }
            // Returning null leaves the Path with no data rather than throwing during binding.
            return null;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Determines if the connection path should break at midpoint due to direction conflicts.
        /// Occurs when handle directions oppose and would create backwards horizontal movement.
        /// </summary>
        private bool ShouldBreakAtMidpoint(
            double startX, double startY, double sSign,
            double endX, double endY, double eSign,
            PortType startPortType, PortType endPortType)
        {
            // Calculate actual horizontal travel after handle offsets
            double startHandleX = startX + (sSign * HANDLE_OFFSET);
            double endHandleX = endX + (eSign * HANDLE_OFFSET);

            // Check for Output→Input connections (both have forward-pointing handles)
            // These should always break when there's backwards travel
            // This includes cases where threshold would be 0 (vertically aligned ports)
            if (startPortType == PortType.Output && endPortType == PortType.Input)
            {
                // Example: an output at X=300 and an input at X=250 give handles at 400 and 150,
                // so the line has to double back and splits at the midpoint.
                return startHandleX > endHandleX; // Break when start handle goes past end handle
            }

            // Check for Input→Output connections (both have backward-pointing handles)
            if (startPortType == PortType.Input && endPortType == PortType.Output)
            {
                return startHandleX < endHandleX; // Break when start handle goes before end handle
            }

            // No conflict, use original 3-segment path
            return false;
        }
    }
}
