/*
 * A message with no payload, so receivers react to its type alone.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using NorbeTo.Core.Workspaces;

namespace NorbeTo.Messages;

public sealed class DiscardUnsavedDrawingsMessage;
