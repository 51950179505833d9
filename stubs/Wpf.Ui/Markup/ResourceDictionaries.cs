// Stand-in for WPF-UI 4.x (not served here): the dictionaries an application merges into its
// resources: the theme colours (ThemesDictionary) and the control styles (ControlsDictionary).
using System.Windows;
using Wpf.Ui.Appearance;

namespace Wpf.Ui.Markup;

/// <summary>The brushes of the theme (Resources/Theme/Light.xaml).</summary>
public class ThemesDictionary : ResourceDictionary
{
    private ApplicationTheme _theme;

    public ThemesDictionary()
    {
        Theme = ApplicationTheme.Light;
    }

    public ApplicationTheme Theme
    {
        get => _theme;
        set
        {
            _theme = value;
            Source = new Uri($"pack://application:,,,/Wpf.Ui;component/Resources/Theme/{value}.xaml", UriKind.Absolute);
        }
    }
}

/// <summary>The styles of this library's controls, keyed by control type (Resources/Controls.xaml).</summary>
public class ControlsDictionary : ResourceDictionary
{
    public ControlsDictionary()
    {
        Source = new Uri("pack://application:,,,/Wpf.Ui;component/Resources/Controls.xaml", UriKind.Absolute);
    }
}
