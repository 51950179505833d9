namespace NorbeTo.UserControls.Painter;
public enum DrawingTool
{
    Move,
    Select,
    Draw,
    Brush,
    Spray,
    Erase,
    MagicEraser,
    Stencil,

    Smudge,

    Lasso,
    Rectangle,

    /// <summary>
    /// DrawRectange is a shape tool, separate from the Rectangle marquee tool.
    /// </summary>
    DrawRectange,
    DrawEllipse,
    DrawLine,

    Colorfill,
    Marque,

    EditShape,

    Zoom
}

public static class DrawingToolExtensions
{
    /// <summary>
    /// Ink tools draw strokes on the canvas; only Draw uses InkCanvas ink mode, the others are
    /// manual strokes.
    /// </summary>
    public static bool IsInkDrawingTool(this DrawingTool tool)
        => tool is DrawingTool.Draw or DrawingTool.Brush or DrawingTool.Spray or DrawingTool.Erase;

    // Only the pen path uses WPF's native InkCanvas drawing path. The other tools remain
    // manual strokes because their semantics do not match WPF InkCanvas.
    public static bool UsesNativeInkCanvasInkMode(this DrawingTool tool)
        => tool == DrawingTool.Draw;

    /// <summary>
    /// Lasso and Rectangle are the marquee tools here, not Marque itself.
    /// </summary>
    public static bool IsMarqueTool(this DrawingTool tool)
        => tool is DrawingTool.Lasso or DrawingTool.Rectangle;

    public static bool IsShapeTool(this DrawingTool tool)
        => tool is DrawingTool.DrawRectange or DrawingTool.DrawEllipse or DrawingTool.DrawLine;
}
