using System.IO;
using System.Windows.Controls;
using System.Windows.Input;

namespace NorbeTo.UserControls.Painter;

/// <summary>
/// Sets the cursors of the canvas host, the ink canvas and the annotation canvas for the
/// current tool. The soft brush shows a ring of its size on screen (size times view scale);
/// while its size is being adjusted the cursor is hidden, since the size preview stands in for it.
/// </summary>
internal sealed class PainterCursorService
{
    // Cursor images can be at most 256 pixels wide; a larger brush gets the plain cross.
    private const int MaximumRingDiameter = 256;
    private const int MinimumRingDiameter = 6;
    private readonly Dictionary<int, Cursor> _ringCursors = new();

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
                DrawingTool.SoftBrush => GetRingCursor(softBrushSize * viewScale),
                _ => Cursors.Cross
            };

        canvasHost.Cursor = cursor;
        ink.Cursor = cursor;
        ink.UseCustomCursor = true;
        annotationCanvas.Cursor = cursor;
    }

    private Cursor GetRingCursor(double screenDiameter)
    {
        var diameter = (int)Math.Round(screenDiameter);
        if (diameter > MaximumRingDiameter - 4)
        {
            return Cursors.Cross;
        }

        diameter = Math.Max(MinimumRingDiameter, diameter);
        if (!_ringCursors.TryGetValue(diameter, out var cursor))
        {
            cursor = new Cursor(new MemoryStream(CreateRingCursorFile(diameter)), true);
            _ringCursors[diameter] = cursor;
        }

        return cursor;
    }

    /// <summary>
    /// A .cur file holding one 32-bit image: a white ring of the given diameter inside a black
    /// one (visible on light and dark pixels), hot spot in the centre.
    /// </summary>
    private static byte[] CreateRingCursorFile(int diameter)
    {
        var size = diameter + 4;
        var center = size / 2.0;
        var radius = diameter / 2.0;
        var maskStride = (size + 31) / 32 * 4;
        var imageBytes = 40 + size * size * 4 + maskStride * size;
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write((short)0);
        writer.Write((short)2); // cursor
        writer.Write((short)1);
        writer.Write((byte)(size == 256 ? 0 : size));
        writer.Write((byte)(size == 256 ? 0 : size));
        writer.Write((byte)0);
        writer.Write((byte)0);
        writer.Write((short)(size / 2)); // hot spot x
        writer.Write((short)(size / 2)); // hot spot y
        writer.Write(imageBytes);
        writer.Write(22); // image offset: after the 6-byte header and the 16-byte entry
        writer.Write(40); // BITMAPINFOHEADER
        writer.Write(size);
        writer.Write(size * 2); // colour image and AND mask
        writer.Write((short)1);
        writer.Write((short)32);
        writer.Write(0);
        writer.Write(size * size * 4 + maskStride * size);
        writer.Write(0);
        writer.Write(0);
        writer.Write(0);
        writer.Write(0);
        for (var y = size - 1; y >= 0; y--) // rows bottom-up
        {
            for (var x = 0; x < size; x++)
            {
                var distance = Math.Sqrt(Math.Pow(x + 0.5 - center, 2) + Math.Pow(y + 0.5 - center, 2));
                byte value = 0, alpha = 0;
                if (Math.Abs(distance - radius) < 0.75)
                {
                    value = 255;
                    alpha = 255;
                }
                else if (Math.Abs(distance - radius - 1) < 0.75 || Math.Abs(distance - radius + 1) < 0.75)
                {
                    alpha = 255;
                }

                writer.Write(value);
                writer.Write(value);
                writer.Write(value);
                writer.Write(alpha);
            }
        }

        writer.Write(new byte[maskStride * size]); // AND mask unused: the alpha channel decides
        writer.Flush();
        return stream.ToArray();
    }
}
