using CommunityToolkit.Mvvm.Messaging.Messages;
using System.Windows;

namespace NorbeTo.Messages;

/// <summary>
/// Send when a new window is rendered in user view.
/// </summary>
public class WindowRenderedMessage(Window value) : ValueChangedMessage<Window>(value)
{
}
