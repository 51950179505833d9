/*
 * Base for the concrete tools: it holds the shared context, applies the tool's visual state on
 * activation, and supplies no-op handlers that return false. Subclasses override only the events
 * they handle, and return true to claim one.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace NorbeTo.UserControls.Painter.Tools;

internal abstract class PainterToolBase(PainterToolContext context) : IPainterTool
{
    public abstract DrawingTool Kind { get; }

    protected PainterToolContext Context { get; } = context;

    public virtual void Activate() => Context.ApplyToolVisualState(Kind);

    public virtual void Deactivate()
    {
    }

    public virtual void StrokeCollected(InkCanvasStrokeCollectedEventArgs e)
    {
    }

    public virtual bool LeftButtonDown(object? sender, MouseButtonEventArgs e) => false;

    public virtual bool LeftButtonUp(object? sender, MouseButtonEventArgs e) => false;

    public virtual bool RightButtonDown(object? sender, MouseButtonEventArgs e) => false;

    public virtual bool RightButtonUp(object? sender, MouseButtonEventArgs e) => false;

    public virtual bool MouseMove(object? sender, MouseEventArgs e) => false;
}
