/*
 * Shows a WebView2 browser bound to the view model's Url. On load it creates a WebView2
 * environment whose user data sits under the app's runtime data path. It turns off the status bar,
 * dev tools, default context menus and password autosave, then navigates to the current Url. Later
 * Url changes navigate again through the PropertyChanged handler, which is detached on unload.
 */
using NorbeTo.Core;
using NorbeTo.ViewModels;
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Wpf.Ui.Controls;

namespace NorbeTo.Views.Windows;

public partial class WebWindow : FluentWindow, IAppWindow
{
    [ViewModel]
    public WebWindowViewModel ViewModel { get; }
    public Microsoft.Extensions.DependencyInjection.IServiceScope ServiceScope { get; set; }

    /// <summary>
    /// This is set only after setup finishes, and NavigateToUrl ignores requests until then. A Url
    /// change during setup is still covered, because the Loaded handler reads the current Url
    /// afterwards.
    /// </summary>
    private bool _isWebViewInitialized;

    public WebWindow(WebWindowViewModel viewModel)
    {
        ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        DataContext = ViewModel;

        InitializeComponent();

        Loaded += WebWindow_Loaded;
        Unloaded += WebWindow_Unloaded;
        ViewModel.PropertyChanged += ViewModel_PropertyChanged;
    }

    public void CloseWindow() => Close();

    private async void WebWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await InitializeWebViewAsync();
        NavigateToUrl(ViewModel.Url);
    }

    private void WebWindow_Unloaded(object sender, RoutedEventArgs e)
    {
        ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
    }

    private async Task InitializeWebViewAsync()
    {
        // Once setup has completed, later calls return at once without creating a second
        // environment.
        if (_isWebViewInitialized)
            return;

        var environment = await CoreWebView2Environment.CreateAsync(
            browserExecutableFolder: null,
            userDataFolder: AppPaths.AppDataRuntimePath);

        await webView.EnsureCoreWebView2Async(environment);
        // A transparent default background lets the window's own backdrop show through until a
        // page paints.
        webView.DefaultBackgroundColor = Color.Transparent;

        var settings = webView.CoreWebView2.Settings;
        settings.IsStatusBarEnabled = false;
        settings.AreDevToolsEnabled = false;
        settings.AreDefaultContextMenusEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;

        _isWebViewInitialized = true;
    }

    private void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(WebWindowViewModel.Url))
            return;

        NavigateToUrl(ViewModel.Url);
    }

    private void NavigateToUrl(string url)
    {
        if (!_isWebViewInitialized)
            return;

        // An empty or blank Url leaves the current page in place.
        if (string.IsNullOrWhiteSpace(url))
            return;

        // A relative or malformed address is ignored; for example, a bare host name with no scheme
        // does not parse as absolute and causes no navigation.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return;

        webView.Source = uri;
    }
}
