using NorbeTo.Domain.Payments.Subscriptions;

namespace NorbeTo.Core.Payments.Models;

public record CreateSubscriptionCheckoutSessionRequest(Guid PlanId, BillingCycle BillingCycle, string AppTheme);

public record CreateCreditsCheckoutSession(CreditsBundle CreditsBundle, string AppTheme);

public record CreateOrganizationCreditsCheckoutSessionRequest(Guid OrganizationId, CreditsBundle CreditsBundle, string AppTheme);

public class CreateCheckoutSessionResult
{
    public string CheckoutUrl { get; init; } = string.Empty;
}

public class CreateCustomerPortalSessionResult
{
    public string Url { get; init; } = string.Empty;
}

public class ChangeSubscriptionPlanRequest
{
    public Guid PlanId { get; init; }
    /// <summary>
    /// Sent as text, while the checkout session requests use the BillingCycle enum.
    /// </summary>
    public string BillingCycle { get; init; } = string.Empty;
}
