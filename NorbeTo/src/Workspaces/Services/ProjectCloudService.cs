/*
 * Keeps the editor's open project in step with cloud storage: it renames, saves, shares, loads and
 * refreshes cloud projects, runs the slow steps in processing windows and shows failures in
 * dialogs. Cloud details such as id, owner, version, pending-save and resolution flags live in
 * _state, which counts only while _boundProjectContextId equals the project manager's
 * ActiveProjectContextId. Public entry points first move onto the UI dispatcher, and rename, save
 * and update run under the project manager's OperationLock. Saving goes SaveAsync →
 * SaveAttemptAsync → SaveCoreAsync → PrepareSaveAsync and the upload, and a version conflict loops
 * back through an update-and-retry. After awaits, the code checks the active context and signed-in
 * user again and drops the result if either changed.
 */
using NorbeTo.Core.Projects.Cloud;
using NorbeTo.Core.Projects.Cloud.Contracts;
using NorbeTo.Core.Workspaces;
using static NorbeTo.Core.Workspaces.ProjectDefinition;
using NorbeTo.Services;
using System.Net;
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace NorbeTo.Workspaces.Services;

public sealed class ProjectCloudService : IProjectCloudService
{
    private readonly ProjectManagerBaseService _projectManager;
    private readonly IProjectCloudStorageService _cloudProjects;
    private readonly IContentDialogManager _dialogManager;
    private readonly IProcessingWindowService _processingWindowService;
    private readonly ICloudProjectShareDialogService _shareDialogs;
    private readonly ICloudProjectDetailsDialogService _detailsDialogs;
    /// <summary>
    /// Cloud details of the project open in the editor, or null. Code reads it only while
    /// _boundProjectContextId still equals ActiveProjectContextId, so details kept from a project
    /// that was since replaced are ignored rather than applied to the new one.
    /// </summary>
    private CloudProjectState? _state;
    /// <summary>
    /// Editor context that _state belongs to, -1 before anything is bound. SaveAsync rebinds it to
    /// the current context and resets _state when the two differ. A finished save or cloud load
    /// sets it right after assigning _state.
    /// </summary>
    private int _boundProjectContextId = -1;

    public ProjectSource Source => ProjectSource.Cloud;
    public string? CurrentUserId => _cloudProjects.CurrentUserId;

    public ProjectCloudService(
        ProjectManagerBaseService projectManager,
        IProjectCloudStorageService cloudProjects,
        IContentDialogManager dialogs,
        IProcessingWindowService processingWindow,
        ICloudProjectShareDialogService shareDialogs,
        ICloudProjectDetailsDialogService detailsDialogs)
    {
        _projectManager = projectManager ?? throw new ArgumentNullException(nameof(projectManager));
        _cloudProjects = cloudProjects ?? throw new ArgumentNullException(nameof(cloudProjects));
        _dialogManager = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
        _processingWindowService = processingWindow ?? throw new ArgumentNullException(nameof(processingWindow));
        _shareDialogs = shareDialogs ?? throw new ArgumentNullException(nameof(shareDialogs));
        _detailsDialogs = detailsDialogs ?? throw new ArgumentNullException(nameof(detailsDialogs));
    }
    /// <summary>
    /// Flags the bound state as needing resolution and marks the editor unsaved, but only when the
    /// project id and owner match what is bound to the active context; calls for any other project
    /// are ignored. ShareAsync and the saved notification call it when the share dialog returns
    /// false. Once NeedsResolution is set, rename is refused with a conflict and ShareAsync saves
    /// before sharing again.
    /// </summary>
    public void CloudProjectDeleted(Guid projectId, string ownerUserId)
    {
        if (_boundProjectContextId != _projectManager.ActiveProjectContextId ||
            _state?.Id != projectId ||
            _state.UserId != ownerUserId)
            return;
        _state.RequireResolution();
        _projectManager.MarkUnsaved(true);
    }

