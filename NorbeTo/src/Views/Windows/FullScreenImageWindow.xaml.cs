/*
 * Shows one image in its own window. Setting LocalPath runs a change callback that turns the text
 * into SourceUri. Web URIs are used as they are, and other text is treated as a file path. Escape
 * or the close button closes the window.
 */
using NorbeTo.UserControls;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace NorbeTo.Views.Windows;


public partial class FullScreenImageWindow : Window
{
    /// <summary>
    /// A change callback is registered here so that every assignment of LocalPath, whether in code
    /// or through a binding, recomputes SourceUri.
    /// </summary>
    public static readonly DependencyProperty LocalPathProperty =
  DependencyProperty.Register(
      nameof(LocalPath),
      typeof(string),
      typeof(FullScreenImageWindow),
      new PropertyMetadata(null, OnLocalPathChanged));

    /// <summary>
    /// This has no metadata, so its default is null. In this code it is set only from the LocalPath
    /// callback.
    /// </summary>
    public static readonly DependencyProperty SourceUriProperty =
        DependencyProperty.Register(
            nameof(SourceUri),
            typeof(Uri),
            typeof(FullScreenImageWindow));

    public FullScreenImageWindow()
    {
        InitializeComponent();

        // Gør CTRL+0 (Reset zoom) til noget der virker i det modsatte vindue
        Loaded += (_, _) =>
        {
            // The window takes keyboard focus on load so that key presses, including Escape in
            // Window_KeyDown, reach it without a click first.
            Focus();
            Keyboard.Focus(this);
        };
    }

    public string LocalPath
    {
        get => (string)GetValue(LocalPathProperty);
        set => SetValue(LocalPathProperty, value);
    }

    public Uri SourceUri
    {
        get => (Uri)GetValue(SourceUriProperty);
        set => SetValue(SourceUriProperty, value);
    }

    private static void OnLocalPathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var window = (FullScreenImageWindow)d;
        var path = e.NewValue as string;

        // Clearing LocalPath sets SourceUri to null, which removes the previous image.
        window.SourceUri = window.BuildSourceUri(path);
    }

    private Uri? BuildSourceUri(string? localPath)
    {
        // Null, empty or blank text gives no URI.
        if (string.IsNullOrWhiteSpace(localPath))
            return null;

        // Hvis den allerede er en absolut URI (fx web / blob), brug den direkte
        if (Uri.TryCreate(localPath, UriKind.Absolute, out var uri) && uri.IsAbsoluteUri)
            return uri;

        // Ellers antag det er en filsti
        return new Uri(Path.GetFullPath(localPath), UriKind.Absolute);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) // Luk f.eks. med Escape
            Close();
    }

}
