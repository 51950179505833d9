using System.Windows;

namespace NorbeTo.UserControls.Painter;

/// <summary>
/// One anchor of a shape path: the point and its in/out Bezier handles. A handle on the point
/// itself means no handle (a corner).
/// </summary>
internal sealed class PainterShapeAnchor
{
    public PainterShapeAnchor(Point point)
        : this(point, point, point)
    {
    }

    public PainterShapeAnchor(Point point, Point inControl, Point outControl)
    {
        Point = point;
        InControl = inControl;
        OutControl = outControl;
    }

    public Point Point { get; set; }
    public Point InControl { get; set; }
    public Point OutControl { get; set; }

    public PainterShapeAnchor Clone() => new(Point, InControl, OutControl);
}

/// <summary>
/// A cubic-Bezier path of a shape mask. Segment i runs from Anchors[i] (its OutControl) to
/// Anchors[i + 1] (its InControl); a closed path adds the segment from the last anchor to the
/// first.
/// </summary>
internal sealed class PainterShapePath
{
    private const double HandleEpsilon = 0.1;
    private const int CurveSteps = 16;
    private Point[]? _flattened;

    public PainterShapePath(IEnumerable<PainterShapeAnchor> anchors, bool isClosed, Guid? id, PainterShapeOperation operation)
    {
        Anchors = anchors.ToList();
        IsClosed = isClosed;
        Id = id ?? Guid.NewGuid();
        Operation = operation;
    }

    public Guid Id { get; }
    public List<PainterShapeAnchor> Anchors { get; }
    public bool IsClosed { get; set; }
    public PainterShapeOperation Operation { get; set; }

    /// <summary>
    /// The path as a polyline; a closed path does not repeat its first point at the end. Cached
    /// until InvalidateGeometry.
    /// </summary>
    public Point[] GetFlattenedPoints()
    {
        if (_flattened is not null)
        {
            return _flattened;
        }

        var points = new List<Point>();
        var count = Anchors.Count;
        var segments = IsClosed ? count : count - 1;
        for (var i = 0; i < segments; i++)
        {
            var start = Anchors[i];
            var end = Anchors[(i + 1) % count];
            points.Add(start.Point);
            if (IsNear(start.OutControl, start.Point) && IsNear(end.InControl, end.Point))
            {
                continue;
            }

            for (var step = 1; step < CurveSteps; step++)
            {
                points.Add(EvaluateCubic(start.Point, start.OutControl, end.InControl, end.Point, (double)step / CurveSteps));
            }
        }

        if (!IsClosed && count > 0)
        {
            points.Add(Anchors[count - 1].Point);
        }

        return _flattened = points.ToArray();
    }

    public void InvalidateGeometry() => _flattened = null;

    public PainterShapePath Clone() => new(Anchors.Select(anchor => anchor.Clone()), IsClosed, Id, Operation);

    private static bool IsNear(Point a, Point b) => Math.Abs(a.X - b.X) < HandleEpsilon && Math.Abs(a.Y - b.Y) < HandleEpsilon;

    private static Point EvaluateCubic(Point p0, Point p1, Point p2, Point p3, double t)
    {
        var u = 1 - t;
        var a = u * u * u;
        var b = 3 * u * u * t;
        var c = 3 * u * t * t;
        var d = t * t * t;
        return new Point(
            a * p0.X + b * p1.X + c * p2.X + d * p3.X,
            a * p0.Y + b * p1.Y + c * p2.Y + d * p3.Y);
    }
}
