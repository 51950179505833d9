/*
 * Bundles the soft brush layer, the ink canvas, the painter bitmap size and DPI, the effective
 * view scale and a drawing-layer-to-visual lookup into one immutable record.
 */
using System;
using System.Windows.Controls;

namespace NorbeTo.UserControls.Painter.Application
{
    internal sealed record LayerMaskVisualContext(
        System.Windows.UIElement SoftBrushLayer,
        System.Windows.Controls.InkCanvas Ink,
        int PainterBitmapWidth,
        int PainterBitmapHeight,
        double PainterDpiX,
        double PainterDpiY,
        double EffectiveViewScale,
        Func<PainterDrawingLayer?, System.Windows.UIElement?> GetDrawingLayerVisual);
}
