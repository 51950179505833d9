/*
 * Sends a failed Result's error as an error snack notification through the default weak-reference
 * messenger. A succeeded Result throws InvalidOperationException instead.
 */
using System;
using CommunityToolkit.Mvvm.Messaging;
using NorbeTo.Core;
using NorbeTo.Messages;

namespace NorbeTo.Extensions;

public static class ResultExtensions
{
    public static void SendErrorNotificationMessage(this Result result)
    {
        if (result.Succeeded)
        {
            throw new InvalidOperationException("Can't send error notification for Succeeded Result");
        }

        var snackbarMessage = SnackNotification.Error(result.Error, "Oops").ToNotificationMessage();

        CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(snackbarMessage);
    }
}
