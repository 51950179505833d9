/*
 * Maps a brush size onto a preview diameter that runs from 3 up to a maximum and grows linearly
 * until brush size 40. The maximum is 12 unless the converter parameter supplies a number.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace NorbeTo.Converters;

public class BrushSizePreviewConverter : IValueConverter
{
    private const double MinPreviewSize = 3;
    private const double MaxPreviewSize = 12;
    private const double BrushSizeAtMaxPreview = 40;

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var brushSize = value is double explicitBrushSize ? explicitBrushSize : 1;
        var maxPreviewSize = parameter is string text && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var configuredMax)
            ? configuredMax
            : MaxPreviewSize;
        // Sizes above 40 and below 0 are clamped, so brush 20 with the default maximum gives 3 + 9
        // × 0.5 = 7.5.
        var normalized = Math.Clamp(brushSize / BrushSizeAtMaxPreview, 0, 1);

        return MinPreviewSize + ((maxPreviewSize - MinPreviewSize) * normalized);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
