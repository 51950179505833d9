/*
 * Two adjustment preview modes: interactive and final.
 */
namespace NorbeTo.UserControls.Painter.Application;

internal enum PainterAdjustmentPreviewMode
{
    Interactive,
    Final
}
