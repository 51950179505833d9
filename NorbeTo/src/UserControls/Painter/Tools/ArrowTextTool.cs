/*
 * Handles mouse input for the arrow-text tool. A press starts a pending item at the point in Ink
 * coordinates and captures the mouse, moves with the left button held update it, and the release
 * completes it and frees the capture. A press on an existing arrow-text item returns false and
 * starts nothing. Deactivate cancels any pending item and releases capture, so switching tools
 * mid-drag leaves no half-drawn item.
 */
using System.Windows.Input;

namespace NorbeTo.UserControls.Painter.Tools;

internal sealed class ArrowTextTool : PainterToolBase
{
    public ArrowTextTool(PainterToolContext context)
        : base(context)
    {
    }

    public override DrawingTool Kind => DrawingTool.ArrowText;

    public override bool LeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (Context.IsInsideArrowTextItem(e.OriginalSource as System.Windows.DependencyObject))
        {
            return false;
        }

        var point = e.GetPosition(Context.Ink);
        Context.BeginArrowText(point);
        // Capture goes to the sender when it is a UIElement, otherwise to Ink, so moves and the
        // release still arrive if the pointer leaves the element.
        Context.CaptureArrowTextMouse(sender as System.Windows.UIElement ?? Context.Ink);
        e.Handled = true;
        return true;
    }

    public override bool MouseMove(object sender, MouseEventArgs e)
    {
        if (!Context.HasPendingArrowText() || e.LeftButton != MouseButtonState.Pressed)
        {
            return false;
        }

        Context.UpdateArrowText(e.GetPosition(Context.Ink));
        e.Handled = true;
        return true;
    }

    public override bool LeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!Context.HasPendingArrowText())
        {
            return false;
        }

        Context.CompleteArrowText(e.GetPosition(Context.Ink));
        Context.ReleaseArrowTextMouse();
        e.Handled = true;
        return true;
    }

    public override void Deactivate()
    {
        Context.CancelPendingArrowText();
        Context.ReleaseArrowTextMouse();
    }
}
