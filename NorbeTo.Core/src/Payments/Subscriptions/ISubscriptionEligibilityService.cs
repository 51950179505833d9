/*
 * Fetches which activation, trial, subscription or none, is open, as a Result.
 */
using System.Threading;
using System.Threading.Tasks;

namespace NorbeTo.Core.Payments.Subscriptions;

public interface ISubscriptionEligibilityService
{
    Task<Result<SubscriptionActivationState>> GetActivationStateAsync(CancellationToken cancellationToken = default);
}
