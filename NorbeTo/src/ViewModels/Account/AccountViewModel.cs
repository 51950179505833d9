/*
 * Backs the account page by mirroring the customer held by SharedViewModel, loading the
 * subscription plan and credit pack catalogs, and deriving plan cards, billing warnings and trial
 * text from them. The shared view model's Customer changes are forwarded as change notifications
 * for every customer-derived property, and changes to the engine collection refresh the offer
 * banners. Plan selections and credit purchases either open the checkout page, configured here
 * with a callback that refreshes the shared customer, or open the plan change page. Activation,
 * cancellation and revocation each ask for confirmation, call the payment service and then refresh
 * the shared customer.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorbeTo.Core;
using NorbeTo.Core.Payments;
using NorbeTo.Core.Payments.CreditPacks;
using NorbeTo.Core.Payments.Customers;
using NorbeTo.Core.Payments.Subscriptions;
using NorbeTo.Core.Services;
using NorbeTo.Domain.Payments.Subscriptions;
using NorbeTo.Extensions;
using NorbeTo.Services;
using NorbeTo.Services.SignOut;
using NorbeTo.ViewModels.Account.Payments;
using NorbeTo.ViewModels.Renderer;
using NorbeTo.Views.Pages;
using NorbeTo.Views.Pages.Account;
using NorbeTo.Views.Pages.Account.Payments;
using Wpf.Ui;
using Wpf.Ui.Abstractions;
using Wpf.Ui.Controls;

namespace NorbeTo.ViewModels.Account;

public partial class AccountViewModel : ViewModelBase
{
    /// <summary>
    /// Gates Load so that once it is true, later calls only refresh the customer. It is set only
    /// after both catalogs load, so a failed load is retried in full next time.
    /// </summary>
    [ObservableProperty] private bool _isLoaded = false;
    /// <summary>
    /// Reset in Load's finally block, so it clears even when a fetch fails or throws.
    /// </summary>
    [ObservableProperty] private bool _isLoading = false;

    private readonly INavigationService _navigationService;
    private readonly INavigationViewPageProvider _pageService;
    private readonly IWindowService _windowService;
    private readonly SessionSignOutService _sessionSignOut;
    private readonly IPaymentService _paymentService;
    private readonly IContentDialogManager _dialogManager;
    private readonly SharedViewModel _sharedViewModel;
    private readonly EnginesViewModel _enginesViewModel;

    public AccountViewModel(
        SharedViewModel sharedViewModel,
        SessionSignOutService sessionSignOut,
        INavigationService navigationService,
        INavigationViewPageProvider pageService,
        IWindowService windowService,
        IPaymentService paymentService,
        IContentDialogManager dialogManager,
        EnginesViewModel enginesViewModel)
    {
        _sharedViewModel = sharedViewModel;
        // The derived properties below have no backing fields and raise nothing themselves, so a
        // change to the shared Customer has to be re-announced here under each name that reads it;
        // other shared properties are ignored.
        _sharedViewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(SharedViewModel.Customer))
            {
                return;
            }

            OnPropertyChanged(nameof(Customer)); // I need to call it to refresh any data that is relies on Customer.
            OnPropertyChanged(nameof(CancellationWarning));
            OnPropertyChanged(nameof(PendingDowngradeWarning));
            OnPropertyChanged(nameof(HasBillingWarning));
            OnPropertyChanged(nameof(IsOnTrial));
            OnPropertyChanged(nameof(TrialActivationMessage));
            OnPropertyChanged(nameof(CanCancelSubscription));
            OnPropertyChanged(nameof(CanManageSubscription));
            // Listed because each card is built with the current Customer.
            OnPropertyChanged(nameof(PlanCards));
        };

        _enginesViewModel = enginesViewModel ?? throw new ArgumentNullException(nameof(enginesViewModel));
        // EngineOfferBanners is recomputed on every read, so any add, remove or reset of Engines
        // only needs to re-raise its name.
        _enginesViewModel.Engines.CollectionChanged += (_, _) => OnPropertyChanged(nameof(EngineOfferBanners));

        _sessionSignOut = sessionSignOut ?? throw new ArgumentNullException(nameof(sessionSignOut));
        _navigationService = navigationService ?? throw new ArgumentNullException(nameof(navigationService));
        _pageService = pageService ?? throw new ArgumentNullException(nameof(pageService));
        _windowService = windowService ?? throw new ArgumentNullException(nameof(windowService));
        _paymentService = paymentService ?? throw new ArgumentNullException(nameof(paymentService));
        _dialogManager = dialogManager ?? throw new ArgumentNullException(nameof(dialogManager));
    }

    /// <summary>
    /// Leaves every dependency unset and hooks no events.
    /// </summary>
    public AccountViewModel()
    {

    }

    /// <summary>
    /// Assigning a new catalog re-raises PlanCards so the cards are rebuilt.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PlanCards))]
    private List<SubscriptionPlanDto>? _subscriptionDescriptors;

    [ObservableProperty] private List<CreditPackDto>? _creditPacks;

    /// <summary>
    /// Flipping the toggle re-raises PlanCards so every card is rebuilt with the new cycle.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PlanCards))]
    private bool _isYearlyBilling;

    /// <summary>
    /// Inline toggle on the Credits card — starts collapsed. Local view state, not persisted.
    /// </summary>
    [ObservableProperty] private bool _addCreditsExpanded;

    /// <summary>
    /// Collapsed again by BeginCheckoutSession whenever a checkout starts.
    /// </summary>
    [ObservableProperty] private bool _chooseSubscriptionExpanded;

    [RelayCommand]
    public void ToggleAddCredits() => AddCreditsExpanded = !AddCreditsExpanded;

    [RelayCommand]
    public void ToggleChooseSubscriptionView() => ChooseSubscriptionExpanded = !ChooseSubscriptionExpanded;

    [RelayCommand]
    public void PurchaseCredits(CreditsBundle bundle)
    {
        // Credit purchases go through the same checkout path as new subscriptions.
        BeginCheckoutSession(s => s.ForCreditPurchase(bundle));
    }

    /// <summary>
    /// Routes a plan selection through the checkout session flow, or to a plan change
    /// when the customer cannot activate a new subscription.
    /// </summary>
    private void SelectPlan(SubscriptionPlanDto plan)
    {
        // A null Customer counts as able to activate and goes to checkout; only a loaded customer
        // who cannot activate is sent to the plan change page.
        if (Customer is not null && !Customer.CanActivateSubscription())
        {
            ChangeSubscriptionPlan(plan);
            return;
        }

        BeginCheckoutSession(s => s.ForSubscription(plan, IsYearlyBilling));
    }

    private void ChangeSubscriptionPlan(SubscriptionPlanDto plan)
    {
        // The cycle comes from the on-screen toggle at the moment of selection, not from the
        // customer's current subscription.
        var billingCycle = IsYearlyBilling ? BillingCycle.Yearly : BillingCycle.Monthly;
        // Built fresh for each selection and handed to navigation, unlike the checkout page, which
        // is fetched from the page provider.
        var viewModel = new ChangeSubscriptionPlanViewModel(plan.PlanId, billingCycle, _paymentService, _navigationService);

        _navigationService.NavigateWithHierarchy(typeof(ChangeSubscriptionPlanPage), viewModel);
    }

    /// <summary>
    /// A new list is built on every read, so cards are not reused across notifications; for three
    /// plans this yields three cards, each holding SelectPlan as its selection callback.
    /// </summary>
    public IReadOnlyList<SubscriptionPlanCardViewModel> PlanCards =>
        SubscriptionDescriptors is null
            ? Array.Empty<SubscriptionPlanCardViewModel>()
            : SubscriptionDescriptors
                .Select(plan => new SubscriptionPlanCardViewModel(
                    plan,
                    Customer,
                    IsYearlyBilling,
                    SelectPlan))
                .ToList();

    public CustomerDto? Customer => _sharedViewModel.Customer;

    public string? CancellationWarning
    {
        get
        {
            // Without a customer or subscription there is nothing to warn about.
            if (Customer?.Subscription is null)
            {
                return null;
            }

            // PendingCancellation and Cancelled share one message built from RenewalDate,
            // formatted as day, short month and year.
            if (Customer.Subscription.Status is SubscriptionStatus.PendingCancellation or SubscriptionStatus.Cancelled)
            {
                return
                    $"You've cancelled your subscription but you still will have an access to your subscription until the end of your billing cycle, which ends on {Customer.Subscription.RenewalDate:dd MMM, yyyy}";
            }

            return null;
        }
    }

    public string? PendingDowngradeWarning
    {
        get
        {
            // Null when there is no customer, no subscription or no scheduled downgrade.
            BillingPeriodDowngradeDto? downgrade = Customer?.Subscription?.PendingBillingPeriodDowngrade;
            if (downgrade is null)
            {
                return null;
            }

            return $"Billing period will be changed to {downgrade.To} at {downgrade.ScheduledAt:dd MMM, yyyy}";
        }
    }

    /// <summary>
    /// True when either warning has text, so one flag covers both.
    /// </summary>
    public bool HasBillingWarning => !string.IsNullOrEmpty(CancellationWarning) || !string.IsNullOrEmpty(PendingDowngradeWarning);

    /// <summary>
    /// The or-pattern applies to Status alone, and the &amp;&amp; null check runs first, so Status
    /// is only read when a subscription exists; the result is true just for Active or Trialing.
    /// </summary>
    public bool CanCancelSubscription => Customer?.Subscription is not null && Customer.Subscription.Status is SubscriptionStatus.Active or SubscriptionStatus.Trialing;

    public bool IsOnTrial => Customer?.Subscription?.Status == SubscriptionStatus.Trialing;

    /// <summary>
    /// The null-forgiving operators hold because IsOnTrial is only true when both Customer and
    /// Subscription are present.
    /// </summary>
    public string? TrialActivationMessage => IsOnTrial
        ? $"You're on a free trial that ends on {Customer!.Subscription!.RenewalDate:dd MMM, yyyy}. Activate now to end the trial early, " +
          "start your paid subscription immediately and you'll receive your full plan credits."
        : null;

    /// <summary>
    /// Rebuilt on each read with the current UTC time and local time zone, so banner timing
    /// reflects when the binding last re-read it.
    /// </summary>
    public IReadOnlyList<EngineOfferBannerViewModel> EngineOfferBanners =>
        EngineOfferBannerViewModel.CreateAll(_enginesViewModel.Engines, DateTime.UtcNow, TimeZoneInfo.Local);

    /// <summary>
    /// Constant, so the notification raised on customer change never alters it.
    /// </summary>
    public bool CanManageSubscription => true;

    /// <summary>
    /// Loads the current customer's payment state and the subscription/credit catalogs.
    /// </summary>
    public async Task Load()
    {
        IsLoading = true;
        try
        {
            // On later loads the catalogs and the billing toggle are kept; only the customer is
            // refreshed.
            if (IsLoaded)
            {
                await _sharedViewModel.RefreshCustomerInfo();
                return;
            }

            await _sharedViewModel.Load();
            // Runs only on the first load, so a toggle the user flips later survives refreshes; no
            // subscription or a monthly one leaves it false.
            IsYearlyBilling = Customer?.Subscription?.BillingCycle is BillingCycle.Yearly;

            // Task.Run moves the service call off the calling thread; the token comes from the
            // base class's CancellationTokenSource.
            Result<IReadOnlyCollection<SubscriptionPlanDto>> plansResult = await Task.Run(async () =>
                await _paymentService.GetSubscriptionPlans(CancellationTokenSource.Token));

            // On failure the error is shown and credit packs are not fetched; IsLoaded stays
            // false.
            if (!plansResult.Succeeded)
            {
                plansResult.SendErrorNotificationMessage();
                return;
            }

            // This assignment re-raises PlanCards through the attribute on the field.
            SubscriptionDescriptors = plansResult.Value.ToList();

            Result<IReadOnlyCollection<CreditPackDto>> packsResult = await Task.Run(async () =>
                await _paymentService.GetCreditPacks(hideLargePacks: true, CancellationTokenSource.Token));

            // Plans are already set at this point, but with IsLoaded still false the next Load
            // fetches both catalogs again.
            if (!packsResult.Succeeded)
            {
                packsResult.SendErrorNotificationMessage();
                return;
            }

            CreditPacks = packsResult.Value.ToList();

            IsLoaded = true;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public void ManageSubscription()
    {
        _navigationService.NavigateWithHierarchy(typeof(CustomerPortalSessionPage));
    }

    [RelayCommand]
    public void TryEngineOffer()
    {
        _navigationService.Navigate(typeof(RendererPage));
    }

    [RelayCommand]
    public async Task ActivateSubscription()
    {
        // Only the primary button continues; any other result, including closing the dialog,
        // returns with no call.
        ContentDialogResult result = await _dialogManager.ShowAsync(DialogKey.ConfirmationWithBullets,
            new ContentDialogManager.ConfirmationWithBulletsData(
                "Activate subscription",
                "Activating now takes effect immediately:",
                new[]
                {
                    new ContentDialogManager.ConfirmationBullet(SymbolRegular.CalendarClock24,
                        "Your free trial ends right away."),
                    new ContentDialogManager.ConfirmationBullet(SymbolRegular.Card24,
                        "Your saved card is charged for the current billing period."),
                    new ContentDialogManager.ConfirmationBullet(SymbolRegular.Sparkle24,
                        "Your full plan credits are added.")
                },
                SymbolRegular.Play24,
                "Activate now",
                "Cancel",
                ContentDialogButton.Primary));

        if (result != ContentDialogResult.Primary)
        {
            return;
        }

        var activationResult = await _paymentService.ActivateSubscription();
        if (!activationResult.Succeeded)
        {
            activationResult.SendErrorNotificationMessage();
            return;
        }

        SnackNotification.Success("Your subscription is activating and will be live shortly", "Success").Send();
        // Refreshing the shared customer triggers the forwarded notifications, so trial and
        // warning text update without further calls here.
        await _sharedViewModel.RefreshCustomerInfo();
    }

    [RelayCommand]
    public async Task CancelSubscription()
    {
        // The default button is Close ("Keep plan"), so pressing Enter keeps the plan; only
        // Primary confirms.
        var confirmation = await _dialogManager.ShowAsync(DialogKey.ConfirmationWithIcon,
            new ContentDialogManager.ConfirmationWithIconData(
                "Cancel subscription",
                "Are you sure you want to cancel your current subscription?",
                SymbolRegular.SlashCircle24,
                "Cancel subscription",
                "Keep plan",
                ContentDialogButton.Close));

        if (confirmation != ContentDialogResult.Primary)
        {
            return;
        }

        Result cancellationResult = await _paymentService.CancelSubscription();
        if (!cancellationResult.Succeeded)
        {
            cancellationResult.SendErrorNotificationMessage();
            return;
        }

        // Success text matches the pending-cancellation state that CancellationWarning then shows
        // after the refresh.
        SnackNotification.Success("Your subscription will be cancelled at the end of billing period", "Success").Send();
        await _sharedViewModel.RefreshCustomerInfo();
    }

    [RelayCommand]
    public async Task RevokeSubscriptionCancellation()
    {
        ContentDialogResult result = await _dialogManager.ShowAsync(DialogKey.ConfirmationWithIcon,
            new ContentDialogManager.ConfirmationWithIconData(
                "Keep your subscription",
                "Do you want to revoke your cancellation and continue using our services?",
                SymbolRegular.ArrowClockwise24,
                "Keep subscription",
                "Cancel",
                ContentDialogButton.Primary));

        if (result != ContentDialogResult.Primary)
        {
            return;
        }

        // Like the other commands, a failed result only shows a notification and skips the
        // refresh.
        Result cancellationResult = await _paymentService.RevokeSubscriptionCancellation();
        if (!cancellationResult.Succeeded)
        {
            cancellationResult.SendErrorNotificationMessage();
            return;
        }

        SnackNotification.Success("Your subscription will not be cancelled", "Success").Send();
        await _sharedViewModel.RefreshCustomerInfo();
    }

    [RelayCommand]
    public void NavigateNoHierarchy(Type pageType)
    {
        // Plain Navigate, unlike NavigateTo below, which uses NavigateWithHierarchy.
        _navigationService.Navigate(pageType);
    }

    [RelayCommand]
    public void NavigateTo(Type pageType)
    {
        _navigationService.NavigateWithHierarchy(pageType);
    }

    [RelayCommand]
    public Task SignOut()
    {
        // Both flags are passed as true; their meaning sits in SessionSignOutService.
        return _sessionSignOut.SignOut(true, true);
    }

    private void BeginCheckoutSession(Action<CheckoutSessionViewModel> configure)
    {
        // Collapsed before leaving so the chooser is closed when the page is seen again.
        ChooseSubscriptionExpanded = false;

        CheckoutSessionPage page = _pageService.GetPage<CheckoutSessionPage>();
        // The caller's setup runs on the page's view model before navigation, choosing
        // subscription or credit purchase.
        configure(page.ViewModel);
        // Assigned after configure, so it replaces any completion callback configure may have set.
        page.ViewModel.CheckoutSessionCompleteCallback = _sharedViewModel.RefreshCustomerInfo;

        _navigationService.NavigateWithHierarchy(typeof(CheckoutSessionPage));
    }
}
