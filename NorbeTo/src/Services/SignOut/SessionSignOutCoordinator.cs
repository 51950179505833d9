/*
 * Drives a requested sign-out from the UI side. When a SignOutRequestedMessage arrives, or
 * Initialize finds a request already pending, it shows a sign-out status and counts down. It then
 * asks SessionSignOutService to save the project and sign out, returning to the login page.
 * SignOutBeforeCloseAsync cancels that countdown and runs the same completion without navigating.
 * Changes to the SignOutNotice are mirrored into the status state, including a "Try again"
 * command. Overlapping completion requests share one running task.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using NorbeTo.Core.Authentication;
using NorbeTo.Services.ApplicationStatus;
using System.ComponentModel;
using Wpf.Ui.Controls;

namespace NorbeTo.Services.SignOut;

/// <summary>
/// Coordinates application shutdown and signing out so the app can be sure to perform post-sign out operations.
/// This includes:
/// 1. Saving the open project automatically.
/// 2. Going back to the login page, and trying to sign out.
/// 3. Clearing the session.
/// </summary>
public sealed class SessionSignOutCoordinator : IDisposable
{
    private readonly SignOutRequestService _requests;
    private readonly SessionSignOutService _session;
    private readonly SignOutNotice _notice;
    private readonly ApplicationStatusService _status;
    private readonly ILogger<SessionSignOutCoordinator> _logger;
    private readonly IAsyncRelayCommand _retry;

    /// <summary>
    /// Used by both the countdown and SignOutBeforeCloseAsync/Dispose; once cancelled it stays
    /// cancelled, which the catch filter in RunCountdownAsync relies on to stay silent.
    /// </summary>
    private readonly CancellationTokenSource _countdownCancellation = new();
    /// <summary>
    /// Last completion task, kept so the countdown, a retry click and a close request join one
    /// running sign-out instead of starting overlapping ones.
    /// </summary>
    private Task<bool>? _completion;
    private bool _started;
    private bool _disposed;

    public bool IsRequested => _requests.IsSignOutRequested;
    public bool HasSignedOut => _session.HasSignedOut;

    public SessionSignOutCoordinator(
        SignOutRequestService requests,
        SessionSignOutService session,
        SignOutNotice notice,
        ApplicationStatusService status,
        ILogger<SessionSignOutCoordinator> logger)
    {
        _requests = requests;
        _session = session;
        _notice = notice;
        _status = status;
        _logger = logger;
        // Retries always navigate to the login page, matching the countdown path.
        _retry = new AsyncRelayCommand(async () => await CompleteAsync(navigateToLogin: true));

        // Resets the notice before subscribing so values left from an earlier attempt are not
        // mirrored into the status.
        _notice.Clear();
        _notice.PropertyChanged += NoticeChanged;
        // The handler queues Initialize on the UI dispatcher rather than running it on the
        // sender's thread, since it updates UI-bound status state; Dispose unregisters it.
        WeakReferenceMessenger.Default.Register<SignOutRequestedMessage>(this, (_, _) =>
            System.Windows.Application.Current.Dispatcher.BeginInvoke(Initialize));
    }

    /// <summary>
    /// Checks whether the application has already requested a sign-out. 
    /// This method exists since the <see cref="SignOutRequestService"/> could already have sent a message.
    /// At which point handlers are no longer receiving any messages from the messenger.
    /// </summary>
    public void Initialize()
    {
        // Both the message and an explicit call can reach this, so _started makes the status and
        // countdown run at most once per instance.
        if (_disposed || _started || !IsRequested)
        {
            return;
        }

        _started = true;
        _status.Show("Signing out", _requests.Reason ?? "Your session has ended.", SymbolRegular.SignOut24);
        // Not awaited; RunCountdownAsync catches its own exceptions.
        _ = RunCountdownAsync();
    }

    private async Task RunCountdownAsync()
    {
        try
        {
            // Shows 3, 2, 1, 0 with a one-second wait after each value, so completion starts about
            // four seconds after the request.
            for (int seconds = 3; seconds >= 0; seconds--)
            {
                _status.State.Countdown = seconds;
                await Task.Delay(TimeSpan.FromSeconds(1), _countdownCancellation.Token);
            }

            await CompleteAsync(navigateToLogin: true);
        }
        catch (OperationCanceledException) when (_countdownCancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Cancellation from close or dispose is dropped by the filter above; any other failure
            // is logged and written to the notice, which NoticeChanged turns into the retry
            // action.
            _logger.LogError(exception, "Requested sign-out failed");
            _notice.ErrorMessage = "Could not finish signing out. Your project remains open. Please try again.";
        }
    }

    public Task<bool> SignOutBeforeCloseAsync()
    {
        // Stops the countdown so it cannot start a second, navigating sign-out while the window
        // closes.
        _countdownCancellation.Cancel();
        return CompleteAsync(navigateToLogin: false);
    }

    private Task<bool> CompleteAsync(bool navigateToLogin)
    {
        var existing = _completion;
        // A running task is returned even if it was started with a different navigateToLogin; a
        // finished task, successful or not, leads to a fresh attempt.
        if (existing is not null && !existing.IsCompleted)
        {
            return _completion!;
        }

        // Clears the countdown and the retry action so the command cannot be clicked while saving.
        _status.State.Countdown = null;
        _status.State.Message = "Saving your project before signing out...";
        _status.State.ActionCommand = null;
        _completion = CompleteCoreAsync(navigateToLogin);
        return _completion;
    }

    private async Task<bool> CompleteCoreAsync(bool navigateToLogin)
    {
        bool signedOut = await _session.SignOut(navigateToLogin);
        if (!signedOut)
        {
            // Replaces the "Saving..." text with the sign-out reason; errors themselves arrive
            // through the notice.
            _status.State.Message = _requests.Reason ?? "Your session has ended.";
        }

        return signedOut;
    }

    private void NoticeChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Notice changes are ignored unless a sign-out was requested, so other uses of the notice
        // do not touch the status.
        if (_disposed || !IsRequested)
        {
            return;
        }

        // Mirror the sign-out notice in the application status.
        _status.State.SuccessMessage = _notice.HasSavedProject ? _notice.SavedProjectMessage : null;
        _status.State.ErrorMessage = _notice.ErrorMessage;
        _status.State.ActionText = "Try again";
        // Example: a failed autosave sets ErrorMessage while IsSaving is still true, so no command
        // yet; the finally block then clears IsSaving, and this handler runs again and offers
        // _retry.
        _status.State.ActionCommand = _notice.HasError && !_notice.IsSaving ? _retry : null;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set first so repeat calls and late notice or message callbacks do nothing.
        _disposed = true;
        _countdownCancellation.Cancel();
        _countdownCancellation.Dispose();
        _notice.PropertyChanged -= NoticeChanged;
        WeakReferenceMessenger.Default.UnregisterAll(this);
    }
}
