namespace NorbeTo.UserControls.Painter;
// The tool enum is declared once, in PainterEnums.cs; a second, unused list of tools stood here.

public static class DrawingToolExtensions
{
    /// <summary>
    /// Ink tools draw strokes on the canvas; only Draw uses InkCanvas ink mode, the others are
    /// manual strokes.
    /// </summary>
    public static bool IsInkDrawingTool(this DrawingTool tool)
        => tool is DrawingTool.Draw or DrawingTool.Line or DrawingTool.Rectangle or DrawingTool.Arrow;

    // Only the pen path uses WPF's native InkCanvas drawing path. The other tools remain
    // manual strokes because their semantics do not match WPF InkCanvas.
    public static bool UsesNativeInkCanvasInkMode(this DrawingTool tool)
        => tool == DrawingTool.Draw;

    /// <summary>
    /// The lasso and rectangle marquees are the marquee tools; the ink Rectangle is a drawing tool.
    /// </summary>
    public static bool IsMarqueTool(this DrawingTool tool)
        => tool is DrawingTool.LassoMarque or DrawingTool.RectangleMarque;

    public static bool IsShapeTool(this DrawingTool tool)
        => tool is DrawingTool.Shape or DrawingTool.ShapeMove or DrawingTool.ShapeFillet;
}
