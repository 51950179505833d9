/*
 * Sends shape-drawing input to the context, which keeps the shape from begin on left press,
 * through update on each move, to complete on left release.
 */
using System.Windows.Input;

namespace NorbeTo.UserControls.Painter.Tools;

internal sealed class ShapeTool : PainterToolBase
{
    public ShapeTool(PainterToolContext context)
        : base(context)
    {
    }

    public override DrawingTool Kind => DrawingTool.Shape;

    public override void Deactivate()
    {
        Context.CancelPendingShape();
    }

    public override bool LeftButtonDown(object? sender, MouseButtonEventArgs e)
    {
        return Context.BeginShape(e);
    }

    public override bool LeftButtonUp(object? sender, MouseButtonEventArgs e)
    {
        return Context.CompleteShape(e);
    }

    public override bool RightButtonDown(object? sender, MouseButtonEventArgs e)
    {
        return Context.ShowShapeContextMenu(e);
    }

    public override bool MouseMove(object? sender, MouseEventArgs e)
    {
        return Context.UpdateShape(e);
    }
}
