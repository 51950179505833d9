/*
 * Maps payment, subscription and credit-pack operations onto fixed server routes, and each method
 * makes exactly one call to the base class helper with an HTTP verb, a relative path, an optional
 * request body and the caller's cancellation token. Methods that expect data pass the DTO type to
 * SendAsync<T>. Those that only report success or failure use the non-generic SendAsync and return
 * a plain Result. The class keeps no fields of its own.
 */
using Microsoft.Extensions.Logging;
using NorbeTo.Core.Payments.Customers;
using NorbeTo.Core.Payments.CreditPacks;
using NorbeTo.Core.Payments.Models;
using NorbeTo.Core.Payments.Subscriptions;

namespace NorbeTo.Core.ExternalClients.Server.Payment;

/// <summary>
/// Payment calls share the Server named client, so they use the same base address and handlers as
/// ServerHttpClient.
/// </summary>
public class PaymentHttpClient : HttpClientBase
{
    /// <summary>
    /// The client name is fixed here and only the factories are injected, so callers cannot point
    /// this class at a different named client.
    /// </summary>
    public PaymentHttpClient(ILoggerFactory loggerFactory, IHttpClientFactory httpClientFactory) : base(loggerFactory, httpClientFactory, HttpClientNames.Server)
    {
    }

    public Task<Result<CustomerDto>> GetCurrentCustomer(CancellationToken cancellationToken)
    {
        // GET with no body; the customer is not chosen by any argument sent from this method.
        return SendAsync<CustomerDto>(HttpMethod.Get, "api/customer", null, cancellationToken);
    }

    public Task<Result<IReadOnlyCollection<SubscriptionPlanDto>>> GetSubscriptionPlans(CancellationToken cancellationToken)
    {
        // GET on this path reads the plans, while ChangeSubscriptionPlan sends a PUT to the same
        // path.
        return SendAsync<IReadOnlyCollection<SubscriptionPlanDto>>(HttpMethod.Get, "api/subscription/plan", null,
            cancellationToken);
    }

    public Task<Result<CreateCheckoutSessionResult>> InitCheckout(CreateSubscriptionCheckoutSessionRequest request,
        CancellationToken cancellationToken)
    {
        // The subscription request object is sent as the body of the POST.
        return SendAsync<CreateCheckoutSessionResult>(HttpMethod.Post, "api/payment/checkout-session/subscription",
            request,
            cancellationToken);
    }

    /// <summary>
    /// Three InitCheckout overloads are chosen by request type; each type goes to its own checkout
    /// endpoint.
    /// </summary>
    public Task<Result<CreateCheckoutSessionResult>> InitCheckout(CreateCreditsCheckoutSession request,
        CancellationToken cancellationToken)
    {
        return SendAsync<CreateCheckoutSessionResult>(HttpMethod.Post, "api/payment/checkout-session/credits",
            request,
            cancellationToken);
    }

    public Task<Result<CreateCheckoutSessionResult>> InitCheckout(CreateOrganizationCreditsCheckoutSessionRequest request,
        CancellationToken cancellationToken)
    {
        return SendAsync<CreateCheckoutSessionResult>(HttpMethod.Post, "api/payment/checkout-session/organization-credits",
            request,
            cancellationToken);
    }

    public Task<Result<CreateCustomerPortalSessionResult>> CreateCustomerPortalSession(
        CancellationToken cancellationToken)
    {
        // A POST with no body; the content argument is named because its value is null.
        return SendAsync<CreateCustomerPortalSessionResult>(HttpMethod.Post, "api/payment/customer-portal-session",
            content: null, cancellationToken);
    }

    /// <summary>
    /// Changing a plan returns a portal session result, not a bare success, so the caller may need
    /// to send the user on to the payment provider.
    /// </summary>
    public Task<Result<CreateCustomerPortalSessionResult>> ChangeSubscriptionPlan(
        ChangeSubscriptionPlanRequest request,
        CancellationToken cancellationToken)
    {
        // The request travels as the PUT body on the plan path that GetSubscriptionPlans reads
        // with GET.
        return SendAsync<CreateCustomerPortalSessionResult>(HttpMethod.Put, "api/subscription/plan", request,
            cancellationToken);
    }

    public Task<Result> ActivateSubscription(
        CancellationToken cancellationToken)
    {
        // These subscription actions send no body and ask for no value, so success or failure in
        // the Result is all the caller gets back.
        return SendAsync(HttpMethod.Post, "api/subscription/activate",
            content: null, cancellationToken);
    }

    public Task<Result> CancelSubscription(
        CancellationToken cancellationToken)
    {
        return SendAsync(HttpMethod.Post, "api/subscription/cancel",
            content: null, cancellationToken);
    }

    public Task<Result> RevokeSubscriptionCancellation(
        CancellationToken cancellationToken)
    {
        // Revoking uses a path nested under the cancel route rather than a separate verb on it.
        return SendAsync(HttpMethod.Post, "api/subscription/cancel/revoke",
            content: null, cancellationToken);
    }

    public Task<Result<RetentionOfferDto>> GetRetentionOffer(
        CancellationToken cancellationToken)
    {
        return SendAsync<RetentionOfferDto>(HttpMethod.Get, "api/subscription/retention-offer",
            content: null, cancellationToken);
    }

    public Task<Result<AcceptRetentionOfferResult>> AcceptRetentionOffer(
        CancellationToken cancellationToken)
    {
        // The same path as GetRetentionOffer; only the HTTP method separates reading the offer
        // from accepting it.
        return SendAsync<AcceptRetentionOfferResult>(HttpMethod.Post, "api/subscription/retention-offer",
            content: null, cancellationToken);
    }

    public Task<Result<IReadOnlyCollection<CreditPackDto>>> GetCreditPacks(bool hideLargePacks,
        CancellationToken cancellationToken)
    {
        // The bool is interpolated with its ToString form, so true becomes "?hideLargePacks=True"
        // and false becomes "?hideLargePacks=False".
        return SendAsync<IReadOnlyCollection<CreditPackDto>>(HttpMethod.Get,
            $"api/payment/creditpack?hideLargePacks={hideLargePacks}", null,
            cancellationToken);
    }
}
