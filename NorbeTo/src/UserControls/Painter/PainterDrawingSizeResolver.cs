/*
 * Derives drawing and annotation sizes from an image's size, scaling them by its shorter side
 * against a 1000-unit reference. Resolve builds a Sizes record for one image. The record's methods
 * then combine those fixed values with a live brush size or arrow length to get arrow thickness
 * and head dimensions.
 */
namespace NorbeTo.UserControls.Painter;

internal static class PainterDrawingSizeResolver
{
    private const double ReferenceShorterSide = 1000d;
    private const double MinimumAnnotationScale = 0.5;

    public static Sizes Resolve(double imageWidth, double imageHeight)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(imageWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(imageHeight);

        var shorterSide = Math.Min(imageWidth, imageHeight);
        // For a 1920x1080 image, shorterSide is 1080 and scale is 1.08. A 400x300 image gives 0.3.
        var scale = shorterSide / ReferenceShorterSide;
        // Arrow-text sizes never fall below half their reference values, so the 400x300 example
        // uses 0.5. The ink arrow head minimum uses the unfloored scale instead.
        var annotationScale = Math.Max(scale, MinimumAnnotationScale);

        // Brush sizes are clamped rather than scaled by the factor. At shorterSide 1080 the
        // default is 21.6 (kept within 4 to 80) and the maximum is 108 (kept within 100 to 400).
        return new Sizes(
            DefaultBrushSize: Math.Clamp(shorterSide * 0.02, 4d, 80d),
            MaximumBrushSize: Math.Clamp(shorterSide * 0.1, 100d, 400d),
            InkArrowHeadMinimumLength: 18d * scale,
            ArrowTextMinimumArrowThickness: 5d * annotationScale,
            ArrowTextLabelWidth: 320d * annotationScale,
            ArrowTextMinimumLabelHeight: 90d * annotationScale,
            ArrowTextBoundsPadding: 24d * annotationScale,
            ArrowTextDragPadding: 24d * annotationScale,
            ArrowTextMeasureWidthSafety: 8d * annotationScale,
            ArrowTextHorizontalPadding: 20d * annotationScale,
            ArrowTextVerticalPadding: 10d * annotationScale,
            ArrowTextFontSize: 26d * annotationScale,
            ArrowTextBorderThickness: 7d * annotationScale,
            ArrowTextCornerRadius: 22d * annotationScale,
            ArrowTextInnerCornerRadius: 14d * annotationScale,
            ArrowTextCaretWidth: 2d * annotationScale,
            ArrowTextCaretHeight: 32d * annotationScale,
            ArrowTextHeadMinimumLength: 22d * annotationScale);
    }

    internal sealed record Sizes(
        double DefaultBrushSize,
        double MaximumBrushSize,
        double InkArrowHeadMinimumLength,
        double ArrowTextMinimumArrowThickness,
        double ArrowTextLabelWidth,
        double ArrowTextMinimumLabelHeight,
        double ArrowTextBoundsPadding,
        double ArrowTextDragPadding,
        double ArrowTextMeasureWidthSafety,
        double ArrowTextHorizontalPadding,
        double ArrowTextVerticalPadding,
        double ArrowTextFontSize,
        double ArrowTextBorderThickness,
        double ArrowTextCornerRadius,
        double ArrowTextInnerCornerRadius,
        double ArrowTextCaretWidth,
        double ArrowTextCaretHeight,
        double ArrowTextHeadMinimumLength)
    {
        public double ResolveArrowTextArrowThickness(double brushSize)
        {
            // Thickness follows the brush at 55% but never drops below the scaled minimum. At
            // scale 1, brush 20 gives max(5, 11) = 11.
            return Math.Max(ArrowTextMinimumArrowThickness, brushSize * 0.55);
        }

        public double ResolveInkArrowHeadLength(double brushSize, double arrowLength)
        {
            // The head is 2.5 times the brush, raised to the scaled minimum, then capped at 45% of
            // the arrow length. Brush 10 and arrow 40 at scale 1 give min(max(25, 18), 18) = 18.
            return Math.Min(Math.Max(brushSize * 2.5, InkArrowHeadMinimumLength), arrowLength * 0.45);
        }

        public double ResolveArrowTextHeadLength(double arrowThickness)
        {
            return Math.Max(ArrowTextHeadMinimumLength, arrowThickness * 2.75);
        }

        /// <summary>
        /// Static because the width depends only on the head length, not on the image scale.
        /// </summary>
        public static double ResolveArrowHeadWidth(double headLength)
        {
            return headLength * 0.45;
        }
    }
}
