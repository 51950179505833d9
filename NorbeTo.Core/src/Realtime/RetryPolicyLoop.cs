/*
 * SignalR reconnect policy that ignores the retry context and always returns a five-second delay,
 * so reconnect attempts never stop.
 */
using Microsoft.AspNetCore.SignalR.Client;
using System;

namespace NorbeTo.Core.Realtime;
public class RetryPolicyLoop : IRetryPolicy
{
    private const int ReconnectionWaitSeconds = 5;
    public TimeSpan? NextRetryDelay(RetryContext retryContext)
    {
        return TimeSpan.FromSeconds(ReconnectionWaitSeconds);
    }
}
