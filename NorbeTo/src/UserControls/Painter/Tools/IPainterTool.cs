/*
 * Defines the contract every painter tool follows: a tool kind, activate and deactivate hooks, and
 * mouse and ink handlers. The default bodies let a tool handle only the events it needs, and
 * return false for the rest.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace NorbeTo.UserControls.Painter.Tools;

internal interface IPainterTool
{
    DrawingTool Kind { get; }

    void Activate();

    void Deactivate();

    void StrokeCollected(InkCanvasStrokeCollectedEventArgs e)
    {
    }

    bool LeftButtonDown(object? sender, MouseButtonEventArgs e)
    {
        return false;
    }

    bool LeftButtonUp(object? sender, MouseButtonEventArgs e)
    {
        return false;
    }

    bool RightButtonDown(object? sender, MouseButtonEventArgs e)
    {
        return false;
    }

    bool RightButtonUp(object? sender, MouseButtonEventArgs e)
    {
        return false;
    }

    bool MouseMove(object? sender, MouseEventArgs e)
    {
        return false;
    }
}
