/*
 * Drives a hosted checkout page for one purchase at a time. A caller first configures the instance
 * with ForSubscription, ForCreditPurchase or ForOrganizationCredits, which record the checkout
 * kind and the fields that kind needs. LoadSessionUrlAsync then requests a checkout address
 * matching that kind, passing the current app theme as text, and exposes it through Url. A failed
 * request navigates back before raising the error notification. Cleanup clears every configured
 * field, so the same instance can be configured again.
 */
using System.Web;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using NorbeTo.Core;
using NorbeTo.Core.Payments;
using NorbeTo.Core.Payments.Models;
using NorbeTo.Core.Payments.Subscriptions;
using NorbeTo.Domain.Payments.Subscriptions;
using NorbeTo.Extensions;
using Wpf.Ui;
using Wpf.Ui.Appearance;

namespace NorbeTo.ViewModels.Account.Payments;

public partial class CheckoutSessionViewModel : ObservableObject, IWebViewSessionViewModel
{
    private readonly IPaymentService _paymentService;
    private readonly INavigationService _navigationService;
    private readonly IThemeService _themeService;
    private readonly ILogger<CheckoutSessionViewModel> _logger;
    /// <summary>
    /// Null means the page is unconfigured. LoadSessionUrlAsync throws until a For method sets
    /// this, and ForSubscription and ForCreditPurchase throw while it is set.
    /// </summary>
    private CheckoutType? _checkoutType;
    private Guid? _organizationId;

    [ObservableProperty]
    private string? _url;

    private CreditsBundle? _product;
    private SubscriptionPlanDto? _subscriptionPlan;

    public CheckoutSessionViewModel(INavigationService navigationService, IThemeService themeService, IPaymentService paymentService, ILogger<CheckoutSessionViewModel> logger)
    {
        _navigationService = navigationService ?? throw new ArgumentNullException(nameof(navigationService));
        _themeService = themeService ?? throw new ArgumentNullException(nameof(themeService));
        _paymentService = paymentService ?? throw new ArgumentNullException(nameof(paymentService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// This is null outside a subscription checkout. A null value is read as monthly when the
    /// session is requested.
    /// </summary>
    public bool? IsBilledYearly { get; private set; }

    public Func<Task>? CheckoutSessionCompleteCallback { get; set; }

    public void ForSubscription(SubscriptionPlanDto subscriptionPlan, bool isBilledYearly)
    {
        ArgumentNullException.ThrowIfNull(subscriptionPlan);
        // Configuring twice without Cleanup in between is rejected, so one checkout kind cannot
        // quietly overwrite another.
        if (_checkoutType != null)
        {
            throw new InvalidOperationException("Checkout page is already configured");
        }

        _checkoutType = CheckoutType.Subscription;
        _subscriptionPlan = subscriptionPlan;
        IsBilledYearly = isBilledYearly;

        // reset other props
        _product = null;
        _organizationId = null;

        _logger.LogInformation("Checout configured for {type}", _checkoutType);
    }

    public void ForOrganizationCredits(Guid organizationId, CreditsBundle creditPack)
    {
        _checkoutType = CheckoutType.OrganizationCredits;
        _product = creditPack;
        _organizationId = organizationId;
    }

    public void ForCreditPurchase(CreditsBundle creditPack)
    {
        if (_checkoutType != null)
        {
            throw new InvalidOperationException("Checkout page is already configured");
        }

        _product = creditPack;
        _checkoutType = CheckoutType.Credits;
    }

    public async Task LoadSessionUrlAsync()
    {
        if (_checkoutType == null)
        {
            throw new InvalidOperationException("Checkout page is not configured");
        }

        // The current theme is sent as its enum name with every checkout request, whatever the
        // kind.
        var theme = _themeService.GetTheme().ToString();

        Result<CreateCheckoutSessionResult> result;
        switch (_checkoutType.Value)
        {
            case CheckoutType.Subscription:
                // Guards the field this kind needs, so a configure call that left it null fails
                // here rather than inside the payment service.
                ArgumentNullException.ThrowIfNull(_subscriptionPlan);
                // For example, true gives Yearly, while false or null both give Monthly.
                var billingCycle = IsBilledYearly.GetValueOrDefault() ? BillingCycle.Yearly : BillingCycle.Monthly;
                result = await _paymentService.GetSubscriptionCheckoutUrl(theme, _subscriptionPlan.PlanId, billingCycle);
                break;
            case CheckoutType.Credits:
                ArgumentNullException.ThrowIfNull(_product);
                result = await _paymentService.GetCreditsCheckoutUrl(theme, _product.Value);
                break;
            case CheckoutType.OrganizationCredits:
                ArgumentNullException.ThrowIfNull(_product);
                ArgumentNullException.ThrowIfNull(_organizationId);
                result = await _paymentService.GetOrganizationCreditsCheckoutUrl(theme, _organizationId.Value, _product.Value);
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        if (result.Succeeded)
        {
            Url = result.Value!.CheckoutUrl;
        }
        else
        {
            // On failure the page is left before the error is raised, and Url keeps its previous
            // value.
            NavigateBack();
            result.SendErrorNotificationMessage();
        }
    }

    public void NavigateBack()
    {
        _navigationService.GoBack();
    }

    public void Cleanup()
    {
        // Resetting _checkoutType to null is what lets the next For call pass its
        // already-configured check.
        _product = null;
        _checkoutType = null;
        _organizationId = null;
        _subscriptionPlan = null;
        IsBilledYearly = null;
        CheckoutSessionCompleteCallback = null;
        Url = "about:blank";
    }
}
