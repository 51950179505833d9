/*
 * Hosts the startup project view model. When the window service reports the main window as
 * current, this window opens as that window's child and shows its modal overlay. When this window
 * closes, the overlay is hidden and the main window is activated again.
 */
using NorbeTo.Core;
using NorbeTo.Core.Services;
using NorbeTo.ViewModels;
using NorbeTo.ViewModels.Projects;
using System.Windows;

namespace NorbeTo.Views.Windows;

public partial class StartupProjectWindow : Window, IAppWindow
{
    [ViewModel]
    public StartupProjectWindowViewModel ViewModel { get; }
    public Microsoft.Extensions.DependencyInjection.IServiceScope ServiceScope { get; set; }

    public StartupProjectWindow(StartupProjectWindowViewModel viewModel, IWindowService windowService)
    {
        {
            ViewModel = viewModel;
            DataContext = ViewModel;

            InitializeComponent();

            var currentWindow = windowService.CurrentWindow;
            if (currentWindow is MainWindow mainWindow)
            {
                Owner = mainWindow;
                mainWindow.ViewModel.IsModalOverlayVisible = true;
                // Only this handler clears the overlay, so the overlay stays up for this window's
                // whole lifetime.
                Closed += (_, _) =>
                {
                    mainWindow.ViewModel.IsModalOverlayVisible = false;
                    mainWindow.Activate();
                };
            }
        }
    }

    public void CloseWindow() => Close();
}
