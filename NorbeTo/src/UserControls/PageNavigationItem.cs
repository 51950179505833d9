using System.Windows;
using Wpf.Ui.Controls;

namespace NorbeTo.UserControls;

/// <summary>
/// A custom NavigationViewItem that supports a styled text badge.
/// </summary>
public class PageNavigationItem : NavigationViewItem
{
    public static readonly DependencyProperty BadgeTextProperty =
        DependencyProperty.Register(
            nameof(BadgeText),
            typeof(string),
            typeof(PageNavigationItem),
            new PropertyMetadata(null, OnBadgeTextChanged));

    /// <summary>
    /// Gets or sets the text displayed in the badge. Use a theme-aware style to adapt colors.
    /// </summary>
    public string BadgeText
    {
        get => (string)GetValue(BadgeTextProperty);
        set => SetValue(BadgeTextProperty, value);
    }

    private static void OnBadgeTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var item = (PageNavigationItem)d;
        string? text = (string?)e.NewValue;

        // Null, empty or whitespace text removes the badge entirely instead of showing an empty
        // one.
        if (string.IsNullOrWhiteSpace(text))
        {
            item.SetCurrentValue(InfoBadgeProperty, null);
        }
        else
        {
            // The text is stored in Tag, so the PageNavigationBadgeStyle template has to display
            // Tag.
            var badge = new InfoBadge { Tag = text };

            // Use a theme-aware style resource
            badge.SetResourceReference(StyleProperty, "PageNavigationBadgeStyle");
            // SetCurrentValue keeps any binding or style on InfoBadge in place instead of
            // replacing it with a local value.
            item.SetCurrentValue(InfoBadgeProperty, badge);
        }
    }
}
