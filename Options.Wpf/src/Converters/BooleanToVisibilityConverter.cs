/*
 * Maps true to Visible and anything else to Collapsed, reversed when the parameter is "Invert" in
 * any case. ConvertBack ignores the parameter.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Options.Wpf.Converters;

public sealed class BooleanToVisibilityConverter : IValueConverter
{
	public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		// Only a boxed true counts, so null or any non-bool value counts as false.
		var visible = value is true;

		if (string.Equals(parameter as string, "Invert", StringComparison.OrdinalIgnoreCase))
		{
			visible = !visible;
		}

		return visible ? Visibility.Visible : Visibility.Collapsed;
	}

	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		if (value is Visibility visibility)
		{
			return visibility == Visibility.Visible;
		}

		return false;
	}
}
