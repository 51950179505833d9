/*
 * Runs a checkout web session in the shared WebView page. When a success or cancel page finishes
 * loading, it injects a back-button script and calls the view model's optional completion
 * callback; the script's posted message is turned into back navigation.
 */
using Microsoft.Web.WebView2.Core;
using System.Windows;
using Wpf.Ui.Abstractions.Controls;
using NorbeTo.ViewModels.Account.Payments;

namespace NorbeTo.Views.Pages.Account.Payments;

public partial class CheckoutSessionPage : WebViewSessionPage, INavigableView<CheckoutSessionViewModel>
{
    /// <summary>
    /// Must match the string posted by the injected script.
    /// </summary>
    private const string BackButtonClickEvent = "BackButtonClicked";
    public CheckoutSessionPage(CheckoutSessionViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
        InitializeWebView();
    }

    public CheckoutSessionViewModel ViewModel { get; }

    protected override Microsoft.Web.WebView2.Wpf.WebView2 WebView => webView;
    protected override IWebViewSessionViewModel SessionViewModel => ViewModel;

    protected override void OnWebViewInitialized()
    {
        WebView.WebMessageReceived += WebView_WebMessageReceived;
    }

    /// <summary>
    /// Overrides the base handler without calling it, so the generic /payment/callback check does
    /// not apply on this page.
    /// </summary>
    protected override async Task OnNavigationCompletedAsync(CoreWebView2NavigationCompletedEventArgs e)
    {
        var url = WebView.Source.AbsolutePath.ToString();

        if (url.EndsWith("/payment/success") || url.EndsWith("/payment/cancel"))
        {
            // Each new document drops earlier listeners, so injection repeats per load.
            await InjectPageScripts();
            if (ViewModel.CheckoutSessionCompleteCallback != null)
            {
                await ViewModel.CheckoutSessionCompleteCallback();
            }
        }
    }
    private void WebView_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        var message = e.WebMessageAsJson;

        // WebMessageAsJson gives the posted string JSON-encoded, so 'BackButtonClicked' arrives
        // wrapped in double quotes.
        if (message == "\"" + BackButtonClickEvent + "\"")
        {
            Dispatcher.Invoke(() => ViewModel.NavigateBack());
        }

    }

    private async Task InjectPageScripts()
    {
        var script = @"
                document.querySelector('#back-button').addEventListener('click', function() {
                    window.chrome.webview.postMessage('BackButtonClicked');
                });
            ";

        await WebView.CoreWebView2.ExecuteScriptAsync(script);
    }
}
