using System.Windows.Media.Imaging;

namespace NorbeTo.UserControls.Painter;

/// <summary>
/// Statistics of one RefreshDrawingLayerVisuals pass, passed by ref to the pixel-run renderer;
/// OnlyRunBitmap/OnlyRunSignature hold the run bitmap when one run covers every visible layer.
/// </summary>
internal struct PrimaryRenderAccumulator
{
    public long RenderTicks;
    public int CacheMisses;
    public int IncrementalComposites;
    public int AddedVisuals;
    public int RunVisuals;
    public int RunLayers;
    public int IndividualVisuals;
    public int SourceChanges;
    public BitmapSource? OnlyRunBitmap;
    public string? OnlyRunSignature;
}
