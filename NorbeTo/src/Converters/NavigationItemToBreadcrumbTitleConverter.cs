/*
 * Picks a breadcrumb title from a navigation item by reflection. It prefers Tag over Content and
 * the wrapped SourceItem over the wrapper, then falls back to the item's own text.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Windows.Data;

namespace NorbeTo.Converters;

public class NavigationItemToBreadcrumbTitleConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The order is source Tag, wrapper Tag, source Content, wrapper Content, and the first
        // non-blank text wins. A missing SourceItem property just skips the source steps.
        var sourceItem = GetPropertyValue(value, "SourceItem");

        var tag = GetPropertyText(sourceItem, "Tag");
        if (!string.IsNullOrWhiteSpace(tag))
            return tag;

        var wrapperTag = GetPropertyText(value, "Tag");
        if (!string.IsNullOrWhiteSpace(wrapperTag))
            return wrapperTag;

        var content = GetPropertyText(sourceItem, "Content");
        if (!string.IsNullOrWhiteSpace(content))
            return content;

        var wrapperContent = GetPropertyText(value, "Content");
        if (!string.IsNullOrWhiteSpace(wrapperContent))
            return wrapperContent;

        return value?.ToString() ?? string.Empty;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Only public instance properties are read. A null source or an absent property yields null,
    /// which GetPropertyText turns into an empty string.
    /// </summary>
    private static object GetPropertyValue(object source, string propertyName)
    {
        if (source == null)
            return null;

        return source.GetType()
            .GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public)?
            .GetValue(source);
    }

    private static string GetPropertyText(object source, string propertyName)
    {
        return GetPropertyValue(source, propertyName)?.ToString() ?? string.Empty;
    }
}
