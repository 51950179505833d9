using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using CommunityToolkit.Mvvm.Messaging;
using NorbeTo.Messages;
using NorbeTo.UserControls.Player;
using NorbeTo.ViewModels;
using Wpf.Ui.Abstractions.Controls;

namespace NorbeTo.Views.Pages;

/// <summary>
/// The renderer: engines, presets and prompt on the left, the node editor and the preview of the
/// clicked node on the right. It loads the renderer on first show and takes the layout and video
/// preview messages that the renderer sends.
/// </summary>
public partial class RendererPage : INavigableView<RendererMainViewModel>
{
    private static readonly DependencyPropertyDescriptor PlayerFullscreenDescriptor =
        DependencyPropertyDescriptor.FromProperty(VlcPlayerControl.IsFullscreenProperty, typeof(VlcPlayerControl));

    public RendererPage(RendererMainViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;

        InitializeComponent();

        Loaded += RendererPage_Loaded;
        Unloaded += RendererPage_Unloaded;
    }

    public RendererMainViewModel ViewModel { get; }

    private async void RendererPage_Loaded(object sender, RoutedEventArgs e)
    {
        WeakReferenceMessenger.Default.Register<SwapRendererLayoutMessage>(this, (_, _) => SwapLayout());
        // The player opens and closes its own full-screen window through its full-screen button.
        WeakReferenceMessenger.Default.Register<VideoPlayerFullScreenMessage>(this, (_, message) =>
        {
            if (message.Value != PreviewPlayer.IsFullscreen)
                PreviewPlayer.BtnFull.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        });
        PlayerFullscreenDescriptor.AddValueChanged(PreviewPlayer, PreviewPlayer_IsFullscreenChanged);
        WeakReferenceMessenger.Default.Register<PauseVideoPreviewMessage>(this, (_, message) =>
        {
            if (string.Equals(PreviewPlayer.Source, message.Value, StringComparison.OrdinalIgnoreCase))
                PreviewPlayer.Pause();
        });

        // Load runs its work once; later page loads return at once.
        await ViewModel.Load();
    }

    private void RendererPage_Unloaded(object sender, RoutedEventArgs e)
    {
        WeakReferenceMessenger.Default.UnregisterAll(this);
        PlayerFullscreenDescriptor.RemoveValueChanged(PreviewPlayer, PreviewPlayer_IsFullscreenChanged);
    }

    /// <summary>
    /// When the player leaves full screen, the main window loses the borderless, topmost frame
    /// that PreviewViewModel.OpenFullscreen gave it.
    /// </summary>
    private void PreviewPlayer_IsFullscreenChanged(object? sender, EventArgs e)
    {
        if (PreviewPlayer.IsFullscreen || Window.GetWindow(this) is not { } window)
            return;

        window.Topmost = false;
        window.WindowStyle = WindowStyle.SingleBorderWindow;
    }

    /// <summary>
    /// The node editor and the preview trade rows.
    /// </summary>
    private void SwapLayout()
    {
        var editorRow = Grid.GetRow(EditorHost);
        Grid.SetRow(EditorHost, Grid.GetRow(PreviewArea));
        Grid.SetRow(PreviewArea, editorRow);
    }
}
