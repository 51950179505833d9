/*
 * An empty message class whose arrival alone signals a reload request.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using NorbeTo.Messages;

namespace NorbeTo.Messages
{
    public sealed class EngineListReloadRequestedMessage { }
}
