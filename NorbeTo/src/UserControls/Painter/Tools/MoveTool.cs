/*
 * Drags existing ink strokes through the context: left press starts a move on the active drawing
 * layer, moves drag the strokes, and release commits them. Deactivating cancels a move that is
 * under way.
 */
using System.Windows.Input;

namespace NorbeTo.UserControls.Painter.Tools;

internal sealed class MoveTool(PainterToolContext context) : PainterToolBase(context)
{
    public override DrawingTool Kind => DrawingTool.Move;

    public override bool LeftButtonDown(object? sender, MouseButtonEventArgs e)
    {
        Context.EnsureActiveDrawingLayer();
        return Context.BeginInkStrokeMove(e);
    }

    public override bool MouseMove(object? sender, MouseEventArgs e) =>
        Context.ContinueInkStrokeMove(e);

    public override bool LeftButtonUp(object? sender, MouseButtonEventArgs e) =>
        Context.CompleteInkStrokeMove(e);

    public override void Deactivate() => Context.CancelInkStrokeMove();
}
