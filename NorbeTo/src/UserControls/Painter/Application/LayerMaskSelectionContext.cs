/*
 * Bundles the painter bitmap's pixel size and DPI with callbacks into painter state, so layer-mask
 * selection code can change layers, masks, toolbar tool and brush colour through delegates.
 */
using System;
using System.Windows.Media;

namespace NorbeTo.UserControls.Painter.Application;

/// <summary>
/// Being a record, two contexts compare equal only when every size, DPI value and delegate compares
/// equal.
/// </summary>
internal sealed record LayerMaskSelectionContext(
    int PainterBitmapWidth,
    int PainterBitmapHeight,
    double PainterDpiX,
    double PainterDpiY,
    Action UpdateEditingState,
    Action<PainterDrawingLayer> SetActiveDrawingLayer,
    Action ApplyLayerOrder,
    Action<PainterLayerItem> ApplyLayerMask,
    Action RefreshDrawingLayerVisuals,
    Func<PainterLayerItem, bool> HasLayerMaskTarget,
    Action RefreshActiveDrawingLayerVisibility,
    Action<DrawingTool> SetToolbarTool,
    Action<Color> SetSoftBrushColor,
    Func<PainterLayerItem, string> DescribeTarget);
