/*
 * Gathers the WPF controls and host callbacks used by soft-brush interaction into one object.
 * Size, Hardness, Spacing, Color and EffectiveViewScale call the supplied delegates on every
 * access, so readers see the host's current values and writes to Size or Hardness go straight to
 * the host; nothing is cached here. The layer-mask queries, cursor refresh and pixel commit are
 * exposed as the raw delegates for callers to invoke.
 */
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using NorbeTo.UserControls.Painter.History.Commands;

namespace NorbeTo.UserControls.Painter.Application;

internal sealed class SoftBrushInteractionContext
{
    /// <summary>
    /// These accessors stay private and are only reached through the wrapping properties below.
    /// </summary>
    private readonly Func<double> getSize;
    private readonly Action<double> setSize;
    private readonly Func<double> getHardness;
    private readonly Action<double> setHardness;
    private readonly Func<double> getSpacing;
    private readonly Func<Color> getColor;
    private readonly Func<double> getEffectiveViewScale;

    /// <summary>
    /// Arguments are stored without checks, so a null delegate only fails when its property is read
    /// or invoked.
    /// </summary>
    public SoftBrushInteractionContext(
        InkCanvas ink,
        Image softBrushLayer,
        Canvas softBrushPreviewCanvas,
        Shape adjustmentPreview,
        ScrollViewer painterScroller,
        Func<double> getSize,
        Action<double> setSize,
        Func<double> getHardness,
        Action<double> setHardness,
        Func<double> getSpacing,
        Func<Color> getColor,
        Func<double> getEffectiveViewScale,
        Func<bool> hasActiveLayerMasks,
        Func<int> countActiveLayerMasks,
        Action refreshCursor,
        Action<IReadOnlyList<BitmapPixelChange>> commitLayerPixels)
    {
        this.getSize = getSize;
        this.setSize = setSize;
        this.getHardness = getHardness;
        this.setHardness = setHardness;
        this.getSpacing = getSpacing;
        this.getColor = getColor;
        this.getEffectiveViewScale = getEffectiveViewScale;
        Ink = ink;
        SoftBrushLayer = softBrushLayer;
        SoftBrushPreviewCanvas = softBrushPreviewCanvas;
        AdjustmentPreview = adjustmentPreview;
        PainterScroller = painterScroller;
        HasActiveLayerMasks = hasActiveLayerMasks;
        CountActiveLayerMasks = countActiveLayerMasks;
        RefreshCursor = refreshCursor;
        CommitLayerPixels = commitLayerPixels;
    }

    public InkCanvas Ink { get; }

    public Image SoftBrushLayer { get; }

    public Canvas SoftBrushPreviewCanvas { get; }

    public Shape AdjustmentPreview { get; }

    public ScrollViewer PainterScroller { get; }

    /// <summary>
    /// Each get calls the host getter, so a read right after a set returns whatever the host
    /// reports, which need not equal the value just assigned.
    /// </summary>
    public double Size
    {
        get => getSize();
        set => setSize(value);
    }

    public double Hardness
    {
        get => getHardness();
        set => setHardness(value);
    }

    public double Spacing => getSpacing();

    public Color Color => getColor();

    public double EffectiveViewScale => getEffectiveViewScale();

    public Func<bool> HasActiveLayerMasks { get; }

    public Func<int> CountActiveLayerMasks { get; }

    public Action RefreshCursor { get; }

    /// <summary>
    /// Hands a list of pixel changes to the host.
    /// </summary>
    public Action<IReadOnlyList<BitmapPixelChange>> CommitLayerPixels { get; }
}
