/*
 * Saves, loads and autosaves local project files for the editor, working through the shared
 * project manager. Before each await on the lock, a dialog, storage or a processing window,
 * methods note the active project context id and stop if it has changed, so a stale result is
 * never applied to another project. The remembered save path is stored together with the context
 * id it belongs to, and is reused only while that id is still active. Saving runs on the UI thread
 * while holding the manager's operation lock. Loading first asks about unsaved changes, then asks
 * whether to open or merge, then applies the project inside a processing window. Pipe messages
 * that carry a path start a load.
 */
using CommunityToolkit.Mvvm.Messaging;
using NodeEditor.Api;
using NorbeTo.Core.Workspaces;
using NorbeTo.Pipes.Messages;
using NorbeTo.Services;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Threading;
using Wpf.Ui.Controls;

using Application = System.Windows.Application;
using SaveFileDialog = System.Windows.Forms.SaveFileDialog;

namespace NorbeTo.Workspaces.Services
{
    public sealed class ProjectLocalService : IProjectLocalService
    {
        private readonly ProjectManagerBaseService _projectManager;
        private readonly NorbeTo.Core.Projects.Local.IProjectLocalStorageService _localStorage;
        private readonly NorbeTo.Core.Projects.IRecentProjectsService _recentProjectsService;
        private readonly IContentDialogManager _dialogManager;
        private readonly IProcessingWindowService _processingWindowService;
        /// <summary>
        /// Last file saved to or opened from; meaningful only while _boundProjectContextId equals
        /// the active context id.
        /// </summary>
        private string? _filePath;
        public ProjectDefinition.ProjectSource Source => ProjectDefinition.ProjectSource.Local;

        // The bound path is valid only for the exact local project context where it was selected.
        private int _boundProjectContextId = -1;

        public ProjectLocalService(
            ProjectManagerBaseService projectManager,
            NorbeTo.Core.Projects.Local.IProjectLocalStorageService localStorage,
            NorbeTo.Core.Projects.IRecentProjectsService recentProjects,
            IContentDialogManager dialogManager,
            IProcessingWindowService processingWindow)
        {
            _projectManager = projectManager ?? throw new ArgumentNullException(nameof(projectManager));
            _localStorage = localStorage ?? throw new ArgumentNullException(nameof(localStorage));
            _recentProjectsService = recentProjects ?? throw new ArgumentNullException(nameof(recentProjects));
            _dialogManager = dialogManager ?? throw new ArgumentNullException(nameof(dialogManager));
            _processingWindowService = processingWindow ?? throw new ArgumentNullException(nameof(processingWindow));

            // The weak registration does not keep this service alive. Blank paths are ignored, and
            // the load is started without being awaited and with no cancellation token.
            WeakReferenceMessenger.Default.Register<PipeOpenWorkspaceMessage>(this, (recipient, message) =>
            {
                if (!string.IsNullOrWhiteSpace(message.Value))
                    _ = ((ProjectLocalService)recipient).LoadFromPath(message.Value, CancellationToken.None);
            });
        }

