/*
 * Performs the sign-out sequence itself: it prepares the open project, signs out through the auth
 * service, then optionally redirects to login and resets session and project state. Preparation
 * either asks the project manager about unsaved changes or confirms discarding drawings and
 * autosaves. When no login page will follow, the autosave location is shown in a dialog first.
 * Progress and failures are written to SignOutNotice for the UI. Calls made while a sign-out runs
 * get the same task, and after a success later calls return true at once.
 */
using Microsoft.Extensions.Logging;
using NorbeTo.Core.Authentication.Abstractions;
using NorbeTo.Core.Services;
using NorbeTo.Workspaces.Services;
using Wpf.Ui.Controls;

namespace NorbeTo.Services.SignOut;

/// <summary>
/// Coordinates automatic project preservation, server sign-out, session cleanup, and navigation.
/// </summary>
public sealed class SessionSignOutService
{
    private readonly IAuthService _authService;
    private readonly IWindowService _windowService;
    private readonly ISessionResetService _sessionReset;
    private readonly IProjectManagerService _projectManager;
    private readonly IProjectLocalService _localProjects;
    private readonly IContentDialogManager _dialogManager;
    private readonly SignOutNotice _notice;
    private readonly ILogger<SessionSignOutService> _logger;

    /// <summary>
    /// In-flight sign-out, shared with callers that arrive before it finishes.
    /// </summary>
    private Task<bool>? _signOutTask;

    public SessionSignOutService(
        IAuthService authService,
        IWindowService windowService,
        ISessionResetService sessionReset,
        IProjectManagerService projectManager,
        IProjectLocalService localProjects,
        IContentDialogManager dialogManager,
        SignOutNotice notice,
        ILogger<SessionSignOutService> logger)
    {
        _authService = authService ?? throw new ArgumentNullException(nameof(authService));
        _windowService = windowService ?? throw new ArgumentNullException(nameof(windowService));
        _sessionReset = sessionReset ?? throw new ArgumentNullException(nameof(sessionReset));
        _projectManager = projectManager ?? throw new ArgumentNullException(nameof(projectManager));
        _localProjects = localProjects ?? throw new ArgumentNullException(nameof(localProjects));
        _dialogManager = dialogManager ?? throw new ArgumentNullException(nameof(dialogManager));
        _notice = notice ?? throw new ArgumentNullException(nameof(notice));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public bool HasSignedOut { get; private set; }

    private async Task<bool> PrepareProjectAsync()
    {
        // Clears the previous error before a new attempt; IsSaving stays true until the finally
        // block, which keeps the retry command hidden.
        _notice.ErrorMessage = null;
        _notice.IsSaving = true;

        try
        {
            // If the user keeps unsaved drawings, preparation stops before any autosave and the
            // session stays signed in.
            if (!await _projectManager.ConfirmDiscardUnsavedDrawingsAsync())
            {
                _notice.ErrorMessage = "Sign-out paused. Your unsaved drawings are still open. Resolve them before trying again.";
                return false;
            }

            // A null path means nothing was saved; any path from an earlier attempt is left in the
            // notice.
            string? savedPath = await _localProjects.Autosave();
            if (savedPath is not null)
            {
                _notice.SavedProjectPath = savedPath;
            }

            return true;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Automatic project save before sign-out failed");
            _notice.ErrorMessage = "Could not complete the automatic project save. Your project remains open. Try again; if the problem persists, check free disk space and Documents folder permissions.";
            SnackNotification.Error(_notice.ErrorMessage, "Project could not be saved").Send();
            return false;
        }
        finally
        {
            // Runs on every exit, including exceptions, so the retry action can reappear.
            _notice.IsSaving = false;
        }
    }

    public Task<bool> SignOut(bool navigateToLogin = true, bool confirmUnsavedChanges = false)
    {
        if (HasSignedOut)
        {
            // Repeat calls after a successful sign-out succeed without touching any service again.
            return Task.FromResult(true);
        }

        var existingTask = _signOutTask;
        if (existingTask is not null && !existingTask.IsCompleted)
        {
            // The later caller's arguments are ignored while the first attempt runs.
            return _signOutTask!;
        }

        _signOutTask = SignOutCore(navigateToLogin, confirmUnsavedChanges);
        return _signOutTask;
    }

    private async Task<bool> SignOutCore(bool navigateToLogin, bool confirmUnsavedChanges)
    {
        try
        {
            // With confirmUnsavedChanges the project manager decides alone and no autosave
            // happens; the notice is not updated in that branch.
            bool prepared = confirmUnsavedChanges
                ? await _projectManager.UnsavedInfo()
                : await PrepareProjectAsync();

            if (!prepared)
            {
                return false;
            }

            // Without the login page to return to, show the result of the automatic save explicitly.
            if (!navigateToLogin && _notice.HasSavedProject)
            {
                await _dialogManager.ShowInfoIconCloseAsync(
                    "Project saved automatically",
                    _notice.SavedProjectMessage!,
                    SymbolRegular.ArrowExit20);
            }
            await _authService.SignOut();
            // Set right after the server sign-out, before navigation and resets; if those throw,
            // this call returns false but later calls return true.
            HasSignedOut = true;

            if (navigateToLogin)
            {
                _windowService.RedirectToLogin();
            }

            // Session and project state are cleared only after the auth sign-out succeeded, so a
            // failure above leaves the project open.
            _sessionReset.Reset();
            _projectManager.ResetProject();
            return true;
        }
        catch (Exception exception)
        {
            // Covers failures from UnsavedInfo, the dialog, the auth call, navigation and the
            // resets; PrepareProjectAsync handles its own exceptions.
            _logger.LogError(exception, "Sign-out failed after project preparation");
            _notice.ErrorMessage = "Could not sign out. Your project has been preserved. Please try again.";
            SnackNotification.Error(_notice.ErrorMessage, "Sign-out failed").Send();
            return false;
        }
    }
}
