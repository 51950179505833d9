using NorbeTo.Core;
using NorbeTo.ViewModels;
using NorbeTo.ViewModels.Announcement;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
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
        // The video banner plays each page's clip as the page changes, and loops.
        VideoBanner.Play();
    }

    private void OnVideoBannerEnded(object sender, RoutedEventArgs e)
    {
        VideoBanner.Position = TimeSpan.Zero;
        VideoBanner.Play();
    }

    // A window hosts no navigation, so the push link opens in the default browser.
    private void OnPushLinkRequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }
}
