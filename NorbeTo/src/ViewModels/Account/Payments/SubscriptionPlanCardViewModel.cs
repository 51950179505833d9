/*
 * Presents one subscription plan as a card: it picks price and features for monthly or yearly
 * billing and decides which button to show and what it says. The plan, the customer (which may be
 * null) and the billing flag are fixed at construction, and every property is computed from them
 * on each read. The generated SelectCommand hands the plan to the callback supplied by the owner.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorbeTo.Core.Payments.Customers;
using NorbeTo.Core.Payments.Subscriptions;
using NorbeTo.Domain.Payments.Subscriptions;
using System.Collections.Generic;
using System.Linq;
namespace NorbeTo.ViewModels.Account.Payments;

public partial class SubscriptionPlanCardViewModel : ObservableObject
    {
     private readonly CustomerDto _customer;
     private readonly bool _isYearlyBilling;
     private readonly Action<SubscriptionPlanDto> _onSelect;
     public SubscriptionPlanCardViewModel(
         SubscriptionPlanDto plan,
         CustomerDto customer,
         bool isYearlyBilling,
         Action<SubscriptionPlanDto> onSelect)
     {
         Plan = plan ?? throw new ArgumentNullException(nameof(plan));
         _customer = customer;
         _isYearlyBilling = isYearlyBilling;
         _onSelect = onSelect ?? throw new ArgumentNullException(nameof(onSelect));
     }
     public SubscriptionPlanDto Plan { get; }
     public double Price => _isYearlyBilling ? Plan.Yearly.Price : Plan.Monthly.Price;
     public IReadOnlyList<string> Features => _isYearlyBilling ? Plan.Yearly.Features : Plan.Monthly.Features;
     public string BillingPeriodSuffix => _isYearlyBilling ? " / year" : " / month";
     /// <summary>
     /// A customer counts as subscribed when CanActivateSubscription returns false. A null customer
     /// yields null, which is not equal to false, so it is treated as not subscribed.
     /// </summary>
     private bool IsSubscribed => _customer?.CanActivateSubscription() == false;
     private SubscriptionDto CurrentSubscription => IsSubscribed ? _customer.Subscription : null;
     private bool IsSamePlan => CurrentSubscription is not null && Plan.PlanId == CurrentSubscription.PlanId;
     /// <summary>
     /// Needs both the same PlanId and the same billing cycle. For example, a customer on plan X
     /// monthly who views the yearly tab sees IsSamePlan true but IsCurrentPlan false.
     /// </summary>
     public bool IsCurrentPlan => IsSamePlan &&
                                  CurrentSubscription.BillingCycle == (_isYearlyBilling ? BillingCycle.Yearly : BillingCycle.Monthly);
     /// <summary>
     /// A trial is offered only in the monthly view, and only when the eligibility service allows
     /// it for this customer and plan.
     /// </summary>
     public bool ShowTrialButton =>
         SubscriptionEligibilityService.CanActivateTrial(_customer, Plan) && !_isYearlyBilling;
     public string TrialOfferText
     {
         get
         {
             // Only free trial engines are named. If none are free, the text falls back to the
             // credits-only offer.
             EngineNames names = EngineNames.From(Plan.TrialEngines.Where(engine => engine.IsFree).Select(engine => engine.Name));
return string.IsNullOrEmpty(names.Text)
                        ? $"Free Trial: {Plan.TrialCredits} Free Credits"
                        : $"Free Trial: Unlimited {names.Text} + {Plan.TrialCredits} Free Credits";
         }
     }
     /// <summary>
     /// The current plan's card and any card offering a trial show no action button.
     /// </summary>
     public bool ShowActionButton => !IsCurrentPlan && !ShowTrialButton;
     public string ActionLabel
     {
         get
         {
             // Checked in order: not subscribed gives "Get", then the same plan on the other cycle
             // gives "Switch to yearly X", and any other plan gives "Change to".
             if (!IsSubscribed)
             {
                 return "Get " + Plan.PlanName;
             }
             if (IsSamePlan)
             {
                 var billingPeriod = _isYearlyBilling ? "yearly" : "monthly";
                 return "Switch to " + billingPeriod + " " + Plan.PlanName;
             }
             return "Change to " + Plan.PlanName;
         }
     }
     [RelayCommand]
     private void Select()
     {
         _onSelect(Plan);
     }
 }
