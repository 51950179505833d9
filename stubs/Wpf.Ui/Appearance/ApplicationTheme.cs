// Stand-in for WPF-UI 4.x (not served here): the application themes, the manager that reads the
// theme dictionary, and the accent colour manager.
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Markup;

namespace Wpf.Ui.Appearance;

public enum ApplicationTheme
{
    Light,
    Dark
}

internal static class ApplicationThemeManager
{
    /// <summary>The theme of the ThemesDictionary merged last into the application's resources (Light when none is).</summary>
    public static ApplicationTheme GetAppTheme()
        => FindThemesDictionary()?.Theme ?? ApplicationTheme.Light;

    private static ThemesDictionary? FindThemesDictionary()
        => Application.Current?.Resources.MergedDictionaries.OfType<ThemesDictionary>().LastOrDefault();
}

public static class ApplicationAccentColorManager
{
    /// <summary>
    /// Sets the accent colour resources of the application from one colour: the accent fill as
    /// given, and a darker accent text colour for the light theme.
    /// </summary>
    public static void Apply(Color systemAccent, ApplicationTheme applicationTheme = ApplicationTheme.Light,
        bool systemGlassColor = false, bool systemAccentColor = false)
    {
        var resources = Application.Current?.Resources
            ?? throw new InvalidOperationException("There is no application to apply the accent to.");

        var text = Mix(systemAccent, Colors.Black, 0.4);

        resources["SystemAccentColor"] = systemAccent;
        resources["AccentFillColorDefaultBrush"] = Frozen(systemAccent);
        resources["AccentTextFillColorPrimaryBrush"] = Frozen(text);
    }

    private static Color Mix(Color color, Color with, double amount)
        => Color.FromArgb(color.A,
            (byte)(color.R + (with.R - color.R) * amount),
            (byte)(color.G + (with.G - color.G) * amount),
            (byte)(color.B + (with.B - color.B) * amount));

    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
