/*
 * Holds the selectable capture aspect ratios and fits capture sizes to them. CanFit asks whether
 * the smallest size that keeps the ratio and meets a minimum dimension fits inside the limits.
 * ConstrainSize calls CanFit first, then scales a requested size to the ratio within those bounds.
 * FitRegion applies ConstrainSize to a region and keeps its centre, clamped to the display.
 */
namespace NorbeTo.Core.Models.ScreenRecorder;

public sealed record ScreenCaptureAspectRatio
{
    /// <summary>
    /// 0:0 marks the free-form entry; IsCustom tests only Height == 0. The private constructor
    /// means every instance is this one or an entry of Supported.
    /// </summary>
    public static ScreenCaptureAspectRatio Custom { get; } = new(0, 0);

    public static IReadOnlyList<ScreenCaptureAspectRatio> Supported { get; } =
    [
        Custom,
        new(16, 9), new(9, 16),
        new(4, 5), new(5, 4),
        new(1, 1), new(3, 2), new(2, 3), new(3, 4), new(4, 3)
    ];

    private ScreenCaptureAspectRatio(int width, int height)
    {
        Width = width;
        Height = height;
    }

    public int Width { get; }
    public int Height { get; }
    public bool IsCustom => Height == 0;
    public string Label => IsCustom ? "Custom" : $"{Width}:{Height}";

    public bool CanFit(int maximumWidth, int maximumHeight, int minimumDimension)
    {
        if (IsCustom)
        {
            return maximumWidth >= minimumDimension && maximumHeight >= minimumDimension;
        }

        // The smallest scale that brings both sides up to the minimum; e.g. 16:9 with minimum 256
        // gives max(16, 28.44) = 28.44, i.e. 455 × 256.
        var scale = Math.Max((double)minimumDimension / Width, (double)minimumDimension / Height);
        return Math.Round(scale * Width) <= maximumWidth && Math.Round(scale * Height) <= maximumHeight;
    }

    public (int Width, int Height) ConstrainSize(
        double width,
        double height,
        int maximumWidth,
        int maximumHeight,
        int minimumDimension)
    {
        if (!CanFit(maximumWidth, maximumHeight, minimumDimension))
        {
            throw new ArgumentException(
                $"The recording area cannot fit {Label} proportions with a minimum size of {minimumDimension} × {minimumDimension} pixels on this display.");
        }

        // Custom keeps the requested shape and clamps each side on its own; CanFit has already
        // ensured minimum ≤ maximum for Math.Clamp.
        if (IsCustom)
        {
            return (
                (int)Math.Clamp(Math.Round(width), minimumDimension, maximumWidth),
                (int)Math.Clamp(Math.Round(height), minimumDimension, maximumHeight));
        }

        var minimumScale = Math.Max((double)minimumDimension / Width, (double)minimumDimension / Height);
        // Falls back to minimumScale so Math.Clamp never receives a lower bound above the upper
        // one, which would throw.
        var maximumScale = Math.Max(
            minimumScale,
            Math.Min((double)maximumWidth / Width, (double)maximumHeight / Height));
        // The smaller of the two per-side scales keeps the result inside the requested box. For
        // example, 16:9 with 1000 × 1000 requested, limits 1920 × 1080 and minimum 256 gives 62.5,
        // which lies within [28.44, 67.5]. That yields 1000 × 562, because Math.Round sends 562.5
        // to even.
        var scale = Math.Clamp(Math.Min(width / Width, height / Height), minimumScale, maximumScale);
        return ((int)Math.Round(scale * Width), (int)Math.Round(scale * Height));
    }

    public ScreenCaptureRegion FitRegion(ScreenCaptureRegion region, int minimumDimension)
    {
        var (width, height) = ConstrainSize(
            region.Width,
            region.Height,
            region.Display.Width,
            region.Display.Height,
            minimumDimension);

        // Shifts by half the size change, using integer division, to keep the centre, then clamps
        // so the region stays on the display. For example, a 1000-wide region at X = 100 cut to
        // 800 moves to X = 200.
        return region with
        {
            X = Math.Clamp(region.X + (region.Width - width) / 2, 0, region.Display.Width - width),
            Y = Math.Clamp(region.Y + (region.Height - height) / 2, 0, region.Display.Height - height),
            Width = width,
            Height = height
        };
    }
}
