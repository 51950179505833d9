/*
 * States of the realtime connection, Reconnecting separate from Connecting.
 */
namespace NorbeTo.Core.Realtime;

public enum RealtimeConnectionStatus
{
    Connecting,
    Connected,
    Disconnected,
    Reconnecting
}
