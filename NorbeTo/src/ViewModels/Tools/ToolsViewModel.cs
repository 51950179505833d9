/*
 * Builds the fixed catalogue of tool cards for the tools page and connects each card's button to a
 * command. The constructor fills ToolsCards with twelve cards, each holding a title, description,
 * image path, button text, badge and a command generated from a method below. The panorama card is
 * bound to OpenPanoramaToolCommand, which asks the window service for the panorama window. The
 * other eleven cards share OpenToolCommand. The window service is the only state the commands
 * read, and nothing in the class changes the list after construction.
 */
using System.Collections.ObjectModel;

using CommunityToolkit.Mvvm.Input;

using NorbeTo.Core.Services;
using NorbeTo.Views.Windows.Tools;

namespace NorbeTo.ViewModels.Tools;

public partial class ToolsViewModel : ViewModelBase
{
    /// <summary>
    /// Only OpenPanoramaTool reads this service. OpenTool and the card list itself do not depend on
    /// it.
    /// </summary>
    private readonly IWindowService _windowService;

    /// <summary>
    /// The list is filled once and nothing here adds, removes or replaces cards afterwards, so a
    /// bound view shows the same twelve cards for the life of the view model. The order of the
    /// initializer is the order the cards appear in, with the panorama card first.
    /// </summary>
    public ObservableCollection<ToolsCardItem> ToolsCards { get; }

    /// <summary>
    /// No dependency is null-checked here. A null window service is stored as is and only fails
    /// when the panorama card's command runs.
    /// </summary>
    public ToolsViewModel(IWindowService windowService)
    {
        // The cards below could be built before this assignment without harm, because the
        // generated commands read _windowService only when they execute, not when their properties
        // are first read.
        _windowService = windowService;

        // The catalogue is built once in the constructor, so the generated command properties must
        // already be usable here; only the first card opens a real tool.
        ToolsCards = new ObservableCollection<ToolsCardItem>
        {
            new ToolsCardItem(
                title: "Panorama 360",
                description: "Upload 1-4 views to generate a seamless 360° panorama",
                imagePath: "/Assets/Images/tools-chat.png",
                buttonText: "Use",
                badgeText: "HOT",
                command: OpenPanoramaToolCommand),

            new ToolsCardItem(
                title: "PBR Textures",
                description: "Generate seamless PBR texture maps for realistic 3D materials.",
                imagePath: "/Assets/Images/tools-image.png",
                buttonText: "Use",
                badgeText: "PRO",
                command: OpenToolCommand),

            new ToolsCardItem(
                title: "Change colors",
                description: "Replace or adjust selected colors in an image while keeping natural details.",
                imagePath: "/Assets/Images/tools-documents.png",
                buttonText: "Use",
                badgeText: "PRO",
                command: OpenToolCommand),

            new ToolsCardItem(
                title: "Angles",
                description: "Create new camera angles and alternative views from a single image.",
                imagePath: "/Assets/Images/tools-documents.png",
                buttonText: "Use",
                badgeText: "PRO",
                command: OpenToolCommand),

            new ToolsCardItem(
                title: "Expand image",
                description: "Extend the image beyond its original borders with realistic new content.",
                imagePath: "/Assets/Images/tools-documents.png",
                buttonText: "Use",
                badgeText: "PRO",
                command: OpenToolCommand),

            new ToolsCardItem(
                title: "Remove background",
                description: "Remove the background from an image and keep the main subject clean.",
                imagePath: "/Assets/Images/tools-documents.png",
                buttonText: "Use",
                badgeText: string.Empty,
                command: OpenToolCommand),

            new ToolsCardItem(
                title: "Face swap",
                description: "Swap faces between images while preserving pose, lighting and expression.",
                imagePath: "/Assets/Images/tools-documents.png",
                buttonText: "Use",
                badgeText: string.Empty,
                command: OpenToolCommand),

            new ToolsCardItem(
                title: "Relight",
                description: "Change the lighting of an image and create a more natural or dramatic look.",
                imagePath: "/Assets/Images/tools-documents.png",
                buttonText: "Use",
                badgeText: string.Empty,
                command: OpenToolCommand),

            new ToolsCardItem(
                title: "AI Chat",
                description: "Chat with AI to generate ideas, improve prompts and speed up your workflow.",
                imagePath: "/Assets/Images/tools-documents.png",
                buttonText: "Use",
                badgeText: string.Empty,
                command: OpenToolCommand),

            new ToolsCardItem(
                title: "Match the mood",
                description: "Match the image style, mood and visual tone to a selected reference.",
                imagePath: "/Assets/Images/tools-documents.png",
                buttonText: "Use",
                badgeText: string.Empty,
                command: OpenToolCommand),

            new ToolsCardItem(
                title: "Season & time",
                description: "Turn your scene into sunrise, sunset, winter, summer or night mode.",
                imagePath: "/Assets/Images/tools-documents.png",
                buttonText: "Use",
                badgeText: "FREE",
                command: OpenToolCommand),

            new ToolsCardItem(
                title: "Video editor",
                description: "Edit videos with AI tools for trimming, enhancing and creating new scenes.",
                imagePath: "/Assets/Images/tools-documents.png",
                buttonText: "Use",
                badgeText: "FREE",
                command: OpenToolCommand)
        };
    }

    /// <summary>
    /// The generated OpenPanoramaToolCommand wraps this method with no parameter and no CanExecute
    /// check, so the panorama card's button stays enabled at all times. Each click goes through the
    /// window service.
    /// </summary>
    [RelayCommand]
    private void OpenPanoramaTool()
    {
        // An already open panorama window is brought to the front instead of opening a second one.
        _windowService.ShowSingleWindow<PanoramaToolWindow>();
    }

    /// <summary>
    /// Every card except the panorama one is bound here and clicking it does nothing; the card
    /// still shows its badge and button text.
    /// </summary>
    [RelayCommand]
    private void OpenTool()
    {
    }
}
