using NorbeTo.Domain.Payments.Subscriptions;

namespace NorbeTo.Core.Payments.Customers;

public class SubscriptionDto
{
    public SubscriptionStatus Status { get; init; }
    public Guid PlanId { get; init; }
    public BillingCycle BillingCycle { get; init; }

    /// <summary>
    /// The end of the current billing period (or of the trial).
    /// </summary>
    public DateTime RenewalDate { get; init; }

    /// <summary>
    /// A switch to another billing period that takes effect at the end of the current one.
    /// </summary>
    public BillingPeriodDowngradeDto? PendingBillingPeriodDowngrade { get; init; }

    /// <summary>
    /// True while the subscription gives access: active, on trial, or cancelled but not yet
    /// ended. A subscription waiting for payment does not.
    /// </summary>
    public bool HasValidSubscription => Status is SubscriptionStatus.Active
        or SubscriptionStatus.Trialing
        or SubscriptionStatus.PendingCancellation
        or SubscriptionStatus.PendingTrialCancellation;
}

public class BillingPeriodDowngradeDto
{
    public BillingCycle To { get; init; }
    public DateTime ScheduledAt { get; init; }
}
