/*
 * Shows snackbar notifications whose appearance, icon and timeout come from the message or from a
 * SnackNotification. The two-argument Error, Success and Caution helpers derive a timeout from the
 * message length and pass it to their timeout overloads. Show(SnackNotification) maps severity to
 * appearance and icon, and sends notifications that carry an action to a service implementing
 * IActionSnackbarService.
 */
using NorbeTo;
using NorbeTo.Services.Ui;
using Wpf.Ui;
using Wpf.Ui.Controls;
using System;

namespace NorbeTo.Core.Extensions;

public static class SnackbarExtensions
{
    private const int MinTimeoutSeconds = 1;
    private const int MaxTimeoutSeconds = 8;
    private const int MessageCharactersPerSecond = 22;

    public static void Error(this ISnackbarService snackbarService, string title, string message)
    {
        snackbarService.Error(title, message, CalculateTimeout(message));
    }

    /// <summary>
    /// This overload is private, unlike the Caution one, so errors shown through these helpers use
    /// the length-based timeout.
    /// </summary>
    private static void Error(this ISnackbarService snackbarService, string title, string message, TimeSpan timeout)
    {
        snackbarService.Show(
            title,
            message,
            ControlAppearance.Danger,
            CreateErrorIcon(),
            timeout
        );
    }

    public static void Success(this ISnackbarService snackbarService, string title, string message)
    {
        snackbarService.Success(title, message, CalculateTimeout(message));
    }

    private static void Success(this ISnackbarService snackbarService, string title, string message, TimeSpan timeout)
    {
        snackbarService.Show(
            title,
            message,
            ControlAppearance.Success,
            CreateSuccessIcon(),
            timeout
        );
    }

    public static void Caution(this ISnackbarService snackbarService, string title, string message)
    {
        snackbarService.Caution(title, message, CalculateTimeout(message));
    }

    public static void Caution(this ISnackbarService snackbarService, string title, string message, TimeSpan timeout)
    {
        snackbarService.Show(
            title,
            message,
            ControlAppearance.Caution,
            CreateCautionIcon(),
            timeout
        );
    }

    public static void Show(this ISnackbarService snackbarService, SnackNotification snackNotification)
    {
        // An explicit Appearance wins. Otherwise Error maps to Danger and Warning to Caution, and
        // a severity outside the four listed throws.
        var appearance = snackNotification.Appearance ?? snackNotification.Severity switch
        {
            InfoBarSeverity.Error => ControlAppearance.Danger,
            InfoBarSeverity.Informational => ControlAppearance.Info,
            InfoBarSeverity.Success => ControlAppearance.Success,
            InfoBarSeverity.Warning => ControlAppearance.Caution,
            _ => throw new NotImplementedException(),
        };

        // An explicit icon symbol is drawn at size 14. Without one, Informational and Success get
        // the checkmark icon, while Error and Warning get the error icon.
        SymbolIcon icon = snackNotification.Icon is { } iconRegular
            ? new SymbolIcon(iconRegular, 14)
            : snackNotification.Severity switch
            {
                InfoBarSeverity.Informational or InfoBarSeverity.Success => CreateSuccessIcon(),
                InfoBarSeverity.Error or InfoBarSeverity.Warning => CreateErrorIcon(),
                _ => throw new NotImplementedException(),
            };
        if (snackNotification.ActionAsync is { } actionAsync)
        {
            // Actions need the extended service, so with a plain ISnackbarService an action
            // notification throws rather than being shown without its action.
            if (snackbarService is not IActionSnackbarService actionSnackbarService)
            {
                throw new NotSupportedException("The snackbar service does not support notification actions.");
            }

            actionSnackbarService.ShowWithAction(
                snackNotification.Title,
                snackNotification.Message,
                appearance,
                icon,
                CalculateTimeout(snackNotification.Message),
                snackNotification.ActionText,
                actionAsync);
            return;
        }

        if (snackNotification.IconSize is { } iconSize)
        {
            icon.FontSize = iconSize;
        }

        snackbarService.Show(
            snackNotification.Title,
            snackNotification.Message,
            appearance,
            icon,
            CalculateTimeout(snackNotification.Message)
        );
    }

    /// <summary>
    /// Allows one second per 22 characters, rounded up and clamped to 1–8 seconds. So 50 characters
    /// gives ceil(2.27) = 3 seconds, 200 gives 8, and null or blank text gives 1.
    /// </summary>
    private static TimeSpan CalculateTimeout(string message)
    {
        var messageLength = string.IsNullOrWhiteSpace(message) ? 0 : message.Length;
        var timeoutSeconds = Math.Clamp((int)Math.Ceiling(messageLength / (double)MessageCharactersPerSecond), MinTimeoutSeconds, MaxTimeoutSeconds);

        return TimeSpan.FromSeconds(timeoutSeconds);
    }

    /// <summary>
    /// Each call builds a new icon, so a FontSize change made in Show affects only that
    /// notification's icon.
    /// </summary>
    private static SymbolIcon CreateErrorIcon()
    {
        return new SymbolIcon(SymbolRegular.ErrorCircle24, 14);
    }

    private static SymbolIcon CreateSuccessIcon()
    {
        return new SymbolIcon(SymbolRegular.Checkmark24, 14);
    }

    private static SymbolIcon CreateCautionIcon()
    {
        return new SymbolIcon(SymbolRegular.Warning24, 14);
    }
}
