using NorbeTo.Core;
using NorbeTo.ViewModels;
using NorbeTo.ViewModels.Announcement;
using Wpf.Ui.Controls;

namespace NorbeTo.Views.Windows;

/// <summary>
/// Shows an announcement's pages (What's New, Getting Started, trial and subscription notices);
/// the page definition reaches the view model through IWindowService.ShowSingleWindow.
/// </summary>
public partial class AnnouncementWindow : FluentWindow, IAppWindow
{
    [ViewModel]
    public AnnouncementWindowViewModel ViewModel { get; }

    public Microsoft.Extensions.DependencyInjection.IServiceScope? ServiceScope { get; set; }

    public AnnouncementWindow(AnnouncementWindowViewModel viewModel)
    {
        ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        DataContext = ViewModel;
        InitializeComponent();
    }
}
