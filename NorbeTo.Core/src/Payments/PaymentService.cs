/*
 * Wraps the payment HTTP client behind the payment service interface, and each method hands its
 * call on to that client. The query and subscription-action methods return the client's task as it
 * is. The three checkout methods first check the theme, then build a request record and send it
 * through InitCheckout. The plan-change method builds a request object before calling the client.
 */
using NorbeTo.Core.ExternalClients.Server.Payment;
using NorbeTo.Core.Payments.CreditPacks;
using NorbeTo.Core.Payments.Customers;
using NorbeTo.Core.Payments.Models;
using NorbeTo.Core.Payments.Subscriptions;

namespace NorbeTo.Core.Payments;

/// <summary>
/// Сервис подписочной модели.
/// </summary>
public class PaymentService : IPaymentService
{
	/// <summary>
	/// This is the only field, so the service keeps no state beyond this client that every method
	/// uses.
	/// </summary>
	private readonly PaymentHttpClient _httpClient;

	/// <summary>
	/// Инициализирует сервис подписочной модели.
	/// </summary>
	/// <param name="httpClient">HTTP-клиент подписочной модели.</param>
	public PaymentService(PaymentHttpClient httpClient)
	{
		// Null is rejected at construction so that the later calls can use the client without
		// checking it.
		_httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
	}

	/// <inheritdoc/>
	public Task<Result<CustomerDto>> GetCustomer(CancellationToken cancellationToken = default)
	{
		return _httpClient.GetCurrentCustomer(cancellationToken);
	}

	/// <inheritdoc/>
	public Task<Result<IReadOnlyCollection<SubscriptionPlanDto>>> GetSubscriptionPlans(
		CancellationToken cancellationToken = default)
	{
		return _httpClient.GetSubscriptionPlans(cancellationToken);
	}

	/// <inheritdoc/>
	public Task<Result<IReadOnlyCollection<CreditPackDto>>> GetCreditPacks(
		bool hideLargePacks = false,
		CancellationToken cancellationToken = default)
	{
		return _httpClient.GetCreditPacks(hideLargePacks, cancellationToken);
	}

	/// <inheritdoc/>
	public Task<Result<CreateCheckoutSessionResult>> GetSubscriptionCheckoutUrl(
		string appTheme,
		Guid subscriptionPlanId,
		Domain.Payments.Subscriptions.BillingCycle billingCycle)
	{
		// A null theme throws ArgumentNullException and an empty one throws ArgumentException,
		// both before a request is built.
		ArgumentException.ThrowIfNullOrEmpty(appTheme);
		CreateSubscriptionCheckoutSessionRequest request = new CreateSubscriptionCheckoutSessionRequest(
			subscriptionPlanId,
			billingCycle,
			appTheme);

		// The checkout methods take no cancellation token, so they send the request with
		// CancellationToken.None and the caller cannot cancel it.
		return _httpClient.InitCheckout(request, CancellationToken.None);
	}

	/// <inheritdoc/>
	public Task<Result<CreateCheckoutSessionResult>> GetCreditsCheckoutUrl(
		string appTheme,
		CreditsBundle creditsBundle)
	{
		ArgumentException.ThrowIfNullOrEmpty(appTheme);
		CreateCreditsCheckoutSession request = new CreateCreditsCheckoutSession(creditsBundle, appTheme);

		return _httpClient.InitCheckout(request, CancellationToken.None);
	}

	/// <inheritdoc/>
	public Task<Result<CreateCheckoutSessionResult>> GetOrganizationCreditsCheckoutUrl(
		string appTheme,
		Guid organizationId,
		CreditsBundle creditsBundle)
	{
		ArgumentException.ThrowIfNullOrEmpty(appTheme);
		// Unlike the personal credits request, this one also carries the organization id. The
		// theme is checked first, so an invalid theme never reaches the client.
		CreateOrganizationCreditsCheckoutSessionRequest request =
			new CreateOrganizationCreditsCheckoutSessionRequest(organizationId, creditsBundle, appTheme);

		return _httpClient.InitCheckout(request, CancellationToken.None);
	}

	/// <inheritdoc/>
	public Task<Result> ActivateSubscription(CancellationToken cancellationToken = default)
	{
		return _httpClient.ActivateSubscription(cancellationToken);
	}

	/// <inheritdoc/>
	public Task<Result> CancelSubscription(CancellationToken cancellationToken = default)
	{
		return _httpClient.CancelSubscription(cancellationToken);
	}

	/// <inheritdoc/>
	public Task<Result> RevokeSubscriptionCancellation(CancellationToken cancellationToken = default)
	{
		return _httpClient.RevokeSubscriptionCancellation(cancellationToken);
	}

	/// <inheritdoc/>
	public Task<Result<RetentionOfferDto>> GetRetentionOffer(CancellationToken cancellationToken = default)
	{
		return _httpClient.GetRetentionOffer(cancellationToken);
	}

	/// <inheritdoc/>
	public Task<Result<AcceptRetentionOfferResult>> AcceptRetentionOffer(CancellationToken cancellationToken = default)
	{
		return _httpClient.AcceptRetentionOffer(cancellationToken);
	}

	/// <inheritdoc/>
	public Task<Result<CreateCustomerPortalSessionResult>> GetCustomerPortalUrl(
		CancellationToken cancellationToken = default)
	{
		return _httpClient.CreateCustomerPortalSession(cancellationToken);
	}

	/// <inheritdoc/>
	public Task<Result<CreateCustomerPortalSessionResult>> GetSubscriptionUpdatePortalUrl(
		Guid subscriptionPlanId,
		Domain.Payments.Subscriptions.BillingCycle billingCycle,
		CancellationToken cancellationToken = default)
	{
		// The billing cycle is sent as its enum member name through ToString(). Renaming an enum
		// member therefore changes the string the server receives.
		ChangeSubscriptionPlanRequest request = new ChangeSubscriptionPlanRequest
		{
			PlanId = subscriptionPlanId,
			BillingCycle = billingCycle.ToString()
		};

		return _httpClient.ChangeSubscriptionPlan(request, cancellationToken);
	}
}
