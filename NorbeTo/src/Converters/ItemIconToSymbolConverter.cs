/*
 * Resolves an icon symbol from either a symbol name string or an enum member tagged with
 * ItemIconKeyAttribute. It falls back to Image24 whenever no name resolves.
 */
using NorbeTo.Core.ClientConfiguration.Enums;
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Data;
using Wpf.Ui.Controls;

namespace NorbeTo.Converters;

public sealed class ItemIconToSymbolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is string key)
        {
            return ToSymbol(key);
        }

        if (value is not Enum enumValue)
        {
            return SymbolRegular.Image24;
        }

        // The member is looked up by its ToString name, so a combined flags value or an undefined
        // number finds no member and takes the fallback.
        var member = enumValue.GetType().GetMember(enumValue.ToString()).FirstOrDefault();
        if (member is null)
        {
            return SymbolRegular.Image24;
        }

        var iconKey = member.GetCustomAttribute<ItemIconKeyAttribute>()?.Key;
        if (string.IsNullOrWhiteSpace(iconKey))
        {
            return SymbolRegular.Image24;
        }

        return ToSymbol(iconKey);
    }

    private static SymbolRegular ToSymbol(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return SymbolRegular.Image24;
        }

        // Parsing is case-sensitive, so a key must match a SymbolRegular member name exactly.
        return Enum.TryParse(key, false, out SymbolRegular symbol)
            ? symbol
            : SymbolRegular.Image24;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
