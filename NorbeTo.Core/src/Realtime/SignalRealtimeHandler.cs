using CommunityToolkit.Mvvm.Messaging;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NorbeTo.Core.Authentication;
using NorbeTo.Core.ExternalClients.Json;
using NorbeTo.Core.ExternalClients.Server;
using NorbeTo.Core.FeatureFlags;
using NorbeTo.Core.Generation.Messages;
using NorbeTo.Core.ImageGeneration.Dto;
using NorbeTo.Core.Media;
using NorbeTo.Core.Payments;
using NorbeTo.Core.Realtime.Messages;
using NorbeTo.Domain;
using NorbeTo.Domain.Authentication;
using NorbeTo.Domain.Media;
using NorbeTo.Domain.Payments.Credits;

namespace NorbeTo.Core.Realtime;

/// <summary>
/// The realtime connection to the server's SignalR hub (HubPath below the server address). It
/// passes each server notification on to its receiver: messenger messages for the app, the
/// media update waiter, the feature flags and the sign-out latch; and it sends the connection's
/// state as ConnectionStatusChangedMessage. A lost connection is retried every few seconds
/// (RetryPolicyLoop) until Stop.
/// </summary>
public sealed class SignalRealtimeHandler
{
    internal const string HubPath = "hubs/notifications";

    private readonly Uri _hubAddress;
    private readonly AccessTokenRefresher _tokens;
    private readonly MediaUpdateWaiter _mediaUpdates;
    private readonly FeatureFlagService _featureFlags;
    private readonly SignOutRequestService _signOutRequests;
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<SignalRealtimeHandler> _logger;
    private readonly RetryPolicyLoop _retryPolicy = new();
    /// <summary>
    /// Start and Stop run one at a time under this semaphore.
    /// </summary>
    private readonly SemaphoreSlim _lifecycle = new(1, 1);

    private HubConnection? _connection;
    /// <summary>
    /// Linked to Start's token; cancelling it ends connecting, the retry delays, token requests and
    /// flag loads.
    /// </summary>
    private CancellationTokenSource? _stopping;
    private Task? _connecting;

    public SignalRealtimeHandler(
        IConfiguration configuration,
        AccessTokenRefresher tokens,
        MediaUpdateWaiter mediaUpdates,
        FeatureFlagService featureFlags,
        SignOutRequestService signOutRequests,
        IServiceScopeFactory scopes,
        ILogger<SignalRealtimeHandler> logger)
    {
        var serverAddress = configuration["ExternalClients:Server:Address"];
        // A missing server address fails at construction, not at the first connect.
        ArgumentNullException.ThrowIfNull(serverAddress);
        // Standard Uri resolution: a base ending in ".../api/" keeps "api" and appends HubPath;
        // ".../api" without the slash replaces "api" with HubPath.
        _hubAddress = new Uri(new Uri(serverAddress), HubPath);
        _tokens = tokens;
        _mediaUpdates = mediaUpdates;
        _featureFlags = featureFlags;
        _signOutRequests = signOutRequests;
        _scopes = scopes;
        _logger = logger;
    }

