/*
 * Shows the signed-in user's cloud projects as a paged list filtered by folder, and runs open,
 * share, rename and delete actions on them. LoadPageAsync fetches folder summaries first, rebuilds
 * the filters through UpdateFolders, then fetches one page and merges it into Items in place
 * through UpdateItems. A load generation counter and the user id captured at the start of each
 * load or action let late results be dropped once a newer load, a sign-out or a user switch has
 * happened. Actions run through RunAsync, which sets IsBusy, and IsBusy and IsLoading gate the
 * commands through RefreshCommands.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using NorbeTo.Core;
using NorbeTo.Core.Authentication;
using NorbeTo.Core.Extensions;
using NorbeTo.Core.Projects.Cloud;
using NorbeTo.Core.Projects.Cloud.Contracts;
using NorbeTo.Domain.Workspaces;
using NorbeTo.Services;
using NorbeTo.Workspaces.Services;
using Wpf.Ui;

namespace NorbeTo.ViewModels.Projects;

public partial class CloudProjectsViewModel : ObservableObject
{
    private readonly IProjectCloudStorageService _cloudProjects;
    private readonly IProjectCloudService        _projects;
    private readonly IContentDialogManager       _dialogs;
    private readonly ICloudProjectShareDialogService _shareDialogs;
    private readonly ICloudProjectDetailsDialogService _detailsDialogs;
    private readonly ISnackbarService            _snackbar;
    /// <summary>
    /// User whose data Items and Folders currently show; null after Clear, and compared with
    /// CurrentUserId to detect a user switch.
    /// </summary>
    private string? _loadedUserId;
    /// <summary>
    /// Bumped by every load and by Clear; a load writes results only while its captured value still
    /// matches.
    /// </summary>
    private int     _loadGeneration;
    /// <summary>
    /// Set while UpdateFolders replaces Folders and SelectedFolder, so OnSelectedFolderChanged does
    /// not start a nested load.
    /// </summary>
    private bool    _updatingFolders;

    [ObservableProperty] private int                   totalItems;
    [ObservableProperty] private int                   currentPage = 1;
    [ObservableProperty] private bool                  isLoading;
    [ObservableProperty] private bool                  isBusy;
    [ObservableProperty] private string?               status;
    /// <summary>
    /// Before any summaries arrive, only the two fixed filters exist: all projects and
    /// shared-access-only, both with a count of zero.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<CloudProjectFolderFilter> folders =
    [
        new(null, 0, false),
        new(null, 0, true)
    ];
    [ObservableProperty] private CloudProjectFolderFilter selectedFolder;

    public CloudProjectsViewModel(IProjectCloudStorageService cloudProjects,
                                  IProjectCloudService        projects,
                                  IContentDialogManager       dialogs,
                                  ICloudProjectShareDialogService shareDialogs,
                                  ISnackbarService            snackbar,
                                  ICloudProjectDetailsDialogService detailsDialogs)
    {
        _cloudProjects = cloudProjects;
        _projects = projects ?? throw new ArgumentNullException(nameof(projects));
        _dialogs = dialogs;
        _shareDialogs = shareDialogs;
        _detailsDialogs = detailsDialogs;
        _snackbar = snackbar;
        // The field is assigned directly, so OnSelectedFolderChanged does not fire and no load
        // starts during construction.
        selectedFolder = Folders[0];

        // Clear is posted to the application dispatcher, so Items and the bound properties are
        // changed on the UI thread whatever thread sends the message.
        WeakReferenceMessenger.Default.Register<SignOutRequestedMessage>(this, (recipient, _) =>
        {
            Application.Current.Dispatcher.InvokeAsync(((CloudProjectsViewModel)recipient).Clear);
        });
    }

    public ObservableCollection<CloudProjectItemViewModel> Items { get; } = [];

    public int PageSize => 8;
    /// <summary>
    /// For example, 17 items give ceil(17 / 8) = 3 pages; 0 items still give 1 page, so CurrentPage
    /// 1 stays valid.
    /// </summary>
    private int TotalPages => Math.Max(1, (int)Math.Ceiling(TotalItems / (double)PageSize));
    /// <summary>
    /// Depends on the plain field _loadedUserId, so RefreshCommands raises its change by hand.
    /// </summary>
    public bool CanSelectFolder => CanUseProject() && _loadedUserId != null;

    /// <summary>
    /// Each of these properties feeds some CanExecute, so any change re-evaluates the commands.
    /// </summary>
    partial void OnTotalItemsChanged(int value) => RefreshCommands();
    partial void OnCurrentPageChanged(int value) => RefreshCommands();
    partial void OnIsLoadingChanged(bool value) => RefreshCommands();
    partial void OnIsBusyChanged(bool value) => RefreshCommands();

    partial void OnSelectedFolderChanged(CloudProjectFolderFilter value)
    {
        // A selection the user makes resets to page 1 and starts a load that is not awaited.
        if (_updatingFolders || value is null) return;
        ClearItems();
        _ = LoadPageAsync(1);
    }

    /// <summary>
    /// Share and delete need the Owner role; rename also accepts Admin and Edit.
    /// </summary>
    private bool CanShareProject(CloudProjectItemViewModel? project) => CanUseProject() &&
                                                                        project?.Role == ProjectRole.Owner;

    private bool CanEditProject(CloudProjectItemViewModel? project) => CanUseProject() &&
                                                                       project?.Role is ProjectRole.Owner
                                                                       or ProjectRole.Admin
                                                                       or ProjectRole.Edit;

    private bool CanUseProject() => !IsBusy && !IsLoading;

    private void RefreshCommands()
    {
        OnPropertyChanged(nameof(CanSelectFolder));
        OpenCommand.NotifyCanExecuteChanged();
        ShareCommand.NotifyCanExecuteChanged();
        RenameCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
        PreviousPageCommand.NotifyCanExecuteChanged();
        NextPageCommand.NotifyCanExecuteChanged();
    }

    private bool CanGoPrevious() => CanUseProject() && CurrentPage > 1;
    private bool CanGoNext() => CanUseProject() && CurrentPage < TotalPages;

    [RelayCommand(CanExecute = nameof(CanGoPrevious))]
    private async Task PreviousPage()
    {
        // Checked again because the command can run after the state has changed.
        if (CanGoPrevious()) await LoadPageAsync(CurrentPage - 1);
    }

    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private async Task NextPage()
    {
        if (CanGoNext()) await LoadPageAsync(CurrentPage + 1);
    }

    /// <summary>
    /// Resets only the list and paging; the folders and the loaded user are kept.
    /// </summary>
    private void ClearItems()
    {
        Items.Clear();
        TotalItems = 0;
        CurrentPage = 1;
    }

    private async Task RemoveProjectAsync(CloudProjectItemViewModel project, string userId)
    {
        // Ignored if the user changed since the action began or the project is no longer listed.
        // Otherwise, with 9 items, deleting the only item on page 2 leaves 8 items and 1 page, so
        // page 1 is loaded.
        if (userId != _loadedUserId || userId != _cloudProjects.CurrentUserId || !Items.Remove(project)) return;
        TotalItems = Math.Max(0, TotalItems - 1);
        await LoadPageAsync(Math.Min(CurrentPage, TotalPages));
    }

    private void Clear()
    {
        // Invalidates loads still in flight so they cannot repopulate the list after sign-out.
        _loadGeneration++;
        _loadedUserId = null;
        ClearItems();
        // With no summaries, only the two fixed filters remain; a named folder selection falls
        // back to the first filter.
        UpdateFolders([]);
        Status = "Sign in to see your cloud projects.";
        IsLoading = false;
    }

    /// <summary>
    /// Reloads the page already shown; the share and rename actions call it to refresh.
    /// </summary>
    public Task LoadAsync() => LoadPageAsync(CurrentPage);

    private async Task LoadPageAsync(int page)
    {
        // Captured before any await so later steps can tell whether this load is still the latest.
        int generation = ++_loadGeneration;
        string? userId = _cloudProjects.CurrentUserId;
        // On a user switch, the previous user's list and folders are discarded and loading
        // restarts at page 1.
        if (userId != _loadedUserId)
        {
            ClearItems();
            UpdateFolders([]);
            page = 1;
        }

        _loadedUserId = userId;
        // A null or blank user counts as signed out; Clear also bumps the generation.
        if (string.IsNullOrWhiteSpace(userId))
        {
            Clear();
            return;
        }

        IsLoading = true;
        Status = null;
        try
        {
            IReadOnlyList<ProjectFolderResponse> folders =
                await _cloudProjects.ListFoldersAsync(CancellationToken.None);
            // After each await, results are dropped if a newer load or Clear ran or the user
            // changed.
            if (generation != _loadGeneration || userId != _cloudProjects.CurrentUserId) return;
            // If the selected filter vanished and selection fell back, the requested page belonged
            // to another filter, so paging restarts.
            if (UpdateFolders(folders))
            {
                ClearItems();
                page = 1;
            }

            PagedResult<ProjectResponse> result = await _cloudProjects.ListAsync(page, PageSize, CancellationToken.None,
                SelectedFolder.Folder, SelectedFolder.SharedAccessOnly);
            if (generation != _loadGeneration || userId != _cloudProjects.CurrentUserId) return;
            UpdateItems(result.Items.ToList());
            TotalItems = result.TotalCount;
            // Takes the page number from the response, which may differ from the one requested.
            CurrentPage = result.Page;
            // When the list is empty, the message depends on the active filter.
            Status = TotalItems == 0
                ? SelectedFolder.SharedAccessOnly
                    ? "No cloud projects with shared access."
                    : SelectedFolder.Folder is null
                        ? "No projects saved in the cloud yet."
                        : "No cloud projects in this folder."
                : null;
        }
        catch (ProjectApiException ex) when (ex.StatusCode == HttpStatusCode.NotFound &&
                                            TotalItems == 0 && Items.Count == 0)
        {
            // A 404 while nothing is loaded is shown as an empty list rather than an error.
            if (generation == _loadGeneration) Status = "No projects saved in the cloud yet.";
        }
        catch (Exception ex)
        {
            // A stale load does not overwrite the status of a newer one.
            if (generation == _loadGeneration)
                Status = ex.Message;
        }
        finally
        {
            // Only the latest load clears IsLoading, so an older load ending does not cut short a
            // newer one.
            if (generation == _loadGeneration)
                IsLoading = false;
        }
    }

    private bool UpdateFolders(IReadOnlyList<ProjectFolderResponse> summaries)
    {
        // The previous selection is remembered so the matching entry can be selected in the
        // rebuilt list.
        string? previousFolder = SelectedFolder?.Folder;
        bool previousSharedAccessOnly = SelectedFolder?.SharedAccessOnly ?? false;
        _updatingFolders = true;
        try
        {
            // The two totals sum over every summary, including those with a blank folder; named
            // folders skip blank names and sort case-insensitively in the current culture.
            Folders =
            [
                new CloudProjectFolderFilter(null, summaries.Sum(item => item.Count), false),
                new CloudProjectFolderFilter(null, summaries.Sum(item => item.SharedAccessCount), true),
                .. summaries
                .Where(item => !string.IsNullOrWhiteSpace(item.Folder))
                .OrderBy(item => item.Folder, StringComparer.CurrentCultureIgnoreCase)
                .Select(item => new CloudProjectFolderFilter(item.Folder, item.Count, false))
            ];
            // Matches on the shared flag and a case-insensitive folder name, else falls back to
            // the all-projects filter.
            SelectedFolder = Folders.FirstOrDefault(item =>
                                 item.SharedAccessOnly == previousSharedAccessOnly &&
                                 string.Equals(item.Folder, previousFolder, StringComparison.OrdinalIgnoreCase)) ??
                             Folders[0];
            // True when the selection ended up different, for example when a selected folder no
            // longer exists and the selection falls back to the all-projects filter.
            return previousSharedAccessOnly != SelectedFolder.SharedAccessOnly ||
                   !string.Equals(previousFolder, SelectedFolder.Folder, StringComparison.OrdinalIgnoreCase);
        }
        finally
        {
            _updatingFolders = false;
        }
    }

    private void UpdateItems(IReadOnlyList<ProjectResponse> projects)
    {
        // Merges in place so existing item view models and their bindings survive; entries absent
        // from the new page are removed first.
        HashSet<Guid> loaded = projects.Select(project => project.Id).ToHashSet();
        for (int index = Items.Count - 1; index >= 0; index--)
            if (!loaded.Contains(Items[index].Id))
                Items.RemoveAt(index);

        Dictionary<Guid, CloudProjectItemViewModel> existing = Items.ToDictionary(item => item.Id);
        // Each response position gets its item moved or inserted there, so Items ends in response
        // order: with Items [B, A] and a response of [A, C, B], A moves to 0, C is inserted at 1
        // and B ends at 2.
        for (int target = 0; target < projects.Count; target++)
        {
            ProjectResponse response = projects[target];
            if (existing.TryGetValue(response.Id, out CloudProjectItemViewModel? project))
            {
                project.Update(response);
                int current = Items.IndexOf(project);
                if (current != target) Items.Move(current, target);
            }
            else
            {
                Items.Insert(target, new CloudProjectItemViewModel(response));
            }
        }
    }

    [RelayCommand(CanExecute = nameof(CanUseProject))]
    private async Task Open(CloudProjectItemViewModel? project)
        => await RunAsync(project, async _ =>
        {
            // The null check in RunAsync ensures project is set here.
            await _projects.LoadFromCloud(project!.Id, CancellationToken.None);
        });

    [RelayCommand(CanExecute = nameof(CanShareProject))]
    private async Task Share(CloudProjectItemViewModel? project)
        => await RunAsync(project, async userId =>
        {
            // When the dialog returns false the project is removed from the list; otherwise the
            // page is reloaded if the user is unchanged.
            if (!await _shareDialogs.ShowAsync(project!.Id, project.Name, userId))
                await RemoveProjectAsync(project, userId);
            else if (userId == _loadedUserId && userId == _cloudProjects.CurrentUserId)
                await LoadAsync();
        });

    [RelayCommand(CanExecute = nameof(CanEditProject))]
    private async Task Rename(CloudProjectItemViewModel? project)
        => await RunAsync(project, async userId =>
        {
            // Taken before the dialog so the rename sends the version the user saw.
            string version = project!.Version;
            var details = await _detailsDialogs.ShowAsync("Rename cloud project", project.Name, project.Folder, userId);
            if (details is null || userId != _cloudProjects.CurrentUserId) return;
            // An unchanged name and folder skip the server call.
            if (details.Name == project.Name && details.Folder == project.Folder) return;
            ProjectResponse renamed = await _projects.RenameAsync(project.Id, details.Name, version,
                userId, CancellationToken.None, details.Folder);
            // The item is updated, then the page is reloaded, since a folder change can move the
            // project out of the current filter.
            if (userId != _loadedUserId || userId != _cloudProjects.CurrentUserId) return;
            project.Update(renamed);
            await LoadAsync();
        });

    [RelayCommand(CanExecute = nameof(CanShareProject))]
    private async Task Delete(CloudProjectItemViewModel? project)
        => await RunAsync(project, async userId =>
        {
            // The default button is Close, so pressing Enter does not delete.
            var result = await _dialogs.ShowAsync(DialogKey.ConfirmationWithIcon,
                new ContentDialogManager.ConfirmationWithIconData(
                    "Delete cloud project", $"Delete “{project!.Name}” from the cloud?",
                    Wpf.Ui.Controls.SymbolRegular.Delete24, "Delete", "Cancel",
                    Wpf.Ui.Controls.ContentDialogButton.Close));
            // Only the primary button confirms, and only if the same user is still signed in.
            if (result != Wpf.Ui.Controls.ContentDialogResult.Primary || userId != _cloudProjects.CurrentUserId) return;
            await _cloudProjects.DeleteAsync(project.Id, CancellationToken.None);
            _projects.CloudProjectDeleted(project.Id, userId);
            await RemoveProjectAsync(project, userId);
        });

    private async Task RunAsync(CloudProjectItemViewModel? project, Func<string, Task> action)
    {
        // Runs one action at a time, and only for a loaded user who is still the current one.
        if (project is null || IsBusy || _loadedUserId is null || _loadedUserId != _cloudProjects.CurrentUserId) return;
        string userId = _loadedUserId;
        IsBusy = true;
        try { await action(userId); }
        catch (ProjectApiException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            // A 404 from any action means the project is gone, so it is removed from the list and
            // the message is shown.
            await RemoveProjectAsync(project, userId);
            _snackbar.Caution("Cloud project", ex.Message);
        }
        catch (Exception ex) { _snackbar.Caution("Cloud project", ex.Message); }
        finally { IsBusy = false; }
    }
}
