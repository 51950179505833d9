/*
 * Subscription states numbered by order; three members carry Description attributes with readable
 * text, and the rest have none.
 */
using System.ComponentModel;

namespace NorbeTo.Domain.Payments.Subscriptions;

public enum SubscriptionStatus
{
    Inactive,
    Trialing,
    Active,
    [Description("Waiting for payment")]
    PastDue,
    Unpaid,
    Cancelled,
    [Description("Pending cancellation")]
    PendingCancellation,
    [Description("Pending trial cancellation")]
    PendingTrialCancellation
}
