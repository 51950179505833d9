using CommunityToolkit.Mvvm.Messaging.Messages;

namespace NorbeTo.Messages;

/// <summary>
/// Send when any custom status report is desired to be displayed.
/// </summary>
public class NotificationMessage(SnackNotification value) : ValueChangedMessage<SnackNotification>(value)
{
}
