/*
 * Plan-change web session page whose view model comes from an externally set DataContext.
 */
using Microsoft.Web.WebView2.Core;
using NorbeTo.Core;
using NorbeTo.ViewModels.Account.Payments;

namespace NorbeTo.Views.Pages.Account.Payments;

public partial class ChangeSubscriptionPlanPage : WebViewSessionPage
{
    public ChangeSubscriptionPlanPage()
    {
        InitializeComponent();
        InitializeWebView();
    }
    protected override Microsoft.Web.WebView2.Wpf.WebView2 WebView => webView;
    /// <summary>
    /// DataContext must implement IWebViewSessionViewModel before the page loads, since the base
    /// Loaded handler reads this cast.
    /// </summary>
    protected override IWebViewSessionViewModel SessionViewModel => (IWebViewSessionViewModel)DataContext;
}
