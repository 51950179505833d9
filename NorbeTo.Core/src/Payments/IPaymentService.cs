/*
 * Covers billing. It reads the customer, subscription plans and credit packs, and opens checkout
 * and customer-portal sessions. It also activates, cancels or revokes cancellation of a
 * subscription, and fetches or accepts a retention offer. Every call returns a Result, and the
 * three checkout methods take an app theme string but, unlike the rest, no cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NorbeTo.Core.Payments.Customers;
using NorbeTo.Core.Payments.Models;
using NorbeTo.Domain;
using NorbeTo.Domain.Payments.Subscriptions;
using NorbeTo.Core.Payments.CreditPacks;

using NorbeTo.Core.Payments.Subscriptions;
namespace NorbeTo.Core.Payments;

public interface IPaymentService
{
    Task<Result<CustomerDto>> GetCustomer(CancellationToken cancellationToken = default);

    Task<Result<IReadOnlyCollection<SubscriptionPlanDto>>> GetSubscriptionPlans(CancellationToken cancellationToken = default);

    Task<Result<IReadOnlyCollection<CreditPackDto>>> GetCreditPacks(bool hideLargePacks = false, CancellationToken cancellationToken = default);

    Task<Result<CreateCheckoutSessionResult>> GetSubscriptionCheckoutUrl(string appTheme, Guid subscriptionPlanId, BillingCycle billingCycle);

    Task<Result<CreateCheckoutSessionResult>> GetCreditsCheckoutUrl(string appTheme, CreditsBundle creditsBundle);

    Task<Result<CreateCheckoutSessionResult>> GetOrganizationCreditsCheckoutUrl(
        string appTheme,
        Guid organizationId,
        CreditsBundle creditsBundle);

    Task<Result<CreateCustomerPortalSessionResult>> GetCustomerPortalUrl(CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the target plan and billing cycle, unlike GetCustomerPortalUrl, which takes neither.
    /// </summary>
    Task<Result<CreateCustomerPortalSessionResult>> GetSubscriptionUpdatePortalUrl(
        Guid subscriptionPlanId,
        BillingCycle billingCycle,
        CancellationToken cancellationToken = default);

    Task<Result> ActivateSubscription(CancellationToken cancellationToken = default);

    Task<Result> CancelSubscription(CancellationToken cancellationToken = default);

    Task<Result> RevokeSubscriptionCancellation(CancellationToken cancellationToken = default);

    /// <summary>
    /// The offer is nullable inside the Result, so a successful call can still carry no offer.
    /// </summary>
    Task<Result<RetentionOfferDto?>> GetRetentionOffer(CancellationToken cancellationToken = default);

    Task<Result<AcceptRetentionOfferResult>> AcceptRetentionOffer(CancellationToken cancellationToken = default);
}
