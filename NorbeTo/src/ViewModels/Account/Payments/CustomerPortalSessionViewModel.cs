using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using NorbeTo.Core.Payments;
using NorbeTo.Core.Payments.Customers;
using NorbeTo.Core.Payments.Models;
using NorbeTo.Extensions;
using NorbeTo.Messages;
using Wpf.Ui;

namespace NorbeTo.ViewModels.Account.Payments;

public partial class CustomerPortalSessionViewModel : ObservableObject, IWebViewSessionViewModel
{
    private readonly IPaymentService _paymentService;
    private readonly INavigationService _navigationService;
    private readonly IThemeService _themeService;

    [ObservableProperty]
    private string? _url;

    /// <summary>How long the retention offer lookup may take before the portal opens without it.</summary>
    internal TimeSpan RetentionOfferWaitLimit { get; set; } = TimeSpan.FromSeconds(5);

    [ObservableProperty]
    private bool _isCheckingRetentionOffer;

    /// <summary>
    /// Starts as an empty offer so the availability checks read as unavailable before any lookup.
    /// </summary>
    private RetentionOfferDto _retentionOffer = new();

    public CustomerPortalSessionViewModel(IPaymentService paymentService, INavigationService navigationService, IThemeService themeService)
    {
        _paymentService = paymentService;
        _navigationService = navigationService;
        _themeService = themeService;
    }

    public async Task LoadSessionUrlAsync()
    {
        var result = await _paymentService.GetCustomerPortalUrl();
        if (result.Succeeded)
        {
            Url = result.Value!.Url;
        }
        else
        {
            NavigateBack();
            result.SendErrorNotificationMessage();
        }
    }

    public void NavigateBack()
    {
        _navigationService.GoBack();
    }

    /// <summary>
    /// Looks up the retention offer, waiting at most <see cref="RetentionOfferWaitLimit"/>. Returns true when
    /// it is available with free days and free engines; otherwise the portal opens unchanged.
    /// </summary>
    public async Task<bool> LoadRetentionOfferAsync()
    {
        // The flag is cleared in finally so the busy indicator stops even if the lookup throws.
        IsCheckingRetentionOffer = true;
        try
        {
            _retentionOffer = await RequestRetentionOfferAsync();
        }
        finally
        {
            IsCheckingRetentionOffer = false;
        }

        return IsRetentionOfferAvailable;
    }

    private async Task<RetentionOfferDto> RequestRetentionOfferAsync()
    {
        // The token source cancels itself after the wait limit, ending the lookup if the service
        // honours the token.
        using var waitLimit = new CancellationTokenSource(RetentionOfferWaitLimit);
        try
        {
            var result = await _paymentService.GetRetentionOffer(waitLimit.Token);
            // A failed result or missing value is treated the same as no offer, so the portal
            // opens unchanged.
            return result.Succeeded && result.Value is { } offer ? offer : new RetentionOfferDto();
        }
        catch (OperationCanceledException)
        {
            // the lookup ran past its wait; leave without the offer (the next open retries fresh)
            return new RetentionOfferDto();
        }
    }

    /// <summary>
    /// The offer counts only when it is flagged available, gives at least one free day and names at
    /// least one free engine.
    /// </summary>
    public bool IsRetentionOfferAvailable => _retentionOffer is { IsAvailable: true, FreeDays: > 0 } && RetentionOfferEngineNames.Count > 0;

    public int RetentionOfferFreeDays => _retentionOffer.FreeDays;

    public IReadOnlyList<string> RetentionOfferEngineNames => FreeEngineNames(_retentionOffer.Engines);

    /// <summary>
    /// Accepts the retention offer. On success the model list reloads so the engines free until the returned
    /// end. On failure it raises the error notification and returns false.
    /// </summary>
    public async Task<bool> AcceptRetentionOfferAsync()
    {
        var result = await _paymentService.AcceptRetentionOffer();
        if (!result.Succeeded)
        {
            result.SendErrorNotificationMessage();
            return false;
        }

        // The end date is shown in local time as day and month only, eg "07 Sep".
        var freeUntil = result.Value!.FreeUntil.ToLocalTime().ToString("dd MMM", CultureInfo.InvariantCulture);
        var engineNames = EngineNames.From(FreeEngineNames(result.Value.Engines));
        var verb = engineNames.IsPlural ? "are" : "is";
        SnackNotification.Success($"{engineNames.Text} {verb} free until {freeUntil}", "Success").Send();
        // The message asks listeners to reload the engine list so the newly free engines show as
        // free.
        WeakReferenceMessenger.Default.Send(new EngineListReloadRequestedMessage());
        return true;
    }

    /// <summary>
    /// Only engines flagged free are named; other offered engines are left out of the counts and
    /// copy.
    /// </summary>
    private static IReadOnlyList<string> FreeEngineNames(IEnumerable<OfferedEngineDto> engines) =>
        engines.Where(engine => engine.IsFree).Select(engine => engine.Name).ToList();

    public void Cleanup()
    {
        Url = "about:blank";
    }
}
