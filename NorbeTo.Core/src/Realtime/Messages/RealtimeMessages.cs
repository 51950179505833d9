using CommunityToolkit.Mvvm.Messaging.Messages;

namespace NorbeTo.Core.Realtime.Messages;

/// <summary>
/// The feature flags changed; Value holds every flag by name.
/// </summary>
public sealed class FeatureFlagsChangedMessage(Dictionary<string, bool> flags)
    : ValueChangedMessage<Dictionary<string, bool>>(flags);

/// <summary>
/// The realtime connection to the server changed state.
/// </summary>
public sealed class ConnectionStatusChangedMessage(RealtimeConnectionStatus status)
    : ValueChangedMessage<RealtimeConnectionStatus>(status);

/// <summary>
/// The server deleted a media item; Value is its id.
/// </summary>
public sealed class MediaDeletedMessage(Guid mediaId) : ValueChangedMessage<Guid>(mediaId);
