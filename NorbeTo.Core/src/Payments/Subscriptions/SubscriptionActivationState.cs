/*
 * What can be activated: nothing, a trial, or a subscription.
 */
namespace NorbeTo.Core.Payments.Subscriptions;

public enum SubscriptionActivationState
{
    Unavailable,
    TrialAvailable,
    SubscriptionAvailable
}
