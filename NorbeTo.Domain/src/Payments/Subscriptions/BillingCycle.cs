// ReSharper disable once CheckNamespace

namespace NorbeTo.Domain.Payments.Subscriptions;

/// <summary>
/// Monthly is 0, the default value.
/// </summary>
public enum BillingCycle
{
    Monthly,
    Yearly
}
