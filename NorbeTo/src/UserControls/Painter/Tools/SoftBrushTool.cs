/*
 * Drives the soft brush through two flows in the context. The left button paints a stroke through
 * begin, continue and complete calls, and the right button runs an adjustment through begin,
 * update and complete calls. Both flows receive the same mouse moves.
 */
using System.Windows.Input;

namespace NorbeTo.UserControls.Painter.Tools;

internal sealed class SoftBrushTool : PainterToolBase
{
    public SoftBrushTool(PainterToolContext context)
        : base(context)
    {
    }

    public override DrawingTool Kind => DrawingTool.SoftBrush;

    public override bool LeftButtonDown(object? sender, MouseButtonEventArgs e)
    {
        return Context.BeginSoftBrushStroke(e);
    }

    public override bool MouseMove(object? sender, MouseEventArgs e)
    {
        return Context.UpdateSoftBrushAdjustment(e) || Context.ContinueSoftBrushStroke(e);
    }

    public override bool LeftButtonUp(object? sender, MouseButtonEventArgs e)
    {
        return Context.CompleteSoftBrushStroke(e);
    }

    public override bool RightButtonDown(object? sender, MouseButtonEventArgs e)
    {
        return Context.BeginSoftBrushAdjustment(e);
    }

    public override bool RightButtonUp(object? sender, MouseButtonEventArgs e)
    {
        return Context.CompleteSoftBrushAdjustment(e);
    }

    public override void Deactivate()
    {
        Context.CancelSoftBrushAdjustment();
    }
}
