namespace NorbeTo.Core.Payments.Customers;

/// <summary>
/// The signed-in customer as the server returns it from api/customer.
/// </summary>
public class CustomerDto
{
    /// <summary>
    /// Settable: a realtime balance update replaces it in place.
    /// </summary>
    public decimal CreditsBalance { get; set; }

    /// <summary>
    /// Null when the customer has never subscribed.
    /// </summary>
    public SubscriptionDto? Subscription { get; init; }

    /// <summary>
    /// A customer can start a subscription (or trial) unless a valid one is already running.
    /// </summary>
    public bool CanActivateSubscription() => Subscription is not { HasValidSubscription: true };
}