    /// <summary>
    /// Connects once and returns; when that fails the connection keeps being tried in the
    /// background. Cancelling the token stops the connecting, as Stop does. A started handler
    /// ignores a second Start.
    /// </summary>
    public async Task Start(CancellationToken cancellationToken)
    {
        await _lifecycle.WaitAsync();
        try
        {
            if (_connection is not null)
                return;

            // Either Start's token or Stop cancels everything started from here.
            _stopping = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _connection = Build(_stopping.Token);
            // When the first attempt fails for a reason other than cancellation, Disconnected is
            // reported and retries go on in the background; Start still returns.
            if (!await TryConnectAsync(_connection, RealtimeConnectionStatus.Connecting, _stopping.Token) &&
                !_stopping.IsCancellationRequested)
            {
                Send(RealtimeConnectionStatus.Disconnected);
                _connecting = KeepConnectingAsync(_connection, _stopping.Token);
            }
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    public async Task Stop()
    {
        await _lifecycle.WaitAsync();
        try
        {
            if (_connection is null)
                return;

            // Cancelled before awaiting the retry loop, so its delay or StartAsync ends instead of
            // running on.
            _stopping!.Cancel();
            if (_connecting is not null)
                await _connecting;

            try
            {
                // A failing dispose is only logged, so the fields are still reset and a later
                // Start can connect again.
                await _connection.DisposeAsync();
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Closing the realtime connection failed");
            }

            _stopping.Dispose();
            _connection = null;
            _stopping = null;
            _connecting = null;
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    private HubConnection Build(CancellationToken stopping)
    {
        // The token is asked for on each connect and reconnect with the stop token, so a pending
        // refresh ends with Stop. The same policy object also paces KeepConnectingAsync.
        var connection = new HubConnectionBuilder()
            .WithUrl(_hubAddress, options => options.AccessTokenProvider = () => _tokens.GetValidAccessTokenAsync(stopping))
            .WithAutomaticReconnect(_retryPolicy)
            // The same enum handling as the server's HTTP answers (HttpClientBase).
            .AddJsonProtocol(options => options.PayloadSerializerOptions.Converters.Add(new UnknownEnumJsonConverter()))
            .Build();

        // A null notification still requests sign-out, with no reason.
        connection.On<SignOutNotification?>(RealtimeMessages.SignOutRequested,
            notification => _signOutRequests.RequestSignOut(notification?.Reason));
        connection.On<InferenceWorkflowItem>(RealtimeMessages.PredictionUpdated,
            item => WeakReferenceMessenger.Default.Send(new InferenceServerMessage(item)));
        connection.On(RealtimeMessages.RefreshAccountCustomerInfo,
            () => WeakReferenceMessenger.Default.Send(new RefreshAccountCustomerInfoMessage()));
        connection.On<CreditsBalanceUpdatedNotification>(RealtimeMessages.CreditsBalanceUpdated,
            notification => WeakReferenceMessenger.Default.Send(new CreditsBalanceUpdatedMessage(notification.Credits)));
        connection.On<MediaDeleteNotification>(RealtimeMessages.MediaDeleted,
            notification => WeakReferenceMessenger.Default.Send(new MediaDeletedMessage(notification.Id)));
        connection.On<MediaUpdatedNotification>(RealtimeMessages.MediaUpdated, _mediaUpdates.Notify);
        connection.On<Dictionary<string, bool>>(RealtimeMessages.FeatureFlagsChanged, _featureFlags.Update);
        // The lambda returns the refresh task, so the handler completes only after the flags were
        // loaded or the load failed.
        connection.On(RealtimeMessages.FeatureFlagsInvalidated, () => RefreshFeatureFlagsAsync(stopping));

        // Raised when SignalR's automatic reconnect begins.
        connection.Reconnecting += _ =>
        {
            Send(RealtimeConnectionStatus.Reconnecting);
            return Task.CompletedTask;
        };
        connection.Reconnected += _ =>
        {
            Send(RealtimeConnectionStatus.Connected);
            // Flag changes sent while the connection was down were missed.
            return RefreshFeatureFlagsAsync(stopping);
        };
        connection.Closed += exception =>
        {
            // Closed by Stop, or by the server without a reconnect: then it is tried again.
            if (!stopping.IsCancellationRequested)
            {
                _logger.LogWarning(exception, "The realtime connection closed");
                Send(RealtimeConnectionStatus.Disconnected);
                // A fresh retry loop on the same connection object; Stop awaits the loop stored
                // last.
                _connecting = KeepConnectingAsync(connection, stopping);
            }
            return Task.CompletedTask;
        };

        return connection;
    }

    private async Task<bool> TryConnectAsync(HubConnection connection, RealtimeConnectionStatus status, CancellationToken stopping)
    {
        // Reported before each attempt: Connecting on the first, Reconnecting on retries.
        Send(status);
        try
        {
            // A cancellation caused by Stop returns false without logging; any other failure,
            // including a cancellation from elsewhere, is logged.
            await connection.StartAsync(stopping);
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Could not connect to the realtime hub {Address}", _hubAddress);
            return false;
        }

        Send(RealtimeConnectionStatus.Connected);
        // Flags are reloaded after every successful connect, since changes sent while disconnected
        // were never received.
        await RefreshFeatureFlagsAsync(stopping);
        return true;
    }

    private async Task KeepConnectingAsync(HubConnection connection, CancellationToken stopping)
    {
        // ElapsedTime counts from the start of this loop, not from the first failure.
        var started = DateTime.UtcNow;
        for (var attempt = 0; !stopping.IsCancellationRequested; attempt++)
        {
            var delay = _retryPolicy.NextRetryDelay(new RetryContext
            {
                PreviousRetryCount = attempt,
                ElapsedTime = DateTime.UtcNow - started
            });
            // A null delay from the policy ends retrying.
            if (delay is null)
                return;

            try
            {
                // Cancelled by Stop during the wait.
                await Task.Delay(delay.Value, stopping);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            if (await TryConnectAsync(connection, RealtimeConnectionStatus.Reconnecting, stopping))
                return;
        }
    }

    /// <summary>
    /// Loads the flags from the server (ServerHttpClient is scoped, so it comes from a scope of
    /// its own); a failure keeps the flags as they are.
    /// </summary>
    private async Task RefreshFeatureFlagsAsync(CancellationToken stopping)
    {
        try
        {
            using var scope = _scopes.CreateScope();
            var result = await scope.ServiceProvider.GetRequiredService<ServerHttpClient>().GetFeatureFlags(stopping);
            // A failed or empty result keeps the current flags and is only logged.
            if (result.Succeeded && result.Value is not null)
                _featureFlags.Update(result.Value);
            else
                _logger.LogWarning("Loading the feature flags failed: {Error}", result.Error);
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Loading the feature flags failed");
        }
    }

    /// <summary>
    /// Sent on whichever thread raises the event, which may be a SignalR thread.
    /// </summary>
    private static void Send(RealtimeConnectionStatus status) =>
        WeakReferenceMessenger.Default.Send(new ConnectionStatusChangedMessage(status));
}
