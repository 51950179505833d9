using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NorbeTo.UserControls.Painter.Tools;

/// <summary>
/// Draws ink with one tool kind. Freehand kinds let the InkCanvas collect the stroke itself, then
/// smooth it and commit it once it is collected. Shape kinds capture the mouse on press, replace
/// the preview on each move, and commit the final preview on release. Each case snapshots the
/// strokes on press, so one history entry covers the whole gesture.
/// </summary>
internal sealed class InkTool(PainterToolContext context, DrawingTool kind) : PainterToolBase(context)
{
    /// <summary>
    /// Snapshot taken on left press and used as the before state of the history entry.
    /// </summary>
    private System.Windows.Ink.StrokeCollection? _strokeBefore;
    private Point? _lineStartPoint;

    public override DrawingTool Kind { get; } = kind;

    private bool IsFreehand => Kind.UsesNativeInkCanvasInkMode();

    public override void StrokeCollected(InkCanvasStrokeCollectedEventArgs e)
    {
        if (!IsFreehand)
            return;

        // Falls back to an empty collection when no snapshot was taken on press.
        var before = _strokeBefore ?? [];
        _strokeBefore = null;
        InkStrokeInteractionEngine.SmoothAndCommitCollectedStroke(e, before, Context);
    }

    public override bool LeftButtonDown(object? sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton is not MouseButton.Left)
            return false;

        Context.EnsureInkDrawingLayer();
        _strokeBefore = Context.CaptureInkStrokes();

        // Returning false leaves the event unhandled so the InkCanvas can collect the freehand
        // stroke in its own ink mode.
        if (IsFreehand)
            return false;

        _lineStartPoint = e.GetPosition(Context.Ink);
        Context.Ink.CaptureMouse();
        e.Handled = true;
        return true;
    }

    public override bool MouseMove(object? sender, MouseEventArgs e)
    {
        if (IsFreehand || _lineStartPoint is null || e.LeftButton != MouseButtonState.Pressed)
            return false;

        Context.ReplaceInkPreview(Kind, _lineStartPoint.Value, e.GetPosition(Context.Ink));
        e.Handled = true;
        return true;
    }

    public override bool LeftButtonUp(object? sender, MouseButtonEventArgs e)
    {
        if (IsFreehand || _lineStartPoint is null)
            return false;

        Context.EnsureInkDrawingLayer();
        Context.ReplaceInkPreview(Kind, _lineStartPoint.Value, e.GetPosition(Context.Ink));
        // Read while the final preview is on the canvas, so the after state includes the new
        // shape; CommitInkPreview then just stops tracking those strokes.
        var after = Context.CurrentInkStrokes();
        Context.CommitInkPreview();
        _lineStartPoint = null;
        if (Context.Ink.IsMouseCaptured)
            Context.Ink.ReleaseMouseCapture();

        if (_strokeBefore is not null)
            Context.CommitInkChanged(_strokeBefore, after, "Ink");
        _strokeBefore = null;

        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Removes an unfinished preview and clears the gesture state, so switching tools mid-drag
    /// leaves no stray shape and no capture behind.
    /// </summary>
    public override void Deactivate()
    {
        Context.ClearInkPreview();
        _strokeBefore = null;
        _lineStartPoint = null;
        if (Context.Ink.IsMouseCaptured)
            Context.Ink.ReleaseMouseCapture();
    }
}
