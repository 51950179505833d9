/*
 * Shows the plugin install view model. Each time the window is loaded, it asks the model to
 * refresh which plugins are installed, so the list reflects the current state when the window
 * appears.
 */
using Microsoft.Extensions.DependencyInjection;
using NorbeTo.Core;
using NorbeTo.ViewModels;
using NorbeTo.ViewModels.Plugins;
using System.Windows;
using Wpf.Ui.Controls;

namespace NorbeTo.Views.Windows;


public partial class PluginsInstallWindow : FluentWindow, IAppWindow
{
    public PluginsInstallWindow(PluginsInstallViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();

        Loaded += PluginsInstallWindow_Loaded;
    }


    /// <summary>
    /// The refresh is awaited inside an event handler, so loading is not blocked while it runs.
    /// </summary>
    private async void PluginsInstallWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await ViewModel.RefreshInstalledPluginsState();
    }

    public IServiceScope? ServiceScope { get; set; }
    [ViewModel]
    public PluginsInstallViewModel ViewModel { get; }

}
