using System;
using System.Globalization;
using System.Windows.Data;
using NorbeTo.Core.Plugins;

namespace NorbeTo.Converters;

/// <summary>
/// Shows a host application by its display name from <see cref="PluginNames"/>.
/// </summary>
[ValueConversion(typeof(HostApp), typeof(string))]
public sealed class HostAppToNameConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is HostApp hostApp ? PluginNames.HostAppToName(hostApp) : Binding.DoNothing;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
