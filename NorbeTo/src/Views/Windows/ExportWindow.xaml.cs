/*
 * Hosts the export view model as its own data context. The scope property lets the window's
 * creator attach a service scope, and CloseWindow lets callers close it through the shared window
 * interface.
 */
using Microsoft.Extensions.DependencyInjection;
using NorbeTo.Core;
using NorbeTo.ViewModels;
using NorbeTo.ViewModels.Export;
using System.Windows;
using Wpf.Ui.Controls;

namespace NorbeTo.Views.Windows;


public partial class ExportWindow : FluentWindow, IAppWindow
{
    [ViewModel]
    public ExportViewModel ViewModel { get; }
    public IServiceScope? ServiceScope { get; set; }

    public ExportWindow(ExportViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = ViewModel;
        InitializeComponent();
    }

    public void CloseWindow()
    {
        Close();
    }
}
