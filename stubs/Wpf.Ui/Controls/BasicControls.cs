// Stand-in for WPF-UI 4.x (not served here): the plain controls the app's XAML and code use, each
// the nearest WPF control with the properties the app sets. Their looks are in
// Resources/Controls.xaml.
using System.Windows;

namespace Wpf.Ui.Controls;

/// <summary>The app's window base class: a WPF window.</summary>
public class FluentWindow : Window
{
}

/// <summary>A button with an icon beside its content and a colour scheme.</summary>
public class Button : System.Windows.Controls.Button
{
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(IconElement), typeof(Button), new PropertyMetadata(null));

    public static readonly DependencyProperty AppearanceProperty =
        DependencyProperty.Register(nameof(Appearance), typeof(ControlAppearance), typeof(Button),
            new PropertyMetadata(ControlAppearance.Secondary));

    static Button()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(Button), new FrameworkPropertyMetadata(typeof(Button)));
    }

    public IconElement? Icon
    {
        get => (IconElement?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public ControlAppearance Appearance
    {
        get => (ControlAppearance)GetValue(AppearanceProperty);
        set => SetValue(AppearanceProperty, value);
    }
}

/// <summary>A clickable card that runs its command; it may show a chevron on its right.</summary>
public class CardAction : System.Windows.Controls.Primitives.ButtonBase
{
    public static readonly DependencyProperty IsChevronVisibleProperty =
        DependencyProperty.Register(nameof(IsChevronVisible), typeof(bool), typeof(CardAction), new PropertyMetadata(true));

    static CardAction()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(CardAction), new FrameworkPropertyMetadata(typeof(CardAction)));
    }

    public bool IsChevronVisible
    {
        get => (bool)GetValue(IsChevronVisibleProperty);
        set => SetValue(IsChevronVisibleProperty, value);
    }
}

/// <summary>A text block that takes the theme's text colour.</summary>
public class TextBlock : System.Windows.Controls.TextBlock
{
    static TextBlock()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(TextBlock), new FrameworkPropertyMetadata(typeof(TextBlock)));
    }
}

/// <summary>A text box that shows <see cref="PlaceholderText"/> while it is empty.</summary>
public class TextBox : System.Windows.Controls.TextBox
{
    public static readonly DependencyProperty PlaceholderTextProperty =
        DependencyProperty.Register(nameof(PlaceholderText), typeof(string), typeof(TextBox), new PropertyMetadata(string.Empty));

    static TextBox()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(TextBox), new FrameworkPropertyMetadata(typeof(TextBox)));
    }

    public string PlaceholderText
    {
        get => (string)GetValue(PlaceholderTextProperty);
        set => SetValue(PlaceholderTextProperty, value);
    }
}

/// <summary>A ring that spins while <see cref="IsIndeterminate"/> is set.</summary>
public class ProgressRing : System.Windows.Controls.Control
{
    public static readonly DependencyProperty IsIndeterminateProperty =
        DependencyProperty.Register(nameof(IsIndeterminate), typeof(bool), typeof(ProgressRing), new PropertyMetadata(false));

    static ProgressRing()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(ProgressRing), new FrameworkPropertyMetadata(typeof(ProgressRing)));
    }

    public bool IsIndeterminate
    {
        get => (bool)GetValue(IsIndeterminateProperty);
        set => SetValue(IsIndeterminateProperty, value);
    }
}

/// <summary>A small badge showing its Tag; the app gives it its own style.</summary>
public class InfoBadge : System.Windows.Controls.Control
{
    static InfoBadge()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(InfoBadge), new FrameworkPropertyMetadata(typeof(InfoBadge)));
    }
}
