namespace NorbeTo.UserControls.Painter;

/// <summary>
/// One soft-brush dab as computed by SoftBrushEngine.GetMask: Alpha holds Width*Height coverage
/// bytes (stride Width), ActivePixels counts the non-zero ones.
/// </summary>
internal sealed record SoftBrushMaskData(
    double Size,
    double Hardness,
    byte ColorAlpha,
    double Radius,
    int Width,
    int Height,
    byte[] Alpha,
    int ActivePixels);
