/*
 * The panorama tool's window binds to its view model and closes from its own close button or
 * through CloseWindow.
 */
using NorbeTo.Core;
using NorbeTo.ViewModels;
using NorbeTo.ViewModels.Tools;
using System.Windows;
using Wpf.Ui.Controls;

namespace NorbeTo.Views.Windows.Tools;

public partial class PanoramaToolWindow : FluentWindow, IAppWindow
{
    [ViewModel]
    public PanoramaToolViewModel ViewModel { get; }
    public Microsoft.Extensions.DependencyInjection.IServiceScope ServiceScope { get; set; }

    public PanoramaToolWindow(PanoramaToolViewModel viewModel)
    {
        InitializeComponent();
        // ViewModel and DataContext are assigned after InitializeComponent, so bindings resolve
        // when the DataContext is set.
        ViewModel = viewModel;
        DataContext = viewModel;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        CloseWindow();
    }

    public void CloseWindow() => Close();
}
