/*
 * Drives the projects page, which has a list of recently used local files plus child view models
 * for the examples and the cloud. Load is the refresh point, and each command that finds a stale
 * or removed file goes back through it. Opening a local project first navigates to the renderer
 * page. It then loads the file on the dispatcher after the page has had a chance to render.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorbeTo.Core.Projects;
using NorbeTo.Views.Pages;
using NorbeTo.Workspaces.Services;
using Wpf.Ui;

namespace NorbeTo.ViewModels.Projects;

public sealed record CloudProjectFolderFilter(string? Folder, int Count, bool SharedAccessOnly = false)
{
    /// <summary>
    /// SharedAccessOnly takes priority over Folder, and a null Folder shows as All. For example,
    /// Folder null with Count 5 gives "All (5)", and SharedAccessOnly true with Count 2 gives
    /// "Shared access (2)".
    /// </summary>
    public string DisplayName => $"{(SharedAccessOnly ? "Shared access" : Folder ?? "All")} ({Count})";
}

public partial class ProjectsViewModel : ViewModelBase
{
    private readonly IRecentProjectsService _recentProjectsService;
    private readonly IProjectLocalService _localProjects;
    private readonly INavigationService _navigationService;
    
    #region PROPERTIES
    
    [ObservableProperty] private ObservableCollection<ProjectModel> localProjects;
    [ObservableProperty] private bool isLoading;

    #endregion
    
    public ProjectsViewModel(IRecentProjectsService recentProjectsService, INavigationService navigationService, IProjectLocalService localProjects, ProjectsExamplesViewModel examples, CloudProjectsViewModel cloud)
    {
        _recentProjectsService = recentProjectsService;
        _navigationService = navigationService;
        _localProjects = localProjects ?? throw new ArgumentNullException(nameof(localProjects));
        LocalProjects = new ObservableCollection<ProjectModel>();
        Cloud = cloud;
        Examples = examples ?? throw new ArgumentNullException(nameof(examples));
    }

    public ProjectsExamplesViewModel Examples { get; }
    public CloudProjectsViewModel Cloud { get; }

    /// <summary>
    /// Starts the cloud load without awaiting it, so it runs alongside the local work. The cleanup
    /// and the recents query run on the thread pool. A null recents service yields an empty list.
    /// The finally block clears IsLoading even when a step throws.
    /// </summary>
    public async Task Load()
    {
        try
        {
            IsLoading = true;
            var cloudLoading = Cloud.LoadAsync();
            var localItems = await Task.Run(() =>
            {
                _recentProjectsService?.CleanupMissingLocalFiles();
                return (_recentProjectsService?.GetLocalRecent() ?? Array.Empty<ProjectModel>()).ToList();
            });
            // A new collection replaces the old one instead of being edited in place. This makes
            // the LocalProjects property raise its change notification, and it is done on the UI
            // thread because bound collections belong to that thread.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                LocalProjects = new ObservableCollection<ProjectModel>(localItems);
            }, DispatcherPriority.Background);
            // Awaited last, so an exception from the cloud load surfaces here, after the local
            // list has already been updated.
            await cloudLoading;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task OpenLocal(ProjectModel item)
    {
        if (item == null || string.IsNullOrWhiteSpace(item.FilePath))
            return;
        // A recent entry whose file has disappeared is dropped from the recents and the list is
        // reloaded, instead of being opened.
        if (!File.Exists(item.FilePath))
        {
            _recentProjectsService.RemoveLocalRecent(item.FilePath);
            await Load();
            return;
        }

        _navigationService.Navigate(typeof(RendererPage));
        // InvokeAsync with an async lambda returns an operation wrapping a Task. The first await
        // gets that Task and the second awaits the load itself, so the command stays busy until
        // loading ends. Yielding at Render priority and waiting 100 ms lets the page, which was
        // just navigated to, display before the file loads.
        await await Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            await Dispatcher.Yield(DispatcherPriority.Render);
            await Task.Delay(100);
            await _localProjects.LoadFromPath(item.FilePath, CancellationTokenSource.Token, item.CoverUrl);
        }, DispatcherPriority.ContextIdle);
    }

    [RelayCommand]
    private async Task RemoveLocal(ProjectModel item)
    {
        if (item == null || string.IsNullOrWhiteSpace(item.FilePath))
            return;
        _recentProjectsService.RemoveLocalRecent(item.FilePath);
        await Load();
    }

    [RelayCommand]
    private async Task OpenLocalFolder(ProjectModel item)
    {
        if (item == null || string.IsNullOrWhiteSpace(item.FilePath))
            return;
        if (!File.Exists(item.FilePath))
        {
            _recentProjectsService.RemoveLocalRecent(item.FilePath);
            await Load();
            return;
        }

        // The explorer /select switch opens the containing folder with the file highlighted. The
        // path is quoted so that spaces in it do not split the argument.
        Process.Start(new ProcessStartInfo
        {
            FileName = "explorer.exe",
            Arguments = $"/select,\"{item.FilePath}\"",
            UseShellExecute = true
        });
    }
}
