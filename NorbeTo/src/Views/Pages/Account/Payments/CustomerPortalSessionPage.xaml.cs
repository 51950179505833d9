using Microsoft.Web.WebView2.Core;
using Wpf.Ui.Abstractions.Controls;
using NorbeTo.Services.Announcement;
using NorbeTo.Services.Ui;
using NorbeTo.ViewModels.Account.Payments;

namespace NorbeTo.Views.Pages.Account.Payments;

public partial class CustomerPortalSessionPage : WebViewSessionPage, INavigableView<CustomerPortalSessionViewModel>
{
    private const string StripePortalHost = "billing.stripe.com";
    private const string CancelStepPathEnding = "/cancel";

    private readonly IAnnouncementService _announcementService;
    private readonly UiState _uiState;

    // Keeps a second retention offer from opening while one is already shown.
    private bool _isCancellationPopupOpen;

    public CustomerPortalSessionPage(CustomerPortalSessionViewModel viewModel, IAnnouncementService announcementService, UiState uiState)
    {
        ViewModel = viewModel;
        DataContext = viewModel;
        _announcementService = announcementService;
        _uiState = uiState;

        InitializeComponent();
        InitializeWebView();
    }

    public CustomerPortalSessionViewModel ViewModel { get; }

    protected override Microsoft.Web.WebView2.Wpf.WebView2 WebView => webView;
    protected override IWebViewSessionViewModel SessionViewModel => ViewModel;

    public static bool IsCancelStep(Uri? url)
    {
        if (url == null || !string.Equals(url.Host, StripePortalHost, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // A trailing slash is trimmed first, so "/cancel/" and "/cancel" both match,
        // case-insensitively.
        return url.AbsolutePath.TrimEnd('/').EndsWith(CancelStepPathEnding, StringComparison.OrdinalIgnoreCase);
    }

    protected override void OnWebViewInitialized()
    {
        // The portal is a single-page app, so the cancel step may be reached without a
        // navigation event; source changes also cover history updates.
        WebView.CoreWebView2.SourceChanged += CoreWebView2_SourceChanged;
    }

    /// <summary>
    /// async void: any exception escaping this handler is not observed by a caller, and the finally
    /// block always restores the state.
    /// </summary>
    private async void CoreWebView2_SourceChanged(object? sender, CoreWebView2SourceChangedEventArgs e)
    {
        if (_isCancellationPopupOpen || !IsOnCancelStep())
        {
            return;
        }

        _isCancellationPopupOpen = true;
        // The previous visibility is kept so the finally block restores it rather than forcing the
        // WebView visible.
        var wasWebViewVisible = _uiState.IsWebViewVisible;

        try
        {
            // Hide the native WebView surface and let a render pass run,
            // so it does not stay drawn on top of the modal.
            _uiState.IsWebViewVisible = false;
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);

            // The offer load result and the page's IsLoaded state are both checked, because the
            // page may have unloaded while awaiting.
            if (!await ViewModel.LoadRetentionOfferAsync() || !IsLoaded)
            {
                return;
            }

            // The page may have left the cancel step while the offer was loading.
            if (!IsOnCancelStep())
            {
                return;
            }

            await ShowRetentionOfferAsync();
        }
        finally
        {
            _uiState.IsWebViewVisible = wasWebViewVisible;
            _isCancellationPopupOpen = false;
        }
    }

    private bool IsOnCancelStep()
    {
        // CoreWebView2.Source is a string, and a value that will not parse as an absolute URI
        // counts as not on the cancel step.
        return Uri.TryCreate(WebView.CoreWebView2.Source, UriKind.Absolute, out var url) && IsCancelStep(url);
    }

    private async Task ShowRetentionOfferAsync()
    {
        var offer = new ViewModels.Announcement.RetentionOfferPageDefinition(ViewModel.RetentionOfferFreeDays, ViewModel.RetentionOfferEngineNames);
        await _announcementService.ShowAndWaitAsync(offer);

        // A declined or dismissed offer leaves the user on the portal's cancel step.
        if (!offer.Accepted)
        {
            return;
        }

        await ViewModel.AcceptRetentionOfferAsync();

        // Accepting is awaited, so the page may have unloaded before NavigateBack would run.
        if (!IsLoaded)
        {
            return;
        }

        // Leave the portal instead of continuing to the cancellation form.
        ViewModel.NavigateBack();
    }
}
