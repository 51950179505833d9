using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Threading;
using NorbeTo.Core.Services.Abstractions;
using NorbeTo.Views.Windows;

namespace NorbeTo.Services;

/// <summary>
/// WPF implementation of the application message box service.
/// </summary>
public sealed class AppMessageBoxService : IAppMessageBoxService
{
    /// <summary>
    /// One permit, so only one dialog is shown at a time; later callers wait in turn.
    /// </summary>
    private readonly SemaphoreSlim _dialogLock = new(1, 1);

    /// <inheritdoc />
    public Task<AppMessageBoxResult> ShowAsync(AppMessageBoxOptions options, CancellationToken cancellationToken = default)
    {
        return ShowCoreAsync(options, null, cancellationToken);
    }

    /// <inheritdoc />
    public Task<AppMessageBoxResult> ShowInteractiveAsync(
        AppMessageBoxOptions options,
        AppMessageBoxInteractionHandler interactionHandler,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(interactionHandler);
        return ShowCoreAsync(options, interactionHandler, cancellationToken);
    }

    private async Task<AppMessageBoxResult> ShowCoreAsync(
        AppMessageBoxOptions options,
        AppMessageBoxInteractionHandler? interactionHandler,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        cancellationToken.ThrowIfCancellationRequested();

        // A caller cancelled while queued gets an OperationCanceledException and never shows a
        // dialog.
        await _dialogLock.WaitAsync(cancellationToken);
        try
        {
            var dispatcher = Application.Current?.Dispatcher
                ?? throw new InvalidOperationException("Application.Current.Dispatcher is null (UI not initialized).");

            // On the UI thread the dialog is shown inline; dispatching there and awaiting while
            // holding the lock could stall.
            if (dispatcher.CheckAccess())
            {
                return ShowOnUiThread(options, interactionHandler, cancellationToken);
            }

            // ShowDialog runs a nested message loop, so the lock stays held until the dialog
            // closes.
            return await dispatcher.InvokeAsync(() => ShowOnUiThread(options, interactionHandler, cancellationToken));
        }
        finally
        {
            // Released even when the dialog throws, so one failed dialog does not block every
            // later one.
            _dialogLock.Release();
        }
    }
    
    private static AppMessageBoxResult ShowOnUiThread(
        AppMessageBoxOptions options,
        AppMessageBoxInteractionHandler? interactionHandler,
        CancellationToken cancellationToken)
    {
        var app = Application.Current;
        var messageBoxWindow = new AppMessageBoxWindow(options, interactionHandler, cancellationToken);
        // Prefers the active visible window, falling back to any visible one; the new dialog
        // itself is excluded.
        var owner = app.Windows
            .OfType<Window>()
            .Where(candidate => candidate.IsVisible && candidate != messageBoxWindow)
            .OrderByDescending(candidate => candidate.IsActive)
            .FirstOrDefault();

        // When an owner window exists, bind the dialog to that host so it never triggers app-wide shutdown on close.
        if (owner is not null)
        {
            messageBoxWindow.Owner = owner;
            messageBoxWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            // Guarantee a visible, centered window even when no application window is available yet.
            messageBoxWindow.ShowInTaskbar = true;
            messageBoxWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        // Saved so the mode changed below can be restored exactly.
        var shutdownModeBeforeDialog = app.ShutdownMode;

        // Prevent pre-main bootstrap dialogs from shutting down the process on close.
        if (owner is null)
        {
            // With no other window open, closing this dialog would otherwise end the app under
            // OnLastWindowClose.
            app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        }

        // Cancellation after the dialog opens closes it; disposal detaches the callback once the
        // dialog returns.
        using var cancellationRegistration = cancellationToken.Register(messageBoxWindow.RequestClose);
        try
        {
            // Blocking dialog keeps the window owned and visible until it is closed.
            messageBoxWindow.ShowDialog();

            // Propagate captured interaction faults to the awaiting task.
            if (messageBoxWindow.InteractionException is not null)
            {
                // Rethrows with the original stack trace instead of returning a result.
                ExceptionDispatchInfo.Capture(messageBoxWindow.InteractionException).Throw();
            }

            return messageBoxWindow.Result;
        }
        finally
        {
            if (owner is null)
            {
                // Restored even when the dialog throws, so later windows regain the normal
                // shutdown behavior.
                app.ShutdownMode = shutdownModeBeforeDialog;
            }
        }
    }
}
