/*
 * Holds the two snap guide lines together with the painter's pixel dimensions.
 */
using System.Windows.Shapes;

namespace NorbeTo.UserControls.Painter.Application;

internal sealed record SnapGuideContext(
    Line VerticalSnapGuide,
    Line HorizontalSnapGuide,
    double PainterPixelWidth,
    double PainterPixelHeight);
