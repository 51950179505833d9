/*
 * Sets up a WebView2 with its own runtime data folder and locked-down browser settings, asks the
 * session view model for its URL on load and cleans it up on unload. Subclasses supply the control
 * and view model, call InitializeWebView from their constructor after InitializeComponent, and
 * hook in through OnWebViewInitialized and OnNavigationCompletedAsync.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using NorbeTo.Core;
using NorbeTo.ViewModels.Account.Payments;

namespace NorbeTo.Views.Pages.Account.Payments;

/// <summary>
/// Shared host page for views whose content lives in a hosted web app (payment sessions).
/// Owns the WebView lifecycle and return-URL detection so concrete pages only
/// declare WHICH WebView and WHICH view-model to use.
/// </summary>
public abstract class WebViewSessionPage : Page
{
    private const string ReturnPath = "/payment/callback";

    protected WebViewSessionPage()
    {
        Loaded += WebViewSessionPage_Loaded;
        Unloaded += WebViewSessionPage_Unloaded;
    }

    protected abstract WebView2 WebView { get; }
    protected abstract IWebViewSessionViewModel SessionViewModel { get; }

    /// <summary>
    /// Not awaited by callers: handlers and settings apply only once environment creation and core
    /// initialization finish, after the constructor returns.
    /// </summary>
    protected async void InitializeWebView()
    {
        // Null browser folder means the installed runtime; user data goes under the app's runtime
        // path.
        var environment = await CoreWebView2Environment.CreateAsync(
                                    null, Core.AppPaths.AppDataRuntimePath);
        await WebView.EnsureCoreWebView2Async(environment);

        WebView.NavigationCompleted += WebView_NavigationCompleted;
        WebView.DefaultBackgroundColor = System.Drawing.Color.Transparent;

        var settings = WebView.CoreWebView2.Settings;
        settings.IsStatusBarEnabled = false;
        settings.AreDevToolsEnabled = false;
        settings.AreDefaultContextMenusEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;

        // Runs last so overrides can use CoreWebView2, which exists only after
        // EnsureCoreWebView2Async.
        OnWebViewInitialized();
    }

    protected virtual void OnWebViewInitialized()
    {
    }

    private async void WebViewSessionPage_Loaded(object sender, RoutedEventArgs e)
    {
        await SessionViewModel.LoadSessionUrlAsync();
    }

    private void WebViewSessionPage_Unloaded(object sender, RoutedEventArgs e)
    {
        SessionViewModel.Cleanup();
    }

    private async void WebView_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        await OnNavigationCompletedAsync(e);
    }

    protected virtual Task OnNavigationCompletedAsync(CoreWebView2NavigationCompletedEventArgs e)
    {
        // E.g. path /en/payment/callback matches, triggering back navigation.
        if (WebView.Source.AbsolutePath.ToString().EndsWith(ReturnPath))
        {
            SessionViewModel.NavigateBack();
        }

        return Task.CompletedTask;
    }
}
