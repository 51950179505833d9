using System.IO;
using NorbeTo.UserControls.Painter.Rendering;

namespace NorbeTo.UserControls.Painter.Adjustments;

internal sealed partial class PainterAdjustmentVisualController
{
    private static readonly Uri AdjustmentShaderUri = new(
        "pack://application:,,,/NorbeTo;component/UserControls/Painter/Adjustments/Shaders/AdjustmentStack.ps",
        UriKind.Absolute);

    /// <summary>
    /// One slot per stage of every constant, with the values the CPU path
    /// (PainterAdjustmentProcessor) works with; unused slots keep kind 0 (no adjustment).
    /// </summary>
    private static void UpdateEffectParameters(PainterAdjustmentStackEffect effect, PainterAdjustmentRenderData[] stages)
    {
        Span<double> kinds = stackalloc double[4], hueCos = stackalloc double[4], hueSin = stackalloc double[4],
            saturation = stackalloc double[4], brightness = stackalloc double[4], contrast = stackalloc double[4],
            shadowsCr = stackalloc double[4], shadowsMg = stackalloc double[4], shadowsYb = stackalloc double[4],
            midtonesCr = stackalloc double[4], midtonesMg = stackalloc double[4], midtonesYb = stackalloc double[4],
            highlightsCr = stackalloc double[4], highlightsMg = stackalloc double[4], highlightsYb = stackalloc double[4],
            preserve = stackalloc double[4];
        for (var index = 0; index < Math.Min(stages.Length, MaximumShaderStages); index++)
        {
            var p = PainterAdjustmentProcessor.AdjustmentParameters.From(stages[index]);
            kinds[index] = (int)p.Kind;
            hueCos[index] = p.HueCosine;
            hueSin[index] = p.HueSine;
            saturation[index] = p.SaturationScale;
            brightness[index] = p.BrightnessOffset;
            contrast[index] = p.ContrastScale;
            shadowsCr[index] = p.ShadowsCyanRed;
            shadowsMg[index] = p.ShadowsMagentaGreen;
            shadowsYb[index] = p.ShadowsYellowBlue;
            midtonesCr[index] = p.MidtonesCyanRed;
            midtonesMg[index] = p.MidtonesMagentaGreen;
            midtonesYb[index] = p.MidtonesYellowBlue;
            highlightsCr[index] = p.HighlightsCyanRed;
            highlightsMg[index] = p.HighlightsMagentaGreen;
            highlightsYb[index] = p.HighlightsYellowBlue;
            preserve[index] = p.PreserveLuminosity ? 1 : 0;
        }

        effect.StageKinds = ToPoint4D(kinds);
        effect.HueCosines = ToPoint4D(hueCos);
        effect.HueSines = ToPoint4D(hueSin);
        effect.SaturationScales = ToPoint4D(saturation);
        effect.BrightnessOffsets = ToPoint4D(brightness);
        effect.ContrastScales = ToPoint4D(contrast);
        effect.ShadowsCyanRed = ToPoint4D(shadowsCr);
        effect.ShadowsMagentaGreen = ToPoint4D(shadowsMg);
        effect.ShadowsYellowBlue = ToPoint4D(shadowsYb);
        effect.MidtonesCyanRed = ToPoint4D(midtonesCr);
        effect.MidtonesMagentaGreen = ToPoint4D(midtonesMg);
        effect.MidtonesYellowBlue = ToPoint4D(midtonesYb);
        effect.HighlightsCyanRed = ToPoint4D(highlightsCr);
        effect.HighlightsMagentaGreen = ToPoint4D(highlightsMg);
        effect.HighlightsYellowBlue = ToPoint4D(highlightsYb);
        effect.PreserveLuminosity = ToPoint4D(preserve);
    }

    /// <summary>
    /// The compiled shader (AdjustmentStack.ps) is not part of the sources; without it the
    /// adjustments take the CPU path (TryApply reports a fallback).
    /// </summary>
    private static bool IsAdjustmentShaderShipped()
    {
        try
        {
            return System.Windows.Application.GetResourceStream(AdjustmentShaderUri) is not null;
        }
        catch (IOException)
        {
            return false;
        }
    }
}
