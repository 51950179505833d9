/*
 * A message that carries a bool value, which defaults to true when it is omitted.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace NorbeTo.Messages;

public sealed class VideoPlayerFullScreenMessage(bool value = true) : ValueChangedMessage<bool>(value);
