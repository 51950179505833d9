using System.Windows.Controls;
using System.Windows.Input;

namespace NorbeTo.UserControls.Painter;

/// <summary>
/// Sets the cursors of the canvas host, the ink canvas and the annotation canvas for the
/// current tool. While the soft-brush size is being adjusted the cursor is hidden, since the
/// size preview circle stands in for it.
/// </summary>
internal sealed class PainterCursorService
{
    public void Apply(
        Grid canvasHost,
        InkCanvas ink,
        Canvas annotationCanvas,
        DrawingTool tool,
        bool isSoftBrushAdjusting,
        double softBrushSize,
        double viewScale)
    {
        Cursor cursor = isSoftBrushAdjusting
            ? Cursors.None
            : tool switch
            {
                DrawingTool.None => Cursors.Arrow,
                DrawingTool.Move or DrawingTool.ShapeMove => Cursors.SizeAll,
                DrawingTool.ArrowText => Cursors.IBeam,
                // A soft brush smaller on screen than a few pixels shows as a plain pointer.
                DrawingTool.SoftBrush when softBrushSize * viewScale < 4 => Cursors.Arrow,
                _ => Cursors.Cross
            };

        canvasHost.Cursor = cursor;
        ink.Cursor = cursor;
        ink.UseCustomCursor = true;
        annotationCanvas.Cursor = cursor;
    }
}