    public async Task<ProjectResponse> RenameAsync(
        Guid projectId,
        string name,
        string? version,
        string ownerUserId,
        CancellationToken ct,
        string? folder = null)
    {
        // A call from a background thread is re-run on the UI dispatcher. InvokeAsync yields a
        // task of a task, so Unwrap awaits the rename itself. The other public methods start the
        // same way.
        var dispatcher = Application.Current.Dispatcher;
        if (!dispatcher.CheckAccess())
            return await dispatcher.InvokeAsync(() => RenameAsync(
                projectId, name, version, ownerUserId, ct, folder)).Task.Unwrap();

        // Serialises the rename with saves and cloud updates, which take the same OperationLock.
        // The release in finally runs on every exit, including the early throws below.
        await _projectManager.OperationLock.WaitAsync(ct);
        try
        {
            // The owner passed in must still be the signed-in account; if the account changed, the
            // rename is cancelled.
            if (ownerUserId != CurrentUserId)
                throw new OperationCanceledException("The signed-in account changed.");

            var activeProjectContextId = _projectManager.ActiveProjectContextId;
            // Local state is used only when it is bound to the active context and describes this
            // same project and owner. Renaming a cloud project that is not open here gives null,
            // so only the server is updated.
            var state = _boundProjectContextId == activeProjectContextId &&
                _state?.Id == projectId &&
                _state.UserId == ownerUserId
                ? _state
                : null;
            // A rename is refused while a save is still unconfirmed or after CloudProjectDeleted
            // has flagged the project; the second case surfaces as an HTTP 409 conflict.
            if (state?.HasPendingSave == true)
                throw new InvalidOperationException("Retry the pending cloud save before renaming this project.");
            if (state?.NeedsResolution == true)
                throw new ProjectApiException(HttpStatusCode.Conflict);

            // The bound state's version takes precedence; the caller's version is used only when
            // the project is not bound here.
            var requestVersion = state?.Version ?? version;
            var result = await _cloudProjects.RenameAsync(
                projectId, name, requestVersion!, ct, folder);
            // The editor may have moved on during the server call, so the result is applied
            // locally only if _state is still the same object, the context is unchanged and the
            // same user is signed in. The server result is returned in every case.
            if (state is not null &&
                ReferenceEquals(state, _state) &&
                activeProjectContextId == _projectManager.ActiveProjectContextId &&
                ownerUserId == CurrentUserId)
            {
                state.AcceptRename(requestVersion, result);
                _projectManager.RenameCurrentProject(result.Name, result.UpdatedAt);
            }
            return result;
        }
        finally
        {
            _projectManager.OperationLock.Release();
        }
    }
    /// <summary>
    /// Runs one save: it gets the target state, captures the cover and editor content, uploads in a
    /// progress window, then binds the state and marks the editor saved. It returns false when
    /// nothing was uploaded (details dialog dismissed, or the context or user changed first). It
    /// returns true once the upload step has run, even if the editor moved on meanwhile. A
    /// ProjectVersionConflictException from the upload reaches SaveAttemptAsync.
    /// </summary>
    private async Task<bool> SaveCoreAsync(
        ProjectDefinition document,
        string userId,
        int activeProjectContextId,
        bool saveAs,
        CancellationToken ct)
    {
        var state = await PrepareSaveAsync(document, userId, saveAs);
        if (state is null)
            return false;

        // Capturing the cover awaits, and the context or account can change meanwhile, so both are
        // checked again before anything goes up.
        var cover = await _projectManager.CaptureProjectCoverAsync(ct);
        if (state.UserId != userId || activeProjectContextId != _projectManager.ActiveProjectContextId)
            return false;

        // Assigned inside the progress callback and read only after RunSaveWithProgressAsync has
        // completed.
        ProjectDefinition saved = default!;
        // The editor is captured as the local save does, under the cloud name and origin.
        var project = _projectManager.CaptureProject(state.Name, ProjectSource.Cloud);
        await RunSaveWithProgressAsync(document, cover?.Url!,
        async (progress, saveCt) =>
        {
            progress.Message(state.HasPendingSave
                ? "Confirming the previous save…"
                : "Uploading project…");
            saved = await _cloudProjects.SaveAsync(
                state, project, cover?.BlobId, saveCt);
        }, ct);

        // If the project or account changed during the upload, the upload stands but nothing is
        // bound, so _state never points into a context the save did not come from. True still
        // tells the caller the save happened.
        if (activeProjectContextId != _projectManager.ActiveProjectContextId ||
            state.UserId != CurrentUserId)
            return true;
        // The editor is compared with what went up (a confirmed pending save is the earlier
        // capture): content changed during the upload leaves it unsaved, as a local save does.
        // The cloud state is bound either way, so the next save updates this project.
        var finalized = _projectManager.AcceptSaved(saved, saved);
        _state = state;
        _boundProjectContextId = _projectManager.ActiveProjectContextId;
        // When content changed during the upload, the project stays unsaved and the share prompt
        // is skipped.
        if (!finalized)
            return true;

        ShowSavedNotification(state.Id!.Value, _projectManager.CurrentProject!.Name!, state.UserId);
        return true;
    }


