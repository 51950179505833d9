/*
 * Keeps the in-memory model of a painting surface: its size and resolution, an observable list of
 * layers and a selection. Each drawing layer bundles ink strokes, an optional tiled pixel buffer,
 * AI-generation selection and shape mask, status and animation data, and three cached bitmaps that
 * can be cleared together. Selection copies duplicate their point arrays, so edits to a copy leave
 * the source unchanged.
 */
namespace NorbeTo.UserControls.Painter;

internal sealed class PainterDocument
{
    public System.Windows.Size SurfaceSize { get; private set; }

    /// <summary>
    /// Both resolutions stay at 96 until SetSurface supplies other values.
    /// </summary>
    public double DpiX { get; private set; } = 96.0;
    public double DpiY { get; private set; } = 96.0;

    public System.Collections.ObjectModel.ObservableCollection<PainterLayer> Layers { get; } = new();
    public PainterSelection Selection { get; } = new();

    public void SetSurface(int width, int height, double dpiX, double dpiY)
    {
        // The integer width and height become doubles inside the Size.
        SurfaceSize = new System.Windows.Size(width, height);
        DpiX = dpiX;
        DpiY = dpiY;
    }
}

internal sealed class PainterDrawingLayer
{
    public PainterDrawingLayer(int id, string name, System.Guid? layerId = null)
    {
        Id = id;
        // A supplied identifier is kept as is; without one, each new layer gets a fresh Guid.
        LayerId = layerId ?? System.Guid.NewGuid();
        Name = name;
        IsVisible = true;
        Strokes = new System.Windows.Ink.StrokeCollection();
    }

    public int Id { get; }
    public System.Guid LayerId { get; }
    public string Name { get; set; }
    public bool IsVisible { get; set; }
    public string? GenerationError { get; set; }
    public PainterLayerAnimation? Animation { get; set; }
    public PainterLayerStatus? Status { get; set; }
    public PainterLayerContentKind ContentKind { get; set; }
    public PainterAiGenerationLayerSelection? AiGenerationSelection { get; set; }
    public PainterShapeMask? AiGenerationShapeMask { get; set; }
    public System.Windows.Ink.StrokeCollection Strokes { get; set; }
    public PainterLayerPixels? Pixels { get; set; }
    public System.Windows.Media.Imaging.BitmapSource? ThumbnailPreview { get; set; }
    public System.Windows.Media.Imaging.BitmapSource? FullBitmap { get; set; }
    public System.Windows.Media.Imaging.BitmapSource? PixelDisplayBitmap { get; set; }

    /// <summary>
    /// A layer counts as having content when it has strokes or any Pixels object, even one whose
    /// HasPixels flag is false.
    /// </summary>
    public bool HasContent => Strokes.Count > 0 || Pixels != null;

    /// <summary>
    /// Only the three cached bitmaps are cleared; strokes, pixels and other state stay as they are.
    /// </summary>
    public void InvalidateRenderCache()
    {
        ThumbnailPreview = null;
        FullBitmap = null;
        PixelDisplayBitmap = null;
    }
}

internal sealed record PainterLayerPixels(
    int Width,
    int Height,
    int Stride,
    int TileSize,
    PainterLayerPixelTile[] Tiles,
    bool HasPixels);

internal sealed record PainterLayerPixelTile(
    int X,
    int Y,
    int Width,
    int Height,
    byte[] Pixels);

internal sealed record PainterAiGenerationLayerSelection(
    System.Windows.Rect Bounds,
    System.Windows.Point[] Points,
    bool IsRectangle)
{
    public PainterAiGenerationLayerSelection Copy()
    {
        // Cloning the array gives the copy its own Points; the Point and Rect values themselves
        // are structs, so they are copied by value.
        return new PainterAiGenerationLayerSelection(Bounds, (System.Windows.Point[])Points.Clone(), IsRectangle);
    }
}
