/*
 * Builds, in code, a small modal dialog that asks whether a new layer should start transparent or
 * filled with a color. ShowAsync opens it over the window that contains the given element and
 * turns the outcome into a NewLayerBackgroundResult. Cancel gives Canceled true with no color. OK
 * gives the chosen color only when the Color option is checked, otherwise null. The color comes
 * from a Windows Forms color dialog, and its result is copied channel by channel into a WPF color
 * and shown in the swatch.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ColorDialog = System.Windows.Forms.ColorDialog;
namespace NorbeTo.UserControls.Painter;

internal sealed class NewLayerBackgroundDialog : Window
{
    private readonly RadioButton _transparentOption;
    private readonly RadioButton _colorOption;
    private readonly Border _colorSwatch;
    /// <summary>
    /// Starts as white, so choosing Color without opening the picker gives white.
    /// </summary>
    private Color _selectedColor = Colors.White;

    private NewLayerBackgroundDialog()
    {
        Title = "New layer";
        Width = 320;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Background = new SolidColorBrush(Color.FromRgb(32, 32, 32));

        // Both radio buttons sit in the same parent panel and have no group name, so checking one
        // unchecks the other.
        _transparentOption = new RadioButton
        {
            Content = "Transparent",
            IsChecked = true,
            Margin = new Thickness(0, 0, 0, 8),
            Foreground = Brushes.White
        };
        _colorOption = new RadioButton
        {
            Content = "Color",
            Margin = new Thickness(0, 0, 0, 10),
            Foreground = Brushes.White
        };
        _colorSwatch = new Border
        {
            Width = 28,
            Height = 28,
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromRgb(160, 160, 160)),
            Background = new SolidColorBrush(_selectedColor),
            Margin = new Thickness(0, 0, 8, 0)
        };

        var chooseColorButton = new Button
        {
            Content = "Choose color...",
            MinWidth = 120,
            Height = 30
        };
        chooseColorButton.Click += ChooseColorButton_Click;

        var colorPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(24, 0, 0, 16)
        };
        colorPanel.Children.Add(_colorSwatch);
        colorPanel.Children.Add(chooseColorButton);

        var okButton = new Button
        {
            Content = "OK",
            MinWidth = 76,
            Height = 30,
            Margin = new Thickness(0, 0, 8, 0),
            IsDefault = true
        };
        okButton.Click += (_, _) =>
        {
            // Setting DialogResult closes the modal dialog and makes ShowDialog return true;
            // Cancel closes through IsCancel instead.
            DialogResult = true;
        };

        var cancelButton = new Button
        {
            Content = "Cancel",
            MinWidth = 76,
            Height = 30,
            IsCancel = true
        };

        var buttonPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        buttonPanel.Children.Add(okButton);
        buttonPanel.Children.Add(cancelButton);

        var root = new StackPanel
        {
            Margin = new Thickness(18)
        };
        root.Children.Add(new TextBlock
        {
            Text = "Layer background",
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            Margin = new Thickness(0, 0, 0, 12)
        });
        root.Children.Add(_transparentOption);
        root.Children.Add(_colorOption);
        root.Children.Add(colorPanel);
        root.Children.Add(buttonPanel);

        Content = root;
    }

    /// <summary>
    /// Null means a transparent background; a previously picked color is ignored while Transparent
    /// is checked.
    /// </summary>
    public Color? SelectedBackgroundColor => _colorOption.IsChecked == true
        ? _selectedColor
        : null;

    public static Task<NewLayerBackgroundResult> ShowAsync(FrameworkElement owner)
    {
        var dialog = new NewLayerBackgroundDialog
        {
            Owner = Window.GetWindow(owner)
        };

        // ShowDialog blocks until the dialog closes, so the returned task is already complete.
        return Task.FromResult(dialog.ShowDialog() == true
            ? new NewLayerBackgroundResult(false, dialog.SelectedBackgroundColor)
            : new NewLayerBackgroundResult(true, null));
    }

    private void ChooseColorButton_Click(object sender, RoutedEventArgs e)
    {
        // Opening the picker selects the Color option even if the picker is then canceled.
        _colorOption.IsChecked = true;

        using var dialog = new ColorDialog
        {
            FullOpen = true,
            Color = System.Drawing.Color.FromArgb(_selectedColor.A, _selectedColor.R, _selectedColor.G, _selectedColor.B)
        };

        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
        {
            return;
        }

        // Copies the channels from the System.Drawing color to a WPF color, then replaces the
        // swatch brush so it shows the new choice.
        _selectedColor = Color.FromArgb(dialog.Color.A, dialog.Color.R, dialog.Color.G, dialog.Color.B);
        _colorSwatch.Background = new SolidColorBrush(_selectedColor);
    }
}

/// <summary>
/// Canceled is true only when the dialog closed without OK; Color is null for a transparent
/// background.
/// </summary>
internal sealed record NewLayerBackgroundResult(bool Canceled, Color? Color);
