using NorbeTo.Core.Payments.Customers;

namespace NorbeTo.Core.Payments.Subscriptions;

/// <summary>
/// Определяет, можно ли клиенту активировать триал или покупать подписку.
/// </summary>
public sealed class SubscriptionEligibilityService : ISubscriptionEligibilityService
{
	private readonly IPaymentService _paymentService;

	/// <summary>
	/// Инициализирует сервис проверки права клиента на подписку.
	/// </summary>
	/// <param name="paymentService">Сервис подписочной модели.</param>
	public SubscriptionEligibilityService(IPaymentService paymentService)
	{
		_paymentService = paymentService ?? throw new ArgumentNullException(nameof(paymentService));
	}

	/// <summary>
	/// Определяет, можно ли активировать триал для конкретного тарифа и клиента.
	/// </summary>
	/// <param name="customer">Клиент.</param>
	/// <param name="plan">Тарифный план.</param>
	/// <returns><see langword="True"/>, если триал можно активировать; иначе <see langword="False"/>.</returns>
	public static bool CanActivateTrial(CustomerDto? customer, SubscriptionPlanDto plan)
	{
		// A missing customer counts as eligible, so only the plan's ShowTrial flag decides the
		// result.
		bool canActivateSubscription = customer?.CanActivateSubscription() ?? true;

		return canActivateSubscription && plan.ShowTrial;
	}

	/// <inheritdoc/>
	public async Task<Result<SubscriptionActivationState>> GetActivationStateAsync(
		CancellationToken cancellationToken = default)
	{
		Result<CustomerDto> customerResult = await _paymentService.GetCustomer(cancellationToken);
		if (!customerResult.Succeeded)
		{
			// Falls back to a fixed message when the failed result carries no error text.
			return Result<SubscriptionActivationState>.Failure(
				customerResult.Error ?? "Cannot load subscription status.");
		}

		CustomerDto customer = customerResult.Value;
		// A null or ineligible customer is not an error: it yields Unavailable and skips loading
		// plans.
		if (customer is null || !customer.CanActivateSubscription())
		{
			return Result<SubscriptionActivationState>.Success(SubscriptionActivationState.Unavailable);
		}

		Result<IReadOnlyCollection<SubscriptionPlanDto>> plansResult =
			await _paymentService.GetSubscriptionPlans(cancellationToken);
		if (!plansResult.Succeeded)
		{
			return Result<SubscriptionActivationState>.Failure(
				plansResult.Error ?? "Cannot load subscription plans.");
		}

		// Trial takes priority over paid: if any plan offers a trial, TrialAvailable is returned.
		// With no trial plans, any plan at all gives SubscriptionAvailable, and an empty list
		// gives Unavailable.
		SubscriptionActivationState state = plansResult.Value.Any(plan => CanActivateTrial(customer, plan))
			? SubscriptionActivationState.TrialAvailable
			: plansResult.Value.Count > 0
				? SubscriptionActivationState.SubscriptionAvailable
				: SubscriptionActivationState.Unavailable;

		return Result<SubscriptionActivationState>.Success(state);
	}
}
