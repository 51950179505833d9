using CommunityToolkit.Mvvm.Messaging;
using NorbeTo.Messages;
using Wpf.Ui.Controls;

namespace NorbeTo;

/// <summary>
/// A snackbar notification; MainWindow shows the <see cref="NotificationMessage"/> that
/// <see cref="Send"/> puts on the shared messenger.
/// </summary>
public class SnackNotification
{
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public InfoBarSeverity Severity { get; set; } = InfoBarSeverity.Informational;
    public ControlAppearance? Appearance { get; set; }
    public SymbolRegular? Icon { get; set; }
    public double? IconSize { get; set; }
    public string ActionText { get; set; } = string.Empty;
    public Func<Task>? ActionAsync { get; set; }

    public static SnackNotification Error(string message, string title) => Create(message, title, InfoBarSeverity.Error);

    public static SnackNotification Success(string message, string title) => Create(message, title, InfoBarSeverity.Success);

    public static SnackNotification Info(string message, string title) => Create(message, title, InfoBarSeverity.Informational);

    public SnackNotification WithAction(string text, Func<Task> action)
    {
        ActionText = text;
        ActionAsync = action;
        return this;
    }

    public NotificationMessage ToNotificationMessage() => new(this);

    public void Send() => WeakReferenceMessenger.Default.Send(ToNotificationMessage());

    private static SnackNotification Create(string message, string title, InfoBarSeverity severity) =>
        new() { Title = title, Message = message, Severity = severity };
}
