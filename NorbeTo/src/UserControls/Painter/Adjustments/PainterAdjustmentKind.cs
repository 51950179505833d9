/*
 * Adjustment types with explicit values from 1, so the default 0 names none.
 */
using System.Windows;

namespace NorbeTo.UserControls.Painter.Adjustments;

internal enum PainterAdjustmentKind
{
    HueSaturation = 1,
    BrightnessContrast = 2,
    ColorBalance = 3
}