    /// <summary>
    /// Wraps one SaveCoreAsync call and maps it to SaveAttemptResult. The result is Saved or
    /// NotSaved, or Conflict after the user chose to update from the cloud and that update returned
    /// true; Conflict makes SaveAsync save again.
    /// </summary>
    private async Task<SaveAttemptResult> SaveAttemptAsync(
        ProjectDefinition document,
        string userId,
        int activeProjectContextId,
        bool saveAs,
        CancellationToken ct)
    {
        try
        {
            var saved = await SaveCoreAsync(
                document, userId, activeProjectContextId, saveAs, ct);
            return saved ? SaveAttemptResult.Saved : SaveAttemptResult.NotSaved;
        }
        catch (ProjectVersionConflictException)
        {
            // A version conflict turns into a user choice, run under the lock this save holds.
            // Update merges the cloud copy into the editor and saves again on its version; Save
            // as new saves a copy under new details; anything else cancels it.
            var choice = await _dialogManager.ShowAsync(DialogKey.CloudProjectChanged, null, ct);
            // Save as new recurses with saveAs true, so PrepareSaveAsync asks for fresh details.
            // Another conflict there shows the dialog again.
            if (choice == ContentDialogResult.Secondary)
                return await SaveAttemptAsync(document, userId, activeProjectContextId, true, ct);
            // A dismissed dialog, or an update returning false, gives NotSaved. Exceptions from
            // the update propagate to SaveAsync's error dialog.
            return choice == ContentDialogResult.Primary && await UpdateFromCloudCoreAsync(ct)
                ? SaveAttemptResult.Conflict
                : SaveAttemptResult.NotSaved;
        }
    }

    /// <summary>
    /// Opens the share dialog for the bound cloud project and saves first when the editor or the
    /// cloud state is not settled.
    /// </summary>
    public async Task ShareAsync(CancellationToken ct = default)
    {
        var dispatcher = Application.Current.Dispatcher;
        if (!dispatcher.CheckAccess())
        {
            await dispatcher.InvokeAsync(() => ShareAsync(ct)).Task.Unwrap();
            return;
        }

        var activeProjectContextId = _projectManager.ActiveProjectContextId;
        // Nothing happens when the open project is not a cloud project bound to the active context
        // or has no cloud id yet.
        if (_projectManager.CurrentProject!.Source != Source ||
            _boundProjectContextId != activeProjectContextId ||
            _state?.Id is null)
            return;
        var userId = _state.UserId;
        if (userId != CurrentUserId)
            throw new OperationCanceledException("The signed-in account changed.");
        // Unsaved edits, an unconfirmed save or a resolution flag trigger a normal save first.
        // ShareAsync holds no lock itself, so SaveAsync can take OperationLock.
        if (_projectManager.IsUnsaved ||
            _state.HasPendingSave ||
            _state.NeedsResolution)
        {
            if (!await SaveAsync(saveAs: false, ct))
                return;
            ct.ThrowIfCancellationRequested();
            // The save awaits dialogs and an upload, so the context, account, unsaved flag and
            // bound id are all checked again. Any change ends the share without a message.
            if (activeProjectContextId != _projectManager.ActiveProjectContextId ||
                userId != CurrentUserId ||
                _projectManager.IsUnsaved ||
                _state?.Id is null)
                return;
        }

        var projectId = _state.Id.Value;
        var projectName = _state.Name!;
        // A false result from the share dialog goes to CloudProjectDeleted, which flags the
        // project only if it is still the one bound.
        if (!await _shareDialogs.ShowAsync(projectId, projectName, userId))
            CloudProjectDeleted(projectId, userId);
    }

