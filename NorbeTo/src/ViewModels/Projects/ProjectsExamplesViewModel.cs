/*
 * Builds a fixed catalogue of sample projects and opens the one the user picks. The constructor
 * fills Items once through LoadDefaults, which adds 21 entries. Each entry's project file and
 * cover image are resolved under resource/projects/examples in the application's base directory by
 * GetContentFilePath and wrapped in a ProjectModel by Add. The generated OpenCommand hands a
 * chosen entry's file path and cover to the local project service. It loads the file only if it
 * exists on disk; this class does not navigate anywhere itself.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorbeTo.Core.Projects;
using NorbeTo.Workspaces.Services;
using Wpf.Ui;

namespace NorbeTo.ViewModels.Projects;

public partial class ProjectsExamplesViewModel : ObservableObject
{
    private readonly INavigationService _navigationService;
    private readonly IProjectLocalService _localProjects;

    /// <summary>
    /// Only localProjects is null-checked, because Open calls it. Items must be created before
    /// LoadDefaults runs, since every Add call writes into it.
    /// </summary>
    public ProjectsExamplesViewModel(INavigationService navigationService, IProjectLocalService localProjects)
    {
        _navigationService = navigationService;
        _localProjects = localProjects ?? throw new ArgumentNullException(nameof(localProjects));
        Items = new ObservableCollection<ProjectModel>();
        LoadDefaults();
    }

    public ObservableCollection<ProjectModel> Items { get; }

    /// <summary>
    /// Clears Items first, so calling this again rebuilds the list instead of appending a second
    /// copy. The entries keep their call order, and that order is how a view bound to Items shows
    /// them. Paths are only built here and the files are not checked, so an entry whose file is
    /// absent still appears and is simply ignored when opened.
    /// </summary>
    private void LoadDefaults()
    {
        Items.Clear();
        // Each call passes a display name, a one-line description, the project file path and a
        // matching .jpg cover path, and both paths share the same file stem.
        Add(
            "Viewport to render",
            "Turn a simple viewport capture into a more finished render output",
            GetContentFilePath("resource", "projects", "examples", "R_016_Viewport_to_render.vm"),
            GetContentFilePath("resource", "projects", "examples", "R_016_Viewport_to_render.jpg")
        );
        Add(
            "Car animation",
            "Car Animation: From Generating Shots to the Final Video",
            GetContentFilePath("resource", "projects", "examples", "Car_animation.vm"),
            GetContentFilePath("resource", "projects", "examples", "Car_animation.jpg")
        );
        Add(
            "AI Avatar",
            "Create a consistent AI avatar across different shots and styles",
            GetContentFilePath("resource", "projects", "examples", "AI_Avatar.vm"),
            GetContentFilePath("resource", "projects", "examples", "AI_Avatar.jpg")
        );
        Add(
            "Top 16 prompts for designers",
            "Explore 16 prompts for architectural presentations and design visualizations",
            GetContentFilePath("resource", "projects", "examples", "Top_16_prompts_for_designers.vm"),
            GetContentFilePath("resource", "projects", "examples", "Top_16_prompts_for_designers.jpg")
        );
        Add(
            "Commercial shots",
            "Commercial Shots: From Concept to Final Production",
            GetContentFilePath("resource", "projects", "examples", "Commercial_shots.vm"),
            GetContentFilePath("resource", "projects", "examples", "Commercial_shots.jpg")
        );
        Add(
            "Interior analysis",
            "Create boards with interior color and material analysis.",
            GetContentFilePath("resource", "projects", "examples", "Interior_analysis.vm"),
            GetContentFilePath("resource", "projects", "examples", "Interior_analysis.jpg")
        );
        Add(
            "Underwater interior",
            "Turn a regular interior into a detailed underwater environment",
            GetContentFilePath("resource", "projects", "examples", "R_009_Underwater_interior.vm"),
            GetContentFilePath("resource", "projects", "examples", "R_009_Underwater_interior.jpg")
        );
        Add(
            "Blender scene",
            "Transform a Blender scene into a polished interior visualization",
            GetContentFilePath("resource", "projects", "examples", "R_003_Blender_scene.vm"),
            GetContentFilePath("resource", "projects", "examples", "R_003_Blender_scene.jpg")
        );
        Add(
            "Product presentation",
            "Present a product with clean composition and strong visual focus",
            GetContentFilePath("resource", "projects", "examples", "R_002_Product_presentation.vm"),
            GetContentFilePath("resource", "projects", "examples", "R_002_Product_presentation.jpg")
        );
        Add(
            "Video archviz prompts",
            "Build architectural video concepts with dedicated prompt examples",
            GetContentFilePath("resource", "projects", "examples", "R_007_Video_Archviz_Prompts.vm"),
            GetContentFilePath("resource", "projects", "examples", "R_007_Video_Archviz_Prompts.jpg")
        );
        Add(
            "Aerial renders",
            "Create polished aerial visualizations with a clear architectural overview",
            GetContentFilePath("resource", "projects", "examples", "R_021_Areal_renders.vm"),
            GetContentFilePath("resource", "projects", "examples", "R_021_Areal_renders.jpg")
        );
        Add(
            "Fashion presentation",
            "Create a stylish fashion presentation with a clean visual direction",
            GetContentFilePath("resource", "projects", "examples", "E_002_Fashion_presentation.vm"),
            GetContentFilePath("resource", "projects", "examples", "E_002_Fashion_presentation.jpg")
        );
        Add(
            "Designer prompts",
            "Use a curated prompt set prepared for design-focused workflows",
            GetContentFilePath("resource", "projects", "examples", "E_001_Designer_prompts.vm"),
            GetContentFilePath("resource", "projects", "examples", "E_001_Designer_prompts.jpg")
        );
        Add(
            "Interior materials",
            "Explore material ideas and surface styles for interior concepts",
            GetContentFilePath("resource", "projects", "examples", "P_002_Interior_materials.vm"),
            GetContentFilePath("resource", "projects", "examples", "P_002_Interior_materials.jpg")
        );
        Add(
            "Moodboard to render",
            "Convert a moodboard into a coherent and refined final render",
            GetContentFilePath("resource", "projects", "examples", "P_003_Moodboard_to_render.vm"),
            GetContentFilePath("resource", "projects", "examples", "P_003_Moodboard_to_render.jpg")
        );
        Add(
            "Kling x VEO battle",
            "Compare two video generation tools in one creative workflow",
            GetContentFilePath("resource", "projects", "examples", "P_006_Kling_x_VEO_battle.vm"),
            GetContentFilePath("resource", "projects", "examples", "P_006_Kling_x_VEO_battle.jpg")
        );
        Add(
            "Valentine prompts",
            "Generate romantic concepts with a themed collection of prompts",
            GetContentFilePath("resource", "projects", "examples", "P_007_Valentine_Prompts.vm"),
            GetContentFilePath("resource", "projects", "examples", "P_007_Valentine_Prompts.jpg")
        );
        Add(
            "Interior restyle",
            "Restyle an existing interior with a fresh visual direction",
            GetContentFilePath("resource", "projects", "examples", "P_009_Interior_restyle.vm"),
            GetContentFilePath("resource", "projects", "examples", "P_009_Interior_restyle.jpg")
        );
        Add(
            "Urban life film",
            "Create a cinematic city story inspired by everyday urban scenes",
            GetContentFilePath("resource", "projects", "examples", "R_008_Urban_Life_Film.vm"),
            GetContentFilePath("resource", "projects", "examples", "R_008_Urban_Life_Film.jpg")
        );
        Add(
            "City skyline POV",
            "Create a dramatic point of view focused on the city skyline",
            GetContentFilePath("resource", "projects", "examples", "R_027_City_Skyline_POV.vm"),
            GetContentFilePath("resource", "projects", "examples", "R_027_City_Skyline_POV.jpg")
        );
        Add(
            "Interior with plants",
            "Design a calm interior scene enriched with plants and greenery",
            GetContentFilePath("resource", "projects", "examples", "R_023_ Interior_with_plants.vm"),
            GetContentFilePath("resource", "projects", "examples", "R_023_ Interior_with_plants.jpg")
        );
    }

    /// <summary>
    /// Puts AppContext.BaseDirectory in front of the given parts and joins them all with
    /// Path.Combine. For example, with base C:\App\ and the parts resource, projects, examples and
    /// X.vm, the result is C:\App\resource\projects\examples\X.vm. The result depends on where the
    /// application runs rather than on the current working directory. Because of how Path.Combine
    /// works, a rooted part later in the list would discard everything before it.
    /// </summary>
    private static string GetContentFilePath(params string[] pathParts)
    {
        var baseDirectory = AppContext.BaseDirectory;
        return Path.Combine(new[] { baseDirectory }.Concat(pathParts).ToArray());
    }

    /// <summary>
    /// CoverUrl receives a local file path here, not a web address; it is passed through unchanged
    /// to LoadFromPath when the entry is opened.
    /// </summary>
    private void Add(string name, string subname, string filePath, string coverUrl)
    {
        Items.Add(new ProjectModel
        {
            Name = name,
            Subname = subname,
            FilePath = filePath,
            CoverUrl = coverUrl
        });
    }

    /// <summary>
    /// The source generator turns this method into an async OpenCommand that views can bind to,
    /// with the clicked ProjectModel as its parameter.
    /// </summary>
    [RelayCommand]
    private async Task Open(ProjectModel item)
    {
        // A null item, a blank path or a file missing from disk makes the command return silently,
        // so the user gets no error for a bad entry.
        if (item == null || string.IsNullOrWhiteSpace(item.FilePath))
            return;
        if (!File.Exists(item.FilePath))
            return;

        // CancellationToken.None means that once this load starts, nothing in this class can
        // cancel it.
        await _localProjects.LoadFromPath(item.FilePath, CancellationToken.None, item.CoverUrl);
    }
}
