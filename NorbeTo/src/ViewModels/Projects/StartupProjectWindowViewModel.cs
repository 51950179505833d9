/*
 * Builds the list shown in the startup window and records which project file the user chose to
 * open. The list is recent local projects first, then named example projects, capped at
 * MaxProjects, followed by one empty entry. The Start command sets ProjectPathToStart, and the
 * caller reads it after the window closes. The do-not-show checkbox writes straight through to
 * user preferences.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorbeTo.Core.Assets;
using NorbeTo.Core.Projects;
using NorbeTo.Core.Services.Abstractions;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;

namespace NorbeTo.ViewModels.Projects;

public sealed partial class StartupProjectWindowViewModel : ObservableObject
{
    /// <summary>
    /// Caps project entries only; the empty entry is added after the cap, so Options can hold
    /// MaxProjects + 1 items.
    /// </summary>
    private const int MaxProjects = 4;
    private static readonly string[] DefaultExampleFileNames =
    [
        "R_016_Viewport_to_render.vm",
        "Car_animation.vm",
        "AI_Avatar.vm",
        "R_007_Video_Archviz_Prompts.vm"
    ];
    private readonly IUserPreferencesService _userPreferencesService;

    [ObservableProperty]
    private StartupProjectOption _selectedOption;

    [ObservableProperty]
    private bool _dontShowThisWindow;

    public StartupProjectWindowViewModel(
        IRecentProjectsService recentProjectsService,
        ProjectsExamplesViewModel examples,
        IUserPreferencesService userPreferencesService)
    {
        ArgumentNullException.ThrowIfNull(recentProjectsService);
        ArgumentNullException.ThrowIfNull(examples);
        _userPreferencesService = userPreferencesService
            ?? throw new ArgumentNullException(nameof(userPreferencesService));

        Options = [];
        // Paths are compared ignoring case, so an example that is also a recent project appears
        // once, under its recent entry.
        var addedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Stale recent entries are dropped in the service, and the File.Exists filter below still
        // guards each remaining path.
        recentProjectsService.CleanupMissingLocalFiles();
        foreach (var project in recentProjectsService.GetLocalRecent()
            .Where(project => File.Exists(project.FilePath))
            .Take(MaxProjects))
        {
            AddProject(project, addedPaths);
        }

        foreach (var fileName in DefaultExampleFileNames)
        {
            // For example, with 3 recent projects only the first example found on disk is added
            // before the list is full.
            if (Options.Count >= MaxProjects)
            {
                break;
            }
            var project = examples.Items.FirstOrDefault(item =>
                string.Equals(Path.GetFileName(item.FilePath), fileName, StringComparison.OrdinalIgnoreCase));
            if (project is not null && File.Exists(project.FilePath))
            {
                AddProject(project, addedPaths);
            }
        }

        // Selected by default so that Start with no other choice closes the window without setting
        // ProjectPathToStart.
        var emptyOption = StartupProjectOption.CreateEmpty();
        Options.Add(emptyOption);
        SelectedOption = emptyOption;
        DontShowThisWindow = _userPreferencesService.DontShowStartupProjectWindow;
    }

    public ObservableCollection<StartupProjectOption> Options { get; }

    public Uri VideoUri
    {
        get
        {
            var path = AssetResolver.Resolve("Banner_Intro.mp4", AssetFolder.Root, "NorbeTo");
            // Returns null when the resolved path cannot form an absolute URI.
            return Uri.TryCreate(path, UriKind.Absolute, out var uri) ? uri : null;
        }
    }

    /// <summary>
    /// Stays null when the empty entry is chosen or the window is cancelled.
    /// </summary>
    public string ProjectPathToStart { get; private set; }

    private void AddProject(ProjectModel project, ISet<string> addedPaths)
    {
        // Add returns false for a path already present, which skips duplicates without a separate
        // lookup.
        if (Options.Count >= MaxProjects || !addedPaths.Add(project.FilePath))
        {
            return;
        }

        Options.Add(new StartupProjectOption(project));
    }

    partial void OnDontShowThisWindowChanged(bool value)
    {
        _userPreferencesService.DontShowStartupProjectWindow = value;
    }

    [RelayCommand]
    private void Start(Window window)
    {
        var project = SelectedOption?.Project;
        if (project is not null)
        {
            // A file deleted while the window was open removes its entry and keeps the window open
            // with the empty entry selected.
            if (!File.Exists(project.FilePath))
            {
                Options.Remove(SelectedOption);
                SelectedOption = Options.FirstOrDefault(option => option.IsEmpty);
                return;
            }

            ProjectPathToStart = project.FilePath;
        }

        window.Close();
    }

    [RelayCommand]
    private static void Cancel(Window window)
    {
        window.Close();
    }
}