    /// <summary>
    /// Shows a success snackbar whose Share action opens the share dialog for the project just
    /// saved. The id, name and owner are captured now, so a later click still targets that project,
    /// and CloudProjectDeleted ignores it if another project is bound by then.
    /// </summary>
    private void ShowSavedNotification(Guid projectId, string projectName, string ownerUserId)
    {
        var notification = new SnackNotification
        {
            Title = "Project Saved",
            Message = "Would you like to share this project? You can also share it later from the Projects page.",
            Severity = InfoBarSeverity.Success,
            Appearance = ControlAppearance.Secondary,
            Icon = SymbolRegular.Share24
        };

        notification.WithAction("Share", async () =>
        {
            if (!await _shareDialogs.ShowAsync(projectId, projectName, ownerUserId))
                CloudProjectDeleted(projectId, ownerUserId);
        }).Send();
    }

    /// <summary>
    /// Shows a processing window that cannot be cancelled and displays the project's name and cover
    /// while save runs. The bar stays indeterminate until save returns, then fills. The bool from
    /// RunAsync is handed back to the caller.
    /// </summary>
    private Task<bool> RunSaveWithProgressAsync(
        ProjectDefinition project,
        string? coverUrl,
        Func<IProcessingProgressReporter, CancellationToken, Task> save,
        CancellationToken ct) =>
        _processingWindowService.RunAsync(
            new ProcessingWindowOptions
            {
                Title = "Saving project to cloud",
                Subtitle = "Preparing project…",
                Icon = SymbolRegular.Save24,
                InfoIcon = SymbolRegular.Cloud24,
                InfoTitle = project.Name ?? "Project",
                InfoDetails = "Cloud project",
                ImageUri = coverUrl,
                ImageStretch = Stretch.UniformToFill,
                CanCancel = false
            },
            async (progress, saveCt) =>
            {
                progress.Indeterminate();
                await save(progress, saveCt);
                progress.Progress(1);
            },
            ct);

    // ── Load ────────────────────────────────────────────────────────────

    public Task LoadAsync(Uri projectUri, CancellationToken ct) =>
        LoadFromUrl(projectUri, ct);

    /// <summary>
    /// Downloads before asking anything, so a failing download never triggers the unsaved-changes
    /// prompt, and a false answer there stops the load. Unlike LoadCloudProjectAsync, no cloud
    /// state is bound here.
    /// </summary>
    public async Task LoadFromUrl(Uri projectUrl, CancellationToken ct)
    {
        var project = await _cloudProjects.LoadFromUrlAsync(projectUrl, ct);
        if (!await _projectManager.UnsavedInfo())
            return;

        var merge = false;
        if (_projectManager.HasCurrentProject)
        {
            // With a project already open, the user picks how to proceed: None aborts, Secondary
            // merges into the current project, and any other choice opens the download in its
            // place.
            var choice = await _dialogManager.ShowAsync(DialogKey.OpenOrMergeProject, null, default);
            if (choice == ContentDialogResult.None)
                return;
            merge = choice == ContentDialogResult.Secondary;
        }

        // The dialog was given no token, so a cancellation requested while it was open is honoured
        // here, before the editor is touched.
        ct.ThrowIfCancellationRequested();
        await OpenInEditorAsync(project, merge, ct);
    }

    public Task LoadFromCloud(Guid projectId, CancellationToken ct) =>
        LoadCloudProjectAsync(projectId, null, ct);

    public Task LoadFromSharedCloud(string token, CancellationToken ct) =>
        LoadCloudProjectAsync(null, token, ct);

