/*
 * Shows announcement windows over the loaded main window and records which announcements have been
 * seen through a state store. The startup path waits one second, finds the main window, then on
 * its dispatcher picks either the getting-started page or, if its id is unseen, the what's-new
 * page. The awaiting methods finish when the announcement window closes, so callers can show
 * announcements one after another. Each window opened through ShowWindow marks its definition's id
 * as seen when it closes, if the definition has an id.
 */
using Microsoft.Extensions.DependencyInjection;
using NorbeTo.Core.Payments.Subscriptions;
using NorbeTo.Core.Services;
using NorbeTo.Core.Services.Abstractions;
using NorbeTo.Services.Presentation;
using NorbeTo.ViewModels.Announcement;
using NorbeTo.Views.Windows;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace NorbeTo.Services.Announcement;

public sealed class AnnouncementService(
    IWindowService windowService,
    IAnnouncementStateStore stateStore,
    WhatsNewPageDefinition whatsNewDefinition,
    GettingStartedPageDefinition gettingStartedDefinition,
    WelcomeCreditsPageDefinition welcomeCreditsDefinition,
    TrialActivationPageDefinition trialActivationDefinition,
    SubscriptionActivationPageDefinition subscriptionActivationDefinition) : IAnnouncementService
{
    private readonly IWindowService _windowService = windowService ?? throw new ArgumentNullException(nameof(windowService));
    private readonly IAnnouncementStateStore _stateStore = stateStore ?? throw new ArgumentNullException(nameof(stateStore));
    private readonly WhatsNewPageDefinition _whatsNewDefinition = whatsNewDefinition ?? throw new ArgumentNullException(nameof(whatsNewDefinition));
    private readonly GettingStartedPageDefinition _gettingStartedDefinition = gettingStartedDefinition ?? throw new ArgumentNullException(nameof(gettingStartedDefinition));
    private readonly WelcomeCreditsPageDefinition _welcomeCreditsDefinition = welcomeCreditsDefinition ?? throw new ArgumentNullException(nameof(welcomeCreditsDefinition));
    private readonly TrialActivationPageDefinition _trialActivationDefinition = trialActivationDefinition ?? throw new ArgumentNullException(nameof(trialActivationDefinition));
    private readonly SubscriptionActivationPageDefinition _subscriptionActivationDefinition = subscriptionActivationDefinition ?? throw new ArgumentNullException(nameof(subscriptionActivationDefinition));

    public async Task ShowStartupAnnouncementAsync(bool showGettingStarted)
    {
        await Task.Delay(TimeSpan.FromSeconds(1));

        // Falls back to the application's main window when the window service's current window is
        // not a MainWindow.
        if (_windowService.CurrentWindow is not MainWindow mainWindow)
        {
            mainWindow = Application.Current?.MainWindow as MainWindow;
        }

        // If no loaded main window exists after the delay, the startup announcement is skipped,
        // not retried.
        if (mainWindow?.IsLoaded != true)
        {
            return;
        }

        IAnnouncementPageDefinition? definition = null;

        // The choice runs on the main window's dispatcher at Background priority, so the state
        // store is read and written on the UI thread; the captured definition is read only after
        // this await completes.
        await mainWindow.Dispatcher.InvokeAsync(() =>
        {
            if (showGettingStarted)
            {
                // Showing getting-started suppresses what's-new: its id is marked seen, so a later
                // startup without getting-started shows nothing. The what's-new definition must
                // have an Id, or .Value throws.
                _stateStore.MarkIdSeen(_whatsNewDefinition.Id!.Value);
                definition = _gettingStartedDefinition;
                return;
            }

            if (!_stateStore.HasSeenId(_whatsNewDefinition.Id!.Value))
            {
                definition = _whatsNewDefinition;
            }
        }, DispatcherPriority.Background);

        if (definition is null)
        {
            return;
        }

        await ShowAndWaitForCloseAsync(definition);
    }

    public Task ShowWelcomeCreditsAnnouncementAsync()
    {
        return ShowAndWaitForCloseAsync(_welcomeCreditsDefinition);
    }

    public void Show(IAnnouncementPageDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ShowWindow(definition);
    }

    public Task ShowAndWaitAsync(IAnnouncementPageDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        return ShowAndWaitForCloseAsync(definition);
    }

    /// <summary>
    /// Any state other than TrialAvailable or SubscriptionAvailable returns false and shows
    /// nothing; otherwise the window is shown without waiting for it to close.
    /// </summary>
    public bool ShowSubscriptionActivation(SubscriptionActivationState state)
    {
        IAnnouncementPageDefinition? definition = state switch
        {
            SubscriptionActivationState.TrialAvailable => _trialActivationDefinition,
            SubscriptionActivationState.SubscriptionAvailable => _subscriptionActivationDefinition,
            _ => null
        };

        if (definition is null)
        {
            return false;
        }

        Show(definition);
        return true;
    }

    private async Task ShowAndWaitForCloseAsync(IAnnouncementPageDefinition definition)
    {
        if (_windowService.CurrentWindow is not MainWindow mainWindow)
        {
            mainWindow = Application.Current?.MainWindow as MainWindow;
        }

        if (mainWindow?.IsLoaded != true)
        {
            return;
        }

        // RunContinuationsAsynchronously keeps the caller's continuation from running inline
        // inside the window's Closed handler.
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        await mainWindow.Dispatcher.InvokeAsync(() =>
        {
            // Loaded state is checked again because it can change before the dispatcher runs this
            // callback; completing here keeps the caller from waiting forever.
            if (!mainWindow.IsLoaded)
            {
                closed.TrySetResult();
                return;
            }

            AnnouncementWindow announcementWindow = ShowWindow(definition);

            // A window that is not visible counts as already closed, so the await ends at once
            // instead of waiting for a Closed event.
            if (!announcementWindow.IsVisible)
            {
                closed.TrySetResult();
                return;
            }

            announcementWindow.Closed += (_, _) => closed.TrySetResult();
        }, DispatcherPriority.Background);

        await closed.Task;
    }

    private AnnouncementWindow ShowWindow(IAnnouncementPageDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);

        AnnouncementWindow announcementWindow = _windowService.ShowSingleWindow<AnnouncementWindow>(definition);

        if (definition.Id is int id)
        {
            // The id is marked seen on close, not on show, so a window that is still open is not
            // yet recorded as seen.
            announcementWindow.Closed += (_, _) => _stateStore.MarkIdSeen(id);
        }

        return announcementWindow;
    }
}
