/*
 * A message that carries the new private-mode state as a bool value.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace NorbeTo.Messages;
public sealed class PrivateModeChangedMessage(bool value) : ValueChangedMessage<bool>(value);
