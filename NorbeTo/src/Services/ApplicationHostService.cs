using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NorbeTo.Core;
using NorbeTo.Core.Authentication;
using NorbeTo.Core.Authentication.Abstractions;
using NorbeTo.Core.Messages;
using NorbeTo.Core.Services;
using NorbeTo.Views.Windows;
using System.Windows.Media;
using Wpf.Ui.Appearance;

namespace NorbeTo.Services;

/// <summary>
/// Manages the application lifetime, ensuring that update checks run before
/// presenting the main window so that core flows operate on current bits.
/// </summary>
public class ApplicationHostService(IServiceProvider serviceProvider) : IHostedService
{
    private readonly IServiceProvider _serviceProvider = serviceProvider;
    /// <summary>
    /// Window service, update manager and logger are resolved once at construction, so they must be
    /// registered before this hosted service is created.
    /// </summary>
    private readonly IWindowService _windowService = serviceProvider.GetRequiredService<IWindowService>();
    private readonly ApplicationUpdateManager _updateManager = serviceProvider.GetRequiredService<ApplicationUpdateManager>();
    private readonly ILogger<ApplicationHostService> _logger = serviceProvider.GetRequiredService<ILogger<ApplicationHostService>>();

    /// <summary>
    /// Starts the host service by applying accent color, ensuring directories,
    /// subscribing to unauthorized token messages, attempting an update with
    /// splash UI, and then routing to the proper window.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Apply accent color early so UI appears consistent
        ApplicationAccentColorManager.Apply(Color.FromRgb(0, 255, 255), ApplicationTheme.Light, false, false);
        // Folders are created before the update and sign-in steps, which may read or write under
        // them.
        AppPaths.EnsureDirectoriesExist();

        // Subscribe to messenger events at startup to keep code centralized
        WeakReferenceMessenger.Default.Register<HttpRequestUnauthorizedMessage>(this, ApplicationHostService_UnauthorizedResponseReceived);

        // Attempt update with a splash window (splash is shown inside TryUpdateWithSplash)
        await _updateManager.TryUpdateWithSplash<SplashWindow>(cancellationToken);

        // The update step may return normally after cancellation, so check again before opening
        // any window.
        cancellationToken.ThrowIfCancellationRequested();

        // Runs only after the update attempt, so the token check sees whatever state the update
        // left behind.
        if (ShouldUserAuthenticate())
        {
            _windowService.RedirectToLogin();
        }
        else
        {
            _windowService.RedirectToMain();
        }
    }

    /// <summary>
    /// Stops the service and unregisters any outstanding messenger subscriptions.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Removes the unauthorized-message handler registered in StartAsync, so no redirect
        // happens during shutdown.
        WeakReferenceMessenger.Default.UnregisterAll(this);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Determines whether the user should be redirected to the login flow based on jwt token validity.
    /// </summary>
    /// <returns>True when the user should authenticate; otherwise false.</returns>
    private bool ShouldUserAuthenticate()
    {
        var jwtManager = _serviceProvider.GetRequiredService<IJwtManager>();
        return !jwtManager.HasValidToken();
    }

    /// <summary>
    /// Handles unauthorized HTTP responses by redirecting to login when sign-out was not user-initiated.
    /// </summary>
    private void ApplicationHostService_UnauthorizedResponseReceived(object sender, HttpRequestUnauthorizedMessage e)
    {
        // Resolved on each message rather than cached, so the current sign-out state is read.
        var signOutRequestService = _serviceProvider.GetRequiredService<SignOutRequestService>();
        // A user-initiated sign-out also produces unauthorized responses; redirecting then would
        // open sign-in a second time.
        if (signOutRequestService.IsSignOutRequested)
        {
            return;
        }
        _windowService.RedirectToLogin();
    }
}
