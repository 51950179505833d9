/*
 * Shows snackbars on a single presenter registered through SetSnackbarPresenter, logging every
 * message at a level chosen from its appearance. Plain messages are handed to a new Wpf.Ui
 * SnackbarService bound to that presenter. Messages with an action get a hand-built Snackbar whose
 * content holds a button and the text. Calls from other threads are run synchronously on the
 * presenter's dispatcher. Until a presenter is set, messages are only logged.
 */
using Microsoft.Extensions.Logging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using Wpf.Ui;
using Wpf.Ui.Controls;
using Button = Wpf.Ui.Controls.Button;
using Grid = System.Windows.Controls.Grid;
using TextBlock = System.Windows.Controls.TextBlock;

namespace NorbeTo.Services.Ui;

/// <summary>
/// Provides a unified, application-specific implementation of <see cref="ISnackbarService"/>,
/// using the provided snackbar presenter as the target for all notifications.
/// </summary>
public sealed class AppSnackbarService : IActionSnackbarService, ISnackbarService
{
    private const double ActionIconSize = 20;
    /// <summary>
    /// Action snackbars stay up three times longer, giving the user time to press the button.
    /// </summary>
    private const double ActionTimeoutMultiplier = 3;

    private readonly ILogger<AppSnackbarService> _logger;
    private SnackbarPresenter? _snackbarPresenter;

    /// <summary>
    /// Used when ShowWithAction receives a zero timeout, and copied into each delegated
    /// SnackbarService.
    /// </summary>
    public TimeSpan DefaultTimeOut { get; set; } = TimeSpan.FromSeconds(3);

    public AppSnackbarService(ILogger<AppSnackbarService> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public void SetSnackbarPresenter(SnackbarPresenter contentPresenter)
    {
        _snackbarPresenter = contentPresenter ?? throw new ArgumentNullException(nameof(contentPresenter));
    }

    public SnackbarPresenter GetSnackbarPresenter()
    {
        return _snackbarPresenter ?? throw new InvalidOperationException("Snackbar presenter is not set.");
    }

    public void Show(string title, string message, ControlAppearance appearance, IconElement? icon, TimeSpan timeout)
    {
        ShowCore(title, message, appearance, icon, timeout);
    }

    public void ShowWithAction(
        string title,
        string message,
        ControlAppearance appearance,
        IconElement? icon,
        TimeSpan timeout,
        string actionText,
        Func<Task> action)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(actionText);
        ArgumentNullException.ThrowIfNull(action);

        // Example: a zero timeout becomes 3 s, then 9 s after the multiplier; an explicit 5 s
        // becomes 15 s.
        var displayTimeout = timeout == TimeSpan.Zero ? DefaultTimeOut : timeout;
        ShowCore(title, message, appearance, icon, displayTimeout * ActionTimeoutMultiplier, actionText, action);
    }

    private void ShowCore(
        string title,
        string message,
        ControlAppearance appearance,
        IconElement? icon,
        TimeSpan timeout,
        string? actionText = null,
        Func<Task>? action = null)
    {
        // Danger logs as Error, Caution as Warning, and every other appearance as Information.
        LogLevel logLevel = appearance switch
        {
            ControlAppearance.Danger => LogLevel.Error,
            ControlAppearance.Caution => LogLevel.Warning,
            _ => LogLevel.Information
        };

        _logger.Log(logLevel, "Snackbar: {Title}: {Message}", title, message);

        // Read once into a local so the null check and the display use the same presenter even if
        // SetSnackbarPresenter runs meanwhile.
        var currentPresenter = _snackbarPresenter;
        if (currentPresenter is null) return;

        if (currentPresenter.Dispatcher.CheckAccess())
        {
            ShowOnPresenter(currentPresenter, title, message, appearance, icon, timeout, actionText, action);
        }
        else
        {
            // Invoke blocks the calling thread until the snackbar has been queued on the UI thread
            // at Background priority.
            currentPresenter.Dispatcher.Invoke(() =>
                ShowOnPresenter(currentPresenter, title, message, appearance, icon, timeout, actionText, action),
                DispatcherPriority.Background);
        }
    }

    private void ShowOnPresenter(
        SnackbarPresenter presenter,
        string title,
        string message,
        ControlAppearance appearance,
        IconElement? icon,
        TimeSpan timeout,
        string? actionText,
        Func<Task>? action)
    {
        if (action is not null)
        {
            var snackbar = new Snackbar(presenter)
            {
                Appearance = appearance,
                Icon = null, // Icon is rendered inside the content.
                Timeout = timeout
            };
            // actionText is non-null here because ShowWithAction, the only caller that passes an
            // action, rejects null or blank text.
            snackbar.Content = CreateActionContent(presenter, snackbar, title, message, actionText!, action, icon);

            snackbar.Show(true);
            return;
        }

        // A new service per message, so only presenter and default timeout carry over from this
        // instance.
        var service = new SnackbarService
        {
            DefaultTimeOut = DefaultTimeOut
        };

        service.SetSnackbarPresenter(presenter);
        service.Show(title, message, appearance, icon, timeout);
    }

    private Grid CreateActionContent(
        SnackbarPresenter presenter,
        Snackbar snackbar,
        string title,
        string message,
        string actionText,
        Func<Task> action,
        IconElement? actionIcon)
    {
        var titleBlock = new TextBlock
        {
            Text = title,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        // Bound to the snackbar rather than set once, so the text uses the colors the snackbar's
        // appearance gives it.
        titleBlock.SetBinding(TextBlock.ForegroundProperty, new Binding("Foreground") { Source = snackbar });

        var messageBlock = new TextBlock
        {
            Text = message,
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap
        };
        messageBlock.SetBinding(TextBlock.ForegroundProperty, new Binding("ContentForeground") { Source = snackbar });

        if (actionIcon is not null)
        {
            // Resizes the caller's icon object itself to 20 units to match the button's font size.
            actionIcon.Width = ActionIconSize;
            actionIcon.Height = ActionIconSize;

            if (actionIcon is FontIcon fontIcon)
            {
                fontIcon.FontSize = ActionIconSize;
            }
        }

        var button = new Button
        {
            Content = actionText,
            Icon = actionIcon,
            FontSize = ActionIconSize,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0)
        };

        button.Click += async (_, _) =>
        {
            // The first click disables the button for good, so a second click cannot run the
            // action twice.
            if (!button.IsEnabled) return;
            button.IsEnabled = false;

            try
            {
                // The snackbar is hidden before the action runs, so a long action does not leave
                // it on screen.
                await presenter.HideCurrent();
                await action();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Snackbar action failed: {ActionText}", actionText);
                // Failures are reported as an 8-second danger snackbar through the plain path,
                // which has no action and cannot fail this way again.
                Show("Action failed", "The action could not be completed. Please try again.", ControlAppearance.Danger, new SymbolIcon(SymbolRegular.ErrorCircle12), TimeSpan.FromSeconds(8));
            }
        };

        var textPanel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center
        };

        // An empty title is left out so the message sits alone beside the button.
        if (!string.IsNullOrEmpty(title))
        {
            textPanel.Children.Add(titleBlock);
        }
        textPanel.Children.Add(messageBlock);

        var content = new Grid();
        // The button sits in the auto-width first column and the text fills the remaining width in
        // the second.
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        Grid.SetColumn(textPanel, 1);
        content.Children.Add(button);
        content.Children.Add(textPanel);

        return content;
    }
}