    /// <summary>
    /// Loads a cloud project by id or by share token, whichever is non-null, and binds its state
    /// once it is open. The unsaved prompt and the download both await. After each, the code checks
    /// that the same document object is still current and the same user is signed in, and stops
    /// quietly otherwise.
    /// </summary>
    private async Task LoadCloudProjectAsync(Guid? projectId, string? token, CancellationToken ct)
    {
        var dispatcher = Application.Current.Dispatcher;
        if (!dispatcher.CheckAccess())
        {
            await dispatcher.InvokeAsync(() => LoadCloudProjectAsync(projectId, token, ct)).Task.Unwrap();
            return;
        }

        var document = _projectManager.CurrentProject!;
        var userId = CurrentUserId;
        if (string.IsNullOrWhiteSpace(userId))
            throw new InvalidOperationException("Sign in to open your cloud projects.");
        if (!await _projectManager.UnsavedInfo())
            return;
        if (!ReferenceEquals(document, _projectManager.CurrentProject) ||
            userId != CurrentUserId)
            return;
        // Snapshot of the editor taken before the download. If the content differs afterwards,
        // edits were made while waiting, and the user is asked about unsaved changes again.
        var beforeDownload = _projectManager.CaptureProject(document.Name, document.Source);
        var loaded = projectId is { } id
            ? await _cloudProjects.LoadAsync(id, ct)
            : await _cloudProjects.LoadSharedAsync(token!, ct);
        if (!ReferenceEquals(document, _projectManager.CurrentProject) ||
            userId != CurrentUserId)
            return;
        if (!_projectManager.IsCurrentContent(beforeDownload) &&
            !await _projectManager.UnsavedInfo())
            return;
        if (!ReferenceEquals(document, _projectManager.CurrentProject) ||
            userId != CurrentUserId)
            return;
        // OpenInEditorAsync returns false on cancellation. The state is bound only when the loaded
        // project object itself became current, so a project replaced during opening leaves _state
        // untouched.
        if (!await OpenInEditorAsync(loaded.Project, false, ct, loaded.CoverUrl))
            return;
        if (!ReferenceEquals(_projectManager.CurrentProject, loaded.Project) ||
            userId != CurrentUserId)
            return;
        _state = loaded.State;
        _boundProjectContextId = _projectManager.ActiveProjectContextId;
    }

    /// <summary>
    /// Captures the context before waiting for OperationLock, so a project switch while queued
    /// makes it return false. Unsaved drawings must be discarded first, and the context is checked
    /// again after that prompt. Cancellation returns false quietly; other failures, including the
    /// precondition errors of UpdateFromCloudCoreAsync, are shown in a dialog and return false.
    /// </summary>
    public async Task<bool> UpdateFromCloudAsync(CancellationToken ct = default)
    {
        var dispatcher = Application.Current.Dispatcher;
        if (!dispatcher.CheckAccess())
            return await dispatcher.InvokeAsync(() => UpdateFromCloudAsync(ct)).Task.Unwrap();

        var contextId = _projectManager.ActiveProjectContextId;
        await _projectManager.OperationLock.WaitAsync(ct);
        try
        {
            if (contextId != _projectManager.ActiveProjectContextId ||
                !await _projectManager.ConfirmDiscardUnsavedDrawingsAsync() ||
                contextId != _projectManager.ActiveProjectContextId)
                return false;
            return await UpdateFromCloudCoreAsync(ct);
        }
        catch (OperationCanceledException) { return false; }
        catch (Exception ex)
        {
            await _dialogManager.ShowInfoIconCloseAsync(
                "Update project", ex.Message, SymbolRegular.ErrorCircle24, default);
            return false;
        }
        finally { _projectManager.OperationLock.Release(); }
    }

