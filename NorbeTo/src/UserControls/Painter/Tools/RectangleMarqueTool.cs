/*
 * Sends the rectangle marquee's left press, mouse move and left release to the shared context as
 * begin, update and complete calls. The context keeps the marquee between those calls, and each
 * handler returns the context's result as its handled flag.
 */
using System.Windows.Input;

namespace NorbeTo.UserControls.Painter.Tools;

internal sealed class RectangleMarqueTool : PainterToolBase
{
    public RectangleMarqueTool(PainterToolContext context)
        : base(context)
    {
    }

    public override DrawingTool Kind => DrawingTool.RectangleMarque;

    public override bool LeftButtonDown(object? sender, MouseButtonEventArgs e)
    {
        return Context.BeginRectangleMarque(e);
    }

    public override bool MouseMove(object? sender, MouseEventArgs e)
    {
        return Context.UpdateRectangleMarque(e);
    }

    public override bool LeftButtonUp(object? sender, MouseButtonEventArgs e)
    {
        return Context.CompleteRectangleMarque(e);
    }

    public override bool RightButtonDown(object? sender, MouseButtonEventArgs e)
    {
        // The right press always reports handled, because the context menu call returns no result
        // to pass on.
        Context.ShowMarqueContextMenu(e);
        return true;
    }

    public override void Deactivate()
    {
        // Deactivation cancels only the pending marquee.
        Context.CancelPendingMarque();
    }
}
