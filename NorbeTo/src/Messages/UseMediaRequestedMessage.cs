/*
 * A message whose only value is an input media Guid.
 */
using System;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace NorbeTo.Messages;

public sealed class UseMediaRequestedMessage(Guid inputMediaId) : ValueChangedMessage<Guid>(inputMediaId);
