/*
 * Plugin connection state: idle, connecting, or connected.
 */
namespace NorbeTo.Core.PluginConnection;

public enum ConnectionStatus
{
    Idle,
    Connecting,
    Connected
}
