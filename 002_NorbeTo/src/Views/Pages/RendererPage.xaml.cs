using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.Messaging;
using NorbeTo.Messages;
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
        WeakReferenceMessenger.Default.Register<VideoPlayerFullScreenMessage>(this,
            (_, message) => PreviewPlayer.IsFullscreen = message.Value);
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
