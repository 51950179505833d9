/*
 * Tool that handles no input and only applies its visual state.
 */
namespace NorbeTo.UserControls.Painter.Tools;

internal sealed class NoneTool(PainterToolContext context) : PainterToolBase(context)
{
    public override DrawingTool Kind => DrawingTool.None;
}
