/*
 * Blends one adjustment into an image in place, pixel by pixel. Apply turns each premultiplied
 * BGRA pixel back into straight colour and lets AdjustmentParameters.Adjust change a copy. It then
 * mixes the original and the result by a per-pixel weight and premultiplies again.
 * AdjustmentParameters.From converts the layer's slider values once per call. Sample reads the
 * mask and shape alpha by nearest neighbour, so they may differ in size from the image. The alpha
 * byte of each pixel is never written.
 */
using NorbeTo.UserControls.Painter.Adjustments;

namespace NorbeTo.UserControls.Painter.Rendering;

/// <summary>
/// CPU form of the adjustment layers: applies one adjustment in place to premultiplied BGRA
/// pixels (the composite so far). Its strength at each pixel is the layer mask times the shape
/// alpha (both scaled from their own size), and for a clipped adjustment also the alpha of the
/// content layer below.
/// </summary>
internal static class PainterAdjustmentProcessor
{
    /// <summary>
    /// pixels is indexed with stride, but alphaSurface is indexed as y * width + x, so a clipped
    /// adjustment needs alphaSurface to hold at least width * height bytes.
    /// </summary>
    public static void Apply(
        byte[] pixels,
        int width,
        int height,
        int stride,
        PainterAdjustmentRenderData adjustment,
        byte[]? maskPixels,
        int maskWidth,
        int maskHeight,
        byte[]? shapeAlpha,
        int shapeWidth,
        int shapeHeight,
        byte[] alphaSurface,
        CancellationToken cancellationToken)
    {
        // The slider values are converted once here, not for each pixel.
        var parameters = AdjustmentParameters.From(adjustment);
        // Holds the straight original channels in R, G, B order; Adjust works on the copies r, g
        // and b, so these stay available for the blend.
        Span<double> rgb = stackalloc double[3];
        for (var y = 0; y < height; y++)
        {
            // Checks at rows 0, 16, 32 and so on; a cancelled token throws out of Apply and leaves
            // the rows processed so far already changed.
            if ((y & 15) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            for (var x = 0; x < width; x++)
            {
                // 255 means full strength, and each present factor scales it by its byte / 255.
                // For example, mask 128 with shape 255 gives 128, and a clipped layer with
                // underlying alpha 64 then gives 128 * 64 / 255, about 32.1.
                var weight = 255.0;
                // A null mask or one with a zero dimension counts as fully visible.
                if (maskPixels is not null && maskWidth > 0 && maskHeight > 0)
                {
                    weight = weight * Sample(maskPixels, maskWidth, maskHeight, x, y, width, height) / 255;
                }

                if (shapeAlpha is not null && shapeWidth > 0 && shapeHeight > 0)
                {
                    weight = weight * Sample(shapeAlpha, shapeWidth, shapeHeight, x, y, width, height) / 255;
                }

                if (adjustment.IsClipped)
                {
                    weight = weight * alphaSurface[y * width + x] / 255;
                }

                var offset = y * stride + x * 4;
                int alpha = pixels[offset + 3];
                // Skipping alpha 0 also avoids dividing by zero below.
                if (weight <= 0 || alpha == 0)
                {
                    continue;
                }

                // Premultiplied values are brought back to straight colour before adjusting.
                for (var c = 0; c < 3; c++)
                {
                    // The bytes are stored B, G, R, so offset + 2 - c maps c = 0 to red. For
                    // example, a premultiplied 64 under alpha 128 becomes 0.5.
                    rgb[c] = pixels[offset + 2 - c] / (double)alpha;
                }

                var r = rgb[0];
                var g = rgb[1];
                var b = rgb[2];
                parameters.Adjust(ref r, ref g, ref b);
                // Linear mix, then premultiply again. For example, original 0.5 adjusted to 0.9 at
                // weight 127.5 gives amount 0.5, so 0.7 * alpha 128 = 89.6, stored as 90.
                var amount = weight / 255;
                pixels[offset + 2] = ToByte((rgb[0] + (r - rgb[0]) * amount) * alpha);
                pixels[offset + 1] = ToByte((rgb[1] + (g - rgb[1]) * amount) * alpha);
                pixels[offset] = ToByte((rgb[2] + (b - rgb[2]) * amount) * alpha);
            }
        }
    }

    /// <summary>
    /// Nearest-neighbour mapping of target (x, y) into the source grid. For example, a 100-wide
    /// source under a 400-wide image maps x = 399 to 99. The long product avoids int overflow, and
    /// Max(1, …) avoids dividing by zero.
    /// </summary>
    private static byte Sample(byte[] source, int sourceWidth, int sourceHeight, int x, int y, int width, int height)
    {
        var sx = Math.Min(sourceWidth - 1, (int)((long)x * sourceWidth / Math.Max(1, width)));
        var sy = Math.Min(sourceHeight - 1, (int)((long)y * sourceHeight / Math.Max(1, height)));
        return source[sy * sourceWidth + sx];
    }

    /// <summary>
    /// Rounds first, with .NET's default to-even rule at .5, then clamps to the byte range.
    /// </summary>
    private static byte ToByte(double value) => (byte)Math.Clamp(Math.Round(value), 0, 255);

    /// <summary>
    /// The weights add up to 1, so a grey (r = g = b) keeps its value.
    /// </summary>
    private static double Luminance(double r, double g, double b) => 0.299 * r + 0.587 * g + 0.114 * b;

    /// <summary>
    /// The numbers one adjustment stage works with; the shader stack receives the same values
    /// (PainterAdjustmentVisualController.UpdateEffectParameters).
    /// </summary>
    internal readonly record struct AdjustmentParameters(
        PainterAdjustmentKind Kind,
        double HueCosine,
        double HueSine,
        double SaturationScale,
        double BrightnessOffset,
        double ContrastScale,
        double ShadowsCyanRed,
        double ShadowsMagentaGreen,
        double ShadowsYellowBlue,
        double MidtonesCyanRed,
        double MidtonesMagentaGreen,
        double MidtonesYellowBlue,
        double HighlightsCyanRed,
        double HighlightsMagentaGreen,
        double HighlightsYellowBlue,
        bool PreserveLuminosity)
    {
        // A balance slider at 100 moves its channel by this much of the full range.
        private const double BalanceRange = 0.5;

        /// <summary>
        /// Slider units become working factors. Hue degrees become cos/sin of the angle. Saturation
        /// -100 gives scale 0 (grey). Brightness 100 adds 0.5. Contrast squares 1 + c/100, so 100
        /// gives 4 and -100 gives 0 (everything to 0.5). A balance slider of 100 becomes a shift of
        /// 0.5.
        /// </summary>
        public static AdjustmentParameters From(PainterAdjustmentRenderData data)
        {
            var hue = data.Hue * Math.PI / 180;
            return new AdjustmentParameters(
                data.Kind,
                Math.Cos(hue),
                Math.Sin(hue),
                1 + data.Saturation / 100,
                data.Brightness / 200,
                Math.Pow(1 + data.Contrast / 100, 2),
                data.ShadowsCyanRed / 100 * BalanceRange,
                data.ShadowsMagentaGreen / 100 * BalanceRange,
                data.ShadowsYellowBlue / 100 * BalanceRange,
                data.MidtonesCyanRed / 100 * BalanceRange,
                data.MidtonesMagentaGreen / 100 * BalanceRange,
                data.MidtonesYellowBlue / 100 * BalanceRange,
                data.HighlightsCyanRed / 100 * BalanceRange,
                data.HighlightsMagentaGreen / 100 * BalanceRange,
                data.HighlightsYellowBlue / 100 * BalanceRange,
                data.PreserveLuminosity);
        }

        /// <summary>Adjusts one straight (not premultiplied) colour with channels 0..1.</summary>
        public void Adjust(ref double r, ref double g, ref double b)
        {
            // A Kind that matches no case leaves the colour as it is, apart from the final clamp.
            switch (Kind)
            {
                case PainterAdjustmentKind.HueSaturation:
                {
                    // Hue turns the colour about the grey axis in YIQ space; saturation scales
                    // the distance from grey.
                    var luma = Luminance(r, g, b);
                    var i = 0.596 * r - 0.274 * g - 0.322 * b;
                    var q = 0.211 * r - 0.523 * g + 0.312 * b;
                    var rotatedI = (i * HueCosine - q * HueSine) * SaturationScale;
                    var rotatedQ = (i * HueSine + q * HueCosine) * SaturationScale;
                    // Converts back from luma plus the rotated, scaled chroma to RGB.
                    r = luma + 0.956 * rotatedI + 0.621 * rotatedQ;
                    g = luma - 0.272 * rotatedI - 0.647 * rotatedQ;
                    b = luma - 1.106 * rotatedI + 1.703 * rotatedQ;
                    break;
                }
                case PainterAdjustmentKind.BrightnessContrast:
                    // Contrast stretches about the midpoint 0.5, then brightness shifts. For
                    // example, scale 4 and offset 0.25 take 0.6 to 0.9 + 0.25 = 1.15, which the
                    // clamp below cuts to 1.
                    r = (r - 0.5) * ContrastScale + 0.5 + BrightnessOffset;
                    g = (g - 0.5) * ContrastScale + 0.5 + BrightnessOffset;
                    b = (b - 0.5) * ContrastScale + 0.5 + BrightnessOffset;
                    break;
                case PainterAdjustmentKind.ColorBalance:
                {
                    // Shadows weigh most on dark pixels, highlights on bright ones, midtones in
                    // between; the three weights add up to 1.
                    var luma = Math.Clamp(Luminance(r, g, b), 0, 1);
                    // For example, luma 0.5 gives shadows 0.25, highlights 0.25 and midtones 0.5;
                    // luma 0 gives all the weight to shadows.
                    var shadows = (1 - luma) * (1 - luma);
                    var highlights = luma * luma;
                    var midtones = 1 - shadows - highlights;
                    r += ShadowsCyanRed * shadows + MidtonesCyanRed * midtones + HighlightsCyanRed * highlights;
                    g += ShadowsMagentaGreen * shadows + MidtonesMagentaGreen * midtones + HighlightsMagentaGreen * highlights;
                    b += ShadowsYellowBlue * shadows + MidtonesYellowBlue * midtones + HighlightsYellowBlue * highlights;
                    if (PreserveLuminosity)
                    {
                        // Adding the same shift to every channel raises luma by exactly that shift
                        // (the weights add up to 1), so luma returns to its value before the
                        // balance, though the clamp below may alter it again.
                        var shift = luma - Luminance(r, g, b);
                        r += shift;
                        g += shift;
                        b += shift;
                    }

                    break;
                }
            }

            // Every kind ends here, so Adjust always returns channels in 0..1.
            r = Math.Clamp(r, 0, 1);
            g = Math.Clamp(g, 0, 1);
            b = Math.Clamp(b, 0, 1);
        }
    }
}
