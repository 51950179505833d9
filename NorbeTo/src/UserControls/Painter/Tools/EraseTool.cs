/*
 * Brackets each erase gesture with ink snapshots. A press stores the strokes as they were, and the
 * release commits that before and after pair, labelled "Erase ink", through CommitInkChanged.
 */
using System.Windows.Input;
using System.Windows.Ink;

namespace NorbeTo.UserControls.Painter.Tools;

internal sealed class EraseTool : PainterToolBase
{
    private StrokeCollection? _strokesBefore;

    public EraseTool(PainterToolContext context)
        : base(context)
    {
    }

    public override DrawingTool Kind => DrawingTool.Erase;

    public override bool LeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (Context.TryHandleArrowTextPointerDown(e))
        {
            return true;
        }

        // The ??= keeps the first snapshot if a second press comes before a release. Returning
        // false leaves the press unhandled here.
        _strokesBefore ??= Context.CaptureInkStrokes();
        return false;
    }

    public override bool LeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_strokesBefore == null)
        {
            return false;
        }

        Context.CommitInkChanged(_strokesBefore, Context.CurrentInkStrokes(), "Erase ink");
        _strokesBefore = null;
        return true;
    }

    /// <summary>
    /// Drops an uncommitted snapshot so the next gesture starts fresh.
    /// </summary>
    public override void Deactivate()
    {
        _strokesBefore = null;
    }
}
