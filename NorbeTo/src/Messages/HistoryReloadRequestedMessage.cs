/*
 * An empty message type whose type alone is the signal, with no payload.
 */
namespace NorbeTo.Messages;

public sealed class HistoryReloadRequestedMessage;
