/*
 * Passes shape-move input to the context, where left press, move and left release begin, update
 * and complete a move. Each handler uses the context's return value as its handled flag.
 */
using System.Windows.Input;

namespace NorbeTo.UserControls.Painter.Tools;

internal sealed class ShapeMoveTool : PainterToolBase
{
    public ShapeMoveTool(PainterToolContext context)
        : base(context)
    {
    }

    public override DrawingTool Kind => DrawingTool.ShapeMove;

    public override void Deactivate()
    {
        Context.CancelShapeMove();
    }

    public override bool LeftButtonDown(object? sender, MouseButtonEventArgs e)
    {
        return Context.BeginShapeMove(e);
    }

    public override bool LeftButtonUp(object? sender, MouseButtonEventArgs e)
    {
        return Context.CompleteShapeMove(e);
    }

    public override bool RightButtonDown(object? sender, MouseButtonEventArgs e)
    {
        return Context.RemoveShape(e);
    }

    public override bool MouseMove(object? sender, MouseEventArgs e)
    {
        return Context.UpdateShapeMove(e);
    }
}
