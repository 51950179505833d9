/*
 * A value record holding an adjustment's kind, hue, saturation, brightness, contrast and colour
 * balance settings for three tonal ranges, plus two flags and a Version number. Two instances
 * compare equal only when every field, Version included, matches.
 */
#nullable enable
namespace NorbeTo.UserControls.Painter.Adjustments;

internal readonly record struct PainterAdjustmentRenderData(
    PainterAdjustmentKind Kind,
    double Hue,
    double Saturation,
    double Brightness,
    double Contrast,
    double ShadowsCyanRed,
    double ShadowsMagentaGreen,
    double ShadowsYellowBlue,
    double MidtonesCyanRed,
    double MidtonesMagentaGreen,
    double MidtonesYellowBlue,
    double HighlightsCyanRed,
    double HighlightsMagentaGreen,
    double HighlightsYellowBlue,
    bool PreserveLuminosity,
    bool IsClipped,
    int Version);
