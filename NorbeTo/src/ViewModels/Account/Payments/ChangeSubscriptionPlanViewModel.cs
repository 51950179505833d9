/*
 * Opens a hosted portal page that moves the current subscription to the plan and billing cycle
 * given at construction. LoadSessionUrlAsync asks the payment service for the page address and
 * exposes it through Url, which starts as "about:blank" and is set back to it by Cleanup. A failed
 * request navigates back and then raises the error notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using NorbeTo.Core.Payments;
using NorbeTo.Domain.Payments.Subscriptions;
using NorbeTo.Extensions;
using Wpf.Ui;

namespace NorbeTo.ViewModels.Account.Payments;

public partial class ChangeSubscriptionPlanViewModel : ObservableObject, IWebViewSessionViewModel
{
    /// <summary>
    /// Plan and cycle are fixed when the instance is built, so each instance serves one requested
    /// change.
    /// </summary>
    private readonly Guid _planId;
    private readonly BillingCycle _billingCycle;
    private readonly IPaymentService _paymentService;
    private readonly INavigationService _navigationService;

    [ObservableProperty]
    private string _url = "about:blank";

    public ChangeSubscriptionPlanViewModel(Guid planId, BillingCycle billingCycle, IPaymentService paymentService, INavigationService navigationService)
    {

        _planId = planId;
        _billingCycle = billingCycle;
        _paymentService = paymentService ?? throw new ArgumentNullException(nameof(paymentService));
        _navigationService = navigationService ?? throw new ArgumentNullException(nameof(navigationService));
    }

    public async Task LoadSessionUrlAsync()
    {
        var result = await _paymentService.GetSubscriptionUpdatePortalUrl(_planId, _billingCycle);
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

    public void Cleanup()
    {
        Url = "about:blank";
    }
}
