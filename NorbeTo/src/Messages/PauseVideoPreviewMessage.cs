/*
 * A message whose only value is a string source; no other data travels with it.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace NorbeTo.Messages;

public sealed class PauseVideoPreviewMessage(string source)
    : ValueChangedMessage<string>(source)
{
}
