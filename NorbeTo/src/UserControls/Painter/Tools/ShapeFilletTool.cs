/*
 * Sends the fillet tool's left press, mouse move and left release to the context, which keeps the
 * fillet between the begin, update and complete calls. Right-button events are not overridden
 * here.
 */
using System.Windows.Input;

namespace NorbeTo.UserControls.Painter.Tools;

internal sealed class ShapeFilletTool : PainterToolBase
{
    public ShapeFilletTool(PainterToolContext context)
        : base(context)
    {
    }

    public override DrawingTool Kind => DrawingTool.ShapeFillet;

    public override void Deactivate()
    {
        Context.CancelShapeFillet();
    }

    public override bool LeftButtonDown(object? sender, MouseButtonEventArgs e)
    {
        return Context.BeginShapeFillet(e);
    }

    public override bool LeftButtonUp(object? sender, MouseButtonEventArgs e)
    {
        return Context.CompleteShapeFillet(e);
    }

    public override bool MouseMove(object? sender, MouseEventArgs e)
    {
        return Context.UpdateShapeFillet(e);
    }
}
