/*
 * A message whose value is fixed to true; it takes no constructor arguments.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace NorbeTo.Messages
{
    public sealed class SwapRendererLayoutMessage() : ValueChangedMessage<bool>(true);
}
