/*
 * Passes lasso marquee input to the shared context: left clicks add points, moves update the
 * preview, and right clicks open the marquee menu. Deactivating cancels any marquee still in
 * progress.
 */
using System.Windows.Input;

namespace NorbeTo.UserControls.Painter.Tools;

internal sealed class LassoMarqueTool(PainterToolContext context) : PainterToolBase(context)
{
    public override DrawingTool Kind => DrawingTool.LassoMarque;

    public override bool LeftButtonDown(object? sender, MouseButtonEventArgs e) =>
        Context.AddLassoMarquePoint(e);

    public override bool MouseMove(object? sender, MouseEventArgs e) =>
        Context.UpdateLassoMarquePreview(e);

    /// <summary>
    /// Always claims the right click after opening the menu, so other handlers do not also react.
    /// </summary>
    public override bool RightButtonDown(object? sender, MouseButtonEventArgs e)
    {
        Context.ShowMarqueContextMenu(e);
        return true;
    }

    public override void Deactivate() => Context.CancelPendingMarque();
}
