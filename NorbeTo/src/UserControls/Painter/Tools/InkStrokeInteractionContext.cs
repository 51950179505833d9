/*
 * Moves, previews and smooths ink strokes on an InkCanvas, keeping all transient state in the
 * shared PainterSession so a drag can span separate mouse events. A move runs in order: BeginMove,
 * any number of ContinueMove calls, then CompleteMove or CancelMove. Shape previews are swapped on
 * each update with ReplacePreview, and CommitPreview leaves them on the canvas as real strokes.
 * The record passes in canvas access and host callbacks, such as view scale and history commits,
 * so the engine never reaches into the control that hosts it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using NorbeTo.UserControls.Painter.Application;
using NorbeTo.UserControls.Painter.History.Commands;

namespace NorbeTo.UserControls.Painter.Tools;

/// <summary>
/// Groups the canvas and host callbacks the engine needs, so one object can carry them into each
/// call.
/// </summary>
internal sealed record InkStrokeInteractionContext(
    InkCanvas Ink,
    Action EnsureActiveDrawingLayer,
    Func<double> EffectiveViewScale,
    Func<double> BrushSize,
    Func<PainterDrawingSizeResolver.Sizes> ResolveDrawingSizes,
    Action<StrokeCollection, StrokeCollection, string> CommitInkChanged,
    Action MarkActiveDrawingLayerStrokesDirty);

/// <summary>
/// Holds no drag state of its own; it reads and writes the session, so a new engine over the same
/// session would continue a move already in progress.
/// </summary>
internal sealed class InkStrokeInteractionEngine(PainterSession session)
{
    /// <summary>
    /// Key under which a stroke stores its group id, so strokes drawn as one shape can be found and
    /// moved together.
    /// </summary>
    private static readonly Guid InkStrokeGroupIdProperty = new("3E5991D3-13A2-49F9-8B75-3B43A8F2D679");

    /// <summary>
    /// Only starts when the left button is pressed over a stroke; otherwise it returns false so
    /// other handlers can use the event.
    /// </summary>
    public bool BeginMove(MouseButtonEventArgs e, InkStrokeInteractionContext context)
    {
        if (context.Ink == null || e.ChangedButton != MouseButton.Left)
            return false;

        var point = e.GetPosition(context.Ink);
        var stroke = FindStrokeAt(point, context);
        if (stroke == null)
            return false;

        // The full stroke collection is snapshotted before anything moves, so the history entry
        // can restore every stroke and not only the moved group.
        session.MovingInkStrokes = GetMoveGroup(stroke, context.Ink.Strokes);
        session.MovingInkStrokesBefore = PainterHistoryHelpers.CloneStrokes(context.Ink.Strokes);
        session.MovingInkLastPoint = point;
        // Stays false until a real movement happens, so a click with no drag does not create a
        // history entry.
        session.IsMovingInkStroke = false;
        context.Ink.CaptureMouse();
        e.Handled = true;
        return true;
    }

    public bool ContinueMove(MouseEventArgs e, InkStrokeInteractionContext context)
    {
        if (session.MovingInkStrokes == null || session.MovingInkLastPoint == null)
            return false;

        // While a move is in progress but the button is up, the event is still claimed, so no
        // other tool reacts until CompleteMove clears the state.
        if (e.LeftButton != MouseButtonState.Pressed)
            return true;

        var point = e.GetPosition(context.Ink);
        var delta = point - session.MovingInkLastPoint.Value;
        // Movements under 0.001 in both axes are ignored and leave the last point unchanged, so
        // tiny jitter can still add up until it passes the threshold.
        if (Math.Abs(delta.X) < 0.001 && Math.Abs(delta.Y) < 0.001)
            return true;

        // Pure translation by the movement since the last event, so each call adds only the step
        // and the total offset builds up across calls.
        var matrix = new System.Windows.Media.Matrix(1, 0, 0, 1, delta.X, delta.Y);
        foreach (var stroke in session.MovingInkStrokes)
            stroke.Transform(matrix, applyToStylusTip: false);

        session.MovingInkLastPoint = point;
        session.IsMovingInkStroke = true;
        context.MarkActiveDrawingLayerStrokesDirty();
        e.Handled = true;
        return true;
    }

    public bool CompleteMove(MouseButtonEventArgs e, InkStrokeInteractionContext context)
    {
        if (session.MovingInkStrokes == null)
            return false;

        if (context.Ink.IsMouseCaptured)
            context.Ink.ReleaseMouseCapture();

        // A history entry is only committed if the strokes actually moved; the after state is
        // cloned so later edits to the live collection do not change it.
        if (session.IsMovingInkStroke && session.MovingInkStrokesBefore != null)
            context.CommitInkChanged(session.MovingInkStrokesBefore, PainterHistoryHelpers.CloneStrokes(context.Ink.Strokes), "Move ink stroke");

        ClearMoveState();
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Drops the drag without a history entry; strokes already moved stay where they are.
    /// </summary>
    public void CancelMove(InkCanvas? ink)
    {
        ClearMoveState();
        if (ink?.IsMouseCaptured == true)
            ink.ReleaseMouseCapture();
    }

    public void ReplacePreview(DrawingTool inkTool, Point start, Point end, InkStrokeInteractionContext context)
    {
        // The previous preview strokes are removed from the canvas first, so each update shows
        // only one shape.
        if (session.InkPreviewStrokes.Count > 0)
            context.Ink.Strokes.Remove(session.InkPreviewStrokes);

        session.InkPreviewStrokes.Clear();
        foreach (var stroke in CreatePreviewStrokes(inkTool, start, end, context))
        {
            session.InkPreviewStrokes.Add(stroke);
            context.Ink.Strokes.Add(stroke);
        }
    }

    public void ClearPreview(InkCanvas? ink)
    {
        if (ink != null && session.InkPreviewStrokes.Count > 0)
            ink.Strokes.Remove(session.InkPreviewStrokes);

        session.InkPreviewStrokes.Clear();
    }

    /// <summary>
    /// Only forgets the preview strokes; they remain in the canvas collection and become ordinary
    /// strokes.
    /// </summary>
    public void CommitPreview()
    {
        session.InkPreviewStrokes.Clear();
    }

    private void ClearMoveState()
    {
        session.MovingInkStrokes = null;
        session.MovingInkStrokesBefore = null;
        session.MovingInkLastPoint = null;
        session.IsMovingInkStroke = false;
    }

    private Stroke? FindStrokeAt(Point point, InkStrokeInteractionContext context)
    {
        // The tolerance shrinks when zoomed in, so it stays about eight screen pixels, but never
        // drops below 4: scale 2 gives max(4, 4) = 4 and scale 0.5 gives 16.
        var hitDistance = Math.Max(4, 8 / Math.Max(context.EffectiveViewScale(), 0.001));
        // Searched from the end of the collection, so the stroke added last wins when strokes
        // overlap.
        foreach (var stroke in context.Ink.Strokes.Cast<Stroke>().Reverse())
        {
            // Half the pen size is added so a thick stroke can be hit anywhere on its painted
            // width; a width of 6 at scale 0.5 gives 16 + 3 = 19.
            var strokeHitDistance = hitDistance + Math.Max(stroke.DrawingAttributes.Width, stroke.DrawingAttributes.Height) / 2;
            if (stroke.HitTest(point, strokeHitDistance))
                return stroke;
        }

        return null;
    }

    /// <summary>
    /// A stroke without a group id moves alone; otherwise every stroke in the collection with the
    /// same id joins the move.
    /// </summary>
    private static StrokeCollection GetMoveGroup(Stroke stroke, StrokeCollection strokes)
    {
        var groupId = TryGetGroupId(stroke);
        if (groupId == null)
            return [stroke];

        return new StrokeCollection(strokes.Cast<Stroke>()
            .Where(candidate => TryGetGroupId(candidate) == groupId.Value));
    }

    /// <summary>
    /// Line gives one two-point stroke and Rectangle one closed five-point stroke. Arrow gives a
    /// shaft plus two head strokes that share a group id; any other tool gives nothing.
    /// </summary>
    private IEnumerable<Stroke> CreatePreviewStrokes(DrawingTool inkTool, Point start, Point end, InkStrokeInteractionContext context)
    {
        if (inkTool == DrawingTool.Line)
        {
            yield return CreateStroke(context, start, end);
            yield break;
        }

        if (inkTool == DrawingTool.Rectangle)
        {
            yield return CreateStroke(context,
                new Point(start.X, start.Y),
                new Point(end.X, start.Y),
                new Point(end.X, end.Y),
                new Point(start.X, end.Y),
                new Point(start.X, start.Y));
            yield break;
        }

        if (inkTool != DrawingTool.Arrow)
            yield break;

        // Points from the tip at end back toward start, so adding it to end walks back along the
        // shaft to place the head.
        var direction = start - end;
        var length = direction.Length;
        // Arrows shorter than one unit produce no strokes, which also keeps Normalize away from a
        // zero vector.
        if (length < 1)
            yield break;

        // Every arrow preview takes a fresh id from the session, so the three strokes of one arrow
        // share an id that no other arrow uses.
        var groupId = session.NextInkStrokeGroupId++;
        yield return CreateGroupedStroke(context, groupId, start, end);

        direction.Normalize();
        var headLength = context.ResolveDrawingSizes().ResolveInkArrowHeadLength(context.BrushSize(), length);
        var perpendicular = new Vector(-direction.Y, direction.X);
        // The head base sits headLength back from the tip, and the two barbs go out to either side
        // of it by headWidth along the perpendicular.
        var headBase = end + direction * headLength;
        var headWidth = PainterDrawingSizeResolver.Sizes.ResolveArrowHeadWidth(headLength);
        yield return CreateGroupedStroke(context, groupId, end, headBase + perpendicular * headWidth);
        yield return CreateGroupedStroke(context, groupId, end, headBase - perpendicular * headWidth);
    }

    private static Stroke CreateGroupedStroke(InkStrokeInteractionContext context, int groupId, params Point[] points)
    {
        var stroke = CreateStroke(context, points);
        stroke.AddPropertyData(InkStrokeGroupIdProperty, groupId);
        return stroke;
    }

    private static Stroke CreateStroke(InkStrokeInteractionContext context, params Point[] points)
    {
        return CreateStroke(points, context.Ink.DefaultDrawingAttributes.Clone());
    }

    public static Stroke CreateStroke(IEnumerable<Point> points, DrawingAttributes attributes)
    {
        var collection = new StylusPointCollection(points.Select(point => new StylusPoint(point.X, point.Y)));
        // With FitToCurve off, WPF draws straight segments between the points instead of fitting a
        // Bezier curve, so corners stay sharp. Callers pass a clone because this sets the flag on
        // the object it is given.
        attributes.FitToCurve = false;
        return new Stroke(collection, attributes);
    }

    public static Stroke CreateSmoothedStroke(Stroke originalStroke)
    {
        var sourcePoints = originalStroke.StylusPoints.Select(point => new Point(point.X, point.Y)).ToArray();
        var attributes = originalStroke.DrawingAttributes.Clone();
        // With fewer than three points there is no interior point to average, so the points are
        // copied unchanged.
        if (sourcePoints.Length < 3)
            return CreateStroke(sourcePoints, attributes);

        return CreateStroke(SmoothStrokePoints(sourcePoints), attributes);
    }

    public static void SmoothAndCommitCollectedStroke(InkCanvasStrokeCollectedEventArgs e, StrokeCollection before, PainterToolContext context)
    {
        context.EnsureInkDrawingLayer();
        var originalStroke = e.Stroke;
        // The index is read before the stroke is removed so the smoothed stroke keeps its place in
        // the drawing order.
        var originalIndex = context.Ink.Strokes.IndexOf(originalStroke);
        var smoothedStroke = CreateSmoothedStroke(originalStroke);
        // If the stroke is no longer in the collection, nothing is replaced and no history entry
        // is made.
        if (!context.Ink.Strokes.Contains(originalStroke))
            return;

        context.Ink.Strokes.Remove(originalStroke);
        context.Ink.Strokes.Insert(originalIndex, smoothedStroke);
        context.CommitInkChanged(before, context.CurrentInkStrokes(), "Add ink stroke");
    }

    /// <summary>
    /// Each of two passes replaces every interior point with a 1:2:1 weighted average of its
    /// neighbours and keeps both endpoints. For (0,0),(4,0),(8,8) the middle point becomes (4,2)
    /// after one pass and (4,3) after two.
    /// </summary>
    private static Point[] SmoothStrokePoints(IReadOnlyList<Point> sourcePoints)
    {
        const int SmoothingPasses = 2;
        var points = sourcePoints.ToArray();
        for (var pass = 0; pass < SmoothingPasses; pass++)
        {
            var smoothedPoints = new Point[points.Length];
            smoothedPoints[0] = points[0];
            smoothedPoints[^1] = points[^1];

            for (var i = 1; i < points.Length - 1; i++)
            {
                var previous = points[i - 1];
                var current = points[i];
                var next = points[i + 1];
                smoothedPoints[i] = new Point(
                    previous.X * 0.25 + current.X * 0.5 + next.X * 0.25,
                    previous.Y * 0.25 + current.Y * 0.5 + next.Y * 0.25);
            }

            points = smoothedPoints;
        }
        return points;
    }

    /// <summary>
    /// Returns null when the key is missing or its data is not an int.
    /// </summary>
    private static int? TryGetGroupId(Stroke stroke)
    {
        return stroke.ContainsPropertyData(InkStrokeGroupIdProperty) &&
            stroke.GetPropertyData(InkStrokeGroupIdProperty) is int groupId
                ? groupId
                : null;
    }
}