        public async Task<bool> SaveAsync(bool saveAs = false, CancellationToken ct = default)
        {
            // The save dialog is a modal that must run on the UI thread.
            var dispatcher = Application.Current.Dispatcher;
            // Off the UI thread, the whole call re-enters through the dispatcher, and Unwrap
            // flattens the nested task so the caller gets the inner bool.
            if (!dispatcher.CheckAccess())
                return await dispatcher.InvokeAsync(() => SaveAsync(saveAs, ct)).Task.Unwrap();

            var document = _projectManager.CurrentProject;
            // Captured before waiting on the lock, so a project switch during the wait is caught
            // by the check below.
            var projectContextId = _projectManager.ActiveProjectContextId;
            // Taken outside the try, so a cancelled wait skips the finally and never releases a
            // lock it does not hold.
            await _projectManager.OperationLock.WaitAsync(ct);
            try
            {
                if (projectContextId != _projectManager.ActiveProjectContextId
                    || !await _projectManager.ConfirmDiscardUnsavedDrawingsAsync())
                    return false;

                // For example, if the path was bound in context 3 and context 4 is now active,
                // filePath becomes null and the dialog is shown even though saveAs is false.
                var filePath = _boundProjectContextId == projectContextId ? _filePath : null;
                if (saveAs || string.IsNullOrWhiteSpace(filePath))
                {
                    using var dlg = new SaveFileDialog
                    {
                        AddExtension = true,
                        DefaultExt = ".vm",
                        Filter = "RalroVel Project (*.vm)|*.vm",
                        FileName = string.IsNullOrWhiteSpace(document.Name)
                            ? $"My Project - {DateTime.Now:dd-MM-yyyy_HH-mm-ss}"
                            : Path.GetFileNameWithoutExtension(document.Name),
                        OverwritePrompt = true
                    };
                    // Cancelling the dialog returns false before anything is captured or written.
                    if (dlg.ShowDialog() != DialogResult.OK) return false;
                    filePath = dlg.FileName;
                }

                // The active project may have changed while the dialog was open.
                if (projectContextId != _projectManager.ActiveProjectContextId) return false;

                // The snapshot is named after the chosen file, extension included.
                var project = _projectManager.CaptureProject(Path.GetFileName(filePath), Source);
                try
                {
                    var saved = await _processingWindowService.RunAsync(new ProcessingWindowOptions
                    {
                        Title = "Saving project",
                        Subtitle = "Preparing project…",
                        Icon = SymbolRegular.Save20,
                        InfoIcon = SymbolRegular.Folder24,
                        InfoTitle = project.Name ?? "Project",
                        InfoDetails = "Local project",
                        ImageUri = project.CoverUrl,
                        ImageStretch = Stretch.UniformToFill,
                        CanCancel = false
                    }, async (progress, saveCt) =>
                    {
                        progress.Indeterminate();
                        progress.Message("Writing project file…");
                        await _localStorage.SaveAsync(filePath!, project, saveCt);

                        progress.Message("Updating recent projects…");
                        // Runs after the awaited write, so a failed write never adds a recent
                        // entry.
                        RecordRecent(filePath!, project.CoverUrl);

                        progress.Progress(1);
                    }, ct);
                    // A false run result, or a context switch during the write, returns false and
                    // leaves the bound path unchanged.
                    if (!saved || projectContextId != _projectManager.ActiveProjectContextId) return false;
                }
                catch (OperationCanceledException)
                {
                    return false;
                }

                // finalized is true only if the editor still holds exactly the captured content;
                // edits made during the write give false. The save target is bound either way, but
                // the caller is told the save did not cover everything.
                var finalized = _projectManager.IsCurrentContent(project);
                _projectManager.UpdateProjectInfo(project, !finalized);
                _filePath = filePath;
                _boundProjectContextId = _projectManager.ActiveProjectContextId;
                return finalized;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (Exception ex)
            {
                // Other failures are shown to the user and reported as false instead of being
                // thrown to the caller.
                await _dialogManager.ShowInfoIconCloseAsync("Save project", ex.Message, SymbolRegular.ErrorCircle24);
                return false;
            }
            finally
            {
                // Runs on every exit once the lock is held, including the early returns.
                _projectManager.OperationLock.Release();
            }
        }

        public Task LoadAsync(Uri projectUri, CancellationToken ct)
        {
            ArgumentNullException.ThrowIfNull(projectUri);

            // Relative URIs and non-file absolute URIs are read as application resources; absolute
            // file URIs are loaded by their local path.
            if (!projectUri.IsAbsoluteUri || !projectUri.IsFile) return LoadFromUri(projectUri, ct);

            return LoadFromPath(projectUri.LocalPath, ct);
        }

        public async Task LoadFromPath(string filePath, CancellationToken ct, string? coverUrl = null)
        {
            // A missing file ends the load with no prompt.
            if (!_localStorage.Exists(filePath)) return;

            // Ask about unsaved changes first; cancelling it must not open the merge/replace dialog.
            if (!await _projectManager.UnsavedInfo()) return;

            var merge = await ChooseMergeAsync();
            if (merge is null) return;

            var projectContextId = _projectManager.ActiveProjectContextId;
            var project = await _localStorage.LoadAsync(filePath, ct);
            // A failed load, or a context switch while reading, drops the result.
            if (project is null || projectContextId != _projectManager.ActiveProjectContextId) return;

            project.Source = Source;
            // A successfully opened (not merged) local project becomes the next local save target.
            if (await OpenInEditorAsync(project, merge.Value, ct, coverUrl)
                && merge.Value is false
                && ReferenceEquals(_projectManager.CurrentProject, project))
            {
                _filePath = filePath;
                _boundProjectContextId = _projectManager.ActiveProjectContextId;
            }
        }

        public async Task LoadFromUri(Uri resourceUri, CancellationToken ct)
        {
            // Same confirmation ordering as LoadFromPath.
            if (!await _projectManager.UnsavedInfo()) return;

            var merge = await ChooseMergeAsync();
            if (merge is null) return;

            var info = Application.GetResourceStream(resourceUri);
            // A null resource lookup ends the load quietly.
            if (info is null) return;

            using var stream = info.Stream;
            var project = await _localStorage.LoadFromStreamAsync(stream, ct);
            if (project is null) return;
            // Resource projects are bundled content and have no source.
            project.Source = null;
            // The path binding is never changed here, so a resource project always needs a dialog
            // on its first save.
            await OpenInEditorAsync(project, merge.Value, ct);
        }

        // null = cancelled. A fresh editor has nothing to keep, so no prompt is shown there.
        private async Task<bool?> ChooseMergeAsync()
        {
            // False means replace. It is returned without a prompt when there is no current
            // project.
            if (!_projectManager.HasCurrentProject) return false;

            var result = await _dialogManager.ShowAsync(DialogKey.OpenOrMergeProject);
            // None maps to null (cancel), Secondary to true (merge), and any other result to false
            // (replace).
            return result == ContentDialogResult.None ? (bool?)null : result == ContentDialogResult.Secondary;
        }

        private async Task<bool> OpenInEditorAsync(ProjectDefinition project, bool merge, CancellationToken ct, string? coverUrl = null)
        {
            try
            {
                // The run's result tells callers whether the project was applied. Cancellation is
                // turned into false so that LoadFromPath does not bind a path.
                return await _processingWindowService.RunAsync(new ProcessingWindowOptions
                {
                    Title = merge ? "Merging project" : "Loading project",
                    Subtitle = "Preparing project…",
                    Icon = SymbolRegular.Folder24,
                    InfoIcon = SymbolRegular.Open24,
                    InfoTitle = project.Name ?? "Project",
                    InfoDetails = "Local project",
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
            catch (OperationCanceledException)
            {
                return false;
            }
        }

        public async Task<string?> Autosave(CancellationToken ct = default)
        {
            // Skipped only when nothing is unsaved and the editor is either empty or holds a
            // project with a source. For example, IsUnsaved false, five nodes and Source null
            // (such as a bundled resource project) still autosaves.
            if (!_projectManager.IsUnsaved && (EditorApi.Instance.Nodes.Count == 0 || _projectManager.CurrentProject.Source is not null)) return null;
            // Captured with no name; the storage service decides the file, and its path is
            // returned.
            var project = _projectManager.CaptureProject(null, Source);
            var file = await _localStorage.AutosaveAsync(project, ct);
            // If the content changed while writing, the snapshot stays on disk but is not added to
            // recents, and the thrown message tells the user where it is.
            if (!_projectManager.IsCurrentContent(project))
                throw new IOException($"The project changed during autosave. A snapshot is available at {file}. Retry to save the latest changes.");
            RecordRecent(file, null);
            return file;
        }

        /// <summary>
        /// The timestamp is recorded in UTC.
        /// </summary>
        private void RecordRecent(string filePath, string? coverUrl)
            => _recentProjectsService.UpsertLocalRecent(filePath, coverUrl, DateTime.UtcNow);
    }
}