    /// <summary>
    /// Downloads the latest copy of the bound project and merges it into the editor. It takes no
    /// lock itself; its callers already hold OperationLock, whether UpdateFromCloudAsync or a save
    /// resolving a conflict. It throws when nothing is bound, when another user is signed in, or
    /// when a save is unconfirmed.
    /// </summary>
    private async Task<bool> UpdateFromCloudCoreAsync(CancellationToken ct)
    {
        var previousState = _state;
        var contextId = _projectManager.ActiveProjectContextId;
        if (_boundProjectContextId != contextId ||
            previousState?.Id is not { } projectId)
            throw new InvalidOperationException("Open a cloud project before updating it.");
        if (previousState.UserId != CurrentUserId)
            throw new OperationCanceledException("The signed-in account changed.");
        if (previousState.HasPendingSave)
            throw new InvalidOperationException("Retry the pending cloud save before updating this project.");
        return await _processingWindowService.RunAsync(
            new ProcessingWindowOptions
            {
                Title = "Updating cloud project",
                Subtitle = "Downloading the latest project…",
                Icon = SymbolRegular.ArrowClockwise24,
                InfoIcon = SymbolRegular.Cloud24,
                InfoTitle = previousState.Name,
                InfoDetails = "Cloud project",
                CanCancel = false
            },
            async (progress, updateCt) =>
            {
                progress.Indeterminate();
                var loaded = await _cloudProjects.LoadAsync(projectId, updateCt);
                var updatedState = loaded.State;
                // The download must describe the same project and owner and carry a non-blank
                // version, or the merge is refused.
                if (updatedState?.Id != projectId ||
                    updatedState.UserId != previousState.UserId ||
                    string.IsNullOrWhiteSpace(updatedState.Version))
                    throw new InvalidDataException("The downloaded project does not match the current cloud project.");
                progress.Message("Merging project changes…");
                // The merge runs through the UI dispatcher, where the context, the identity of
                // _state and the user are checked again. Any change throws
                // OperationCanceledException.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    updateCt.ThrowIfCancellationRequested();
                    if (contextId != _projectManager.ActiveProjectContextId ||
                        !ReferenceEquals(previousState, _state) ||
                        previousState.UserId != CurrentUserId)
                        throw new OperationCanceledException("The active cloud project changed.");
                    // Undo and redo of the merge swap _state between the state before and after
                    // it, so the cloud version follows the editor content. Each swap happens only
                    // in the same context, for the same user, and when _state still holds the
                    // value the opposite step left.
                    _projectManager.UpdateFromCloud(
                        loaded.Project,
                        onUndo: () =>
                        {
                            if (contextId == _projectManager.ActiveProjectContextId &&
                                ReferenceEquals(updatedState, _state) &&
                                previousState.UserId == CurrentUserId)
                                _state = previousState;
                        },
                        onRedo: () =>
                        {
                            if (contextId == _projectManager.ActiveProjectContextId &&
                                ReferenceEquals(previousState, _state) &&
                                updatedState.UserId == CurrentUserId)
                                _state = updatedState;
                        });
                });
                progress.Progress(1);
            },
            ct);
    }

    /// <summary>
    /// Applies a project to the editor inside a processing window, either replacing the current
    /// project or merging into it. The image prefers coverUrl and falls back to the project's own
    /// CoverUrl when coverUrl is blank. Cancellation is reported as false; other exceptions reach
    /// the caller.
    /// </summary>
    private async Task<bool> OpenInEditorAsync(
        ProjectDefinition project,
        bool merge,
        CancellationToken ct,
        string? coverUrl = null)
    {
        try
        {
            return await _processingWindowService.RunAsync(new ProcessingWindowOptions
            {
                Title = merge ? "Merging project" : "Loading project",
                Subtitle = "Preparing project…",
                Icon = SymbolRegular.FolderOpen24,
                InfoIcon = SymbolRegular.Cloud24,
                InfoTitle = project.Name ?? "Project",
                InfoDetails = "Cloud project",
                ImageUri = string.IsNullOrWhiteSpace(coverUrl) ? project.CoverUrl : coverUrl,
                ImageStretch = Stretch.UniformToFill,
                CanCancel = false
            }, async (progress, progressCt) =>
            {
                progress.Indeterminate();
                progress.Message("Loading project content…");
                await _projectManager.ApplyToEditorAsync(project, merge, progressCt);
            }, ct);
        }
        catch (OperationCanceledException) { return false; }
    }

    // ── Save ────────────────────────────────────────────────────────────

    public async Task<bool> SaveAsync(bool saveAs = false, CancellationToken ct = default)
    {
        // The document and context are captured before waiting for the lock. If another operation
        // switched the project meanwhile, the save returns false instead of saving something else.
        var dispatcher = Application.Current.Dispatcher;
        if (!dispatcher.CheckAccess())
            return await dispatcher.InvokeAsync(() => SaveAsync(saveAs, ct)).Task.Unwrap();

        var document = _projectManager.CurrentProject!;
        var activeProjectContextId = _projectManager.ActiveProjectContextId;
        await _projectManager.OperationLock.WaitAsync(ct);
        try
        {
            if (activeProjectContextId != _projectManager.ActiveProjectContextId ||
                !await _projectManager.ConfirmDiscardUnsavedDrawingsAsync())
                return false;

            var userId = CurrentUserId;
            if (string.IsNullOrWhiteSpace(userId))
                throw new InvalidOperationException("Sign in to save projects to the cloud.");
            // State from an earlier context is dropped and this context becomes bound, so
            // PrepareSaveAsync treats the project as new and asks for details instead of
            // overwriting the old cloud project.
            if (_boundProjectContextId != activeProjectContextId)
            {
                _state = null;
                _boundProjectContextId = activeProjectContextId;
            }

            var result = await SaveAttemptAsync(
                document, userId, activeProjectContextId, saveAs, ct);
            // Each retry after a conflict passes saveAs false, so the retry saves the updated state
            // instead of asking for new details again. The loop ends only when the user declines
            // the resolution dialog or a save completes.
            while (result == SaveAttemptResult.Conflict)
                result = await SaveAttemptAsync(
                    document, userId, activeProjectContextId, false, ct);

            // Only Saved counts as success. Cancellation returns false quietly, and any other
            // exception is shown in a Save project dialog.
            return result == SaveAttemptResult.Saved;
        }
        catch (OperationCanceledException) { return false; }
        catch (Exception ex)
        {
            await _dialogManager.ShowInfoIconCloseAsync(
                "Save project", ex.Message, SymbolRegular.ErrorCircle24, default);
            return false;
        }
        finally { _projectManager.OperationLock.Release(); }
    }

    /// <summary>
    /// Returns the state to save into, or null when the user dismisses the details dialog. An
    /// existing state is reused without a dialog; Save as drops it unless a save is still pending,
    /// which must be confirmed first.
    /// </summary>
    private async Task<CloudProjectState?> PrepareSaveAsync(
        ProjectDefinition project, string userId, bool saveAs)
    {
        var state = _state;
        if (saveAs && state?.HasPendingSave != true)
            state = null;
        // An existing state owned by another account is refused rather than saved over.
        if (state is not null && state.UserId != userId)
            throw new InvalidOperationException(
                "This cloud project was opened under another account. Use Save as to create a copy.");
        if (state is not null)
            return state;

        // The suggested name is the project name without its extension, or My Project if blank. A
        // Save as of a cloud project, or a bound state flagged for resolution, adds a copy suffix:
        // Kitchen.proj saved as from the cloud suggests Kitchen - Copy.
        var suggestedName = string.IsNullOrWhiteSpace(project.Name)
            ? "My Project"
            : Path.GetFileNameWithoutExtension(project.Name);
        if ((saveAs && project.Source == ProjectSource.Cloud) ||
            _state?.NeedsResolution == true)
            suggestedName += " - Copy";
        // The folder comes from _state even when Save as dropped the local state, but only when
        // _state belongs to the same user.
        var suggestedFolder = _state?.UserId == userId ? _state.Folder : null;
        var details = await _detailsDialogs.ShowAsync(
            "Save project to cloud", suggestedName, suggestedFolder, userId);
        return details is null ? null : new CloudProjectState(
            userId, details.Name, details.Folder);
    }
}
