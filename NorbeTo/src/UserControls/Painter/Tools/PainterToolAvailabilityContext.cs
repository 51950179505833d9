/*
 * Seven flags for toolbar visibility and layer or shape mask editing, with record value equality.
 */
namespace NorbeTo.UserControls.Painter.Tools;

internal sealed record PainterToolAvailabilityContext(
    bool ShowToolbar,
    bool ShowDrawingToolbar,
    bool ShowSoftBrushToolbar,
    bool ShowMarqueToolbar,
    bool ShowMoveToolbar,
    bool IsLayerMaskEditing,
    bool IsShapeMaskEditing);
