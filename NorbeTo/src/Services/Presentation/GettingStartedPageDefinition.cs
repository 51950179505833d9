/*
 * Supplies the fixed getting-started presentation as an IAnnouncementPageDefinition, with a title,
 * a badge label, a null Id and fourteen pages. CreatePages builds a new ObservableCollection from
 * a collection expression on every call, so each caller gets its own AnnouncementPageViewModel
 * objects and can change them without affecting later calls. Each page sets a Page number, a
 * Title, a Description, a banner video file name and two to four AnnouncementFeature entries, each
 * with an icon key, a title and a description. No page here sets Push, which the what's-new
 * definition uses for tutorial links.
 */
using System.Collections.ObjectModel;
using NorbeTo.Services.Announcement;
using NorbeTo.ViewModels.Announcement;

namespace NorbeTo.Services.Presentation;

/// <summary>
/// Defines getting started presentation content.
/// </summary>
public sealed class GettingStartedPageDefinition : IAnnouncementPageDefinition
{
    /// <summary>
    /// This is the same text as page 1's Title but a separate literal, so editing one leaves the
    /// other unchanged.
    /// </summary>
    public string Title => "Welcome to RalroVel";
    /// <summary>
    /// The badge label differs from Title here, whereas the what's-new definition uses one string
    /// for both.
    /// </summary>
    public string BadgeText => "Welcome";
    /// <summary>
    /// Null here, while WhatsNewPageDefinition returns its CurrentId, so any code that reads Id
    /// across definitions has to handle both a number and null.
    /// </summary>
    public int? Id => null;

    /// <summary>
    /// Creates pages.
    /// </summary>
    public ObservableCollection<AnnouncementPageViewModel> CreatePages()
    {
        // The collection expression targets ObservableCollection<AnnouncementPageViewModel>, so
        // each bare new() below creates an AnnouncementPageViewModel, and the items keep the order
        // written here.
        return
        [
            new()
            {
                // Page values run from 1 to 14 in list order with no gaps, so inserting or
                // removing a page means renumbering every page after it. Features = { ... } has no
                // new: it calls Add on the collection the view model already holds, so that
                // property must be non-null once the object is constructed.
                Page = 1,
                Title = "Welcome to RalroVel",
                Description =
                    "Turn your ideas into images, videos, and interactive creative workflows.",
                VideoBannerUri = "Banner_gettingstarted.mp4",
                Features =
                {
                    new AnnouncementFeature
                    {
                        // IconKey is a plain string literal, so nothing here checks a key against
                        // a set of icons and a typo still compiles. Keys are reused freely: this
                        // one appears again on page 2, and PlugConnected24 below appears again on
                        // pages 3 and 14.
                        IconKey = "SquareHintSparkles32",
                        Title = "Create your first visualization",
                        Description =
                            "Start in the Render workspace and choose a generation workflow that matches your project.",
                    },
                    new AnnouncementFeature
                    {
                        IconKey = "PlugConnected24",
                        Title = "Connect your favorite tools",
                        Description =
                            "Open Settings to install integrations for the design applications you use.",
                    },
                    new AnnouncementFeature
                    {
                        IconKey = "Lightbulb24",
                        Title = "Explore and experiment",
                        Description =
                            "Use example projects and built-in tools to quickly learn what RalroVel can do.",
                    },
                },
            },
            new()
            {
                Page = 2,
                Title = "From viewport to render",
                VideoBannerUri = "1_ViewToRender.mp4",
                Description = "Turn an existing viewport into a polished visualization and continue developing it inside RalroVel.",
                Features =
                {
                    new AnnouncementFeature
                    {
                        // Page 2 holds two features. ImageAdd24 comes back on page 7, where it
                        // marks attaching reference images rather than bringing in a viewport
                        // capture.
                        IconKey = "ImageAdd24",
                        Title = "Start with your current view",
                        Description = "Bring a viewport capture into RalroVel and use it as the foundation for a finished render.",
                    },
                    new AnnouncementFeature
                    {
                        IconKey = "SquareHintSparkles32",
                        Title = "Refine the result",
                        Description = "Develop lighting, materials, atmosphere, and visual direction without rebuilding the scene.",
                    },
                },
            },
            new()
            {
                Page = 3,
                Title = "Connect your design tools",
                VideoBannerUri = "2_Plugins.mp4",
                Description = "Install RalroVel plugins and send views directly from the design applications you already use.",
                Features =
                {
                    new AnnouncementFeature
                    {
                        // This page's copy and page 1's both send users to Settings for
                        // integrations, so if that option moves in the app, both descriptions need
                        // the same edit.
                        IconKey = "PlugConnected24",
                        Title = "Install your plugins",
                        Description = "Open Settings and add integrations for the supported design tools in your workflow.",
                    },
                    new AnnouncementFeature
                    {
                        IconKey = "ArrowRight24",
                        Title = "Send views to RalroVel",
                        Description = "Move from your source application into a creative RalroVel workflow with fewer manual steps.",
                    },
                },
            },
            new()
            {
                Page = 4,
                Title = "Edit your images",
                VideoBannerUri = "4_Edit.mp4",
                Description = "Use RalroVel's editing workflows to refine images and make focused visual changes.",
                Features =
                {
                    new AnnouncementFeature
                    {
                        // InkingTool24 marks prompt presets here and object replacement on page 5.
                        // Nothing in this structure ties a key to one kind of feature; Title and
                        // Description carry what each entry is about.
                        IconKey = "InkingTool24",
                        Title = "Prompt Presets",
                        Description = "Explore a large, constantly refreshed library of tested prompt presets for adding people, changing mood or lighting, creating close-up shots, and much more.",
                    },
                    new AnnouncementFeature
                    {
                        IconKey = "Flow16",
                        Title = "Iterate with control",
                        Description = "Work comfortably with nodes, return to previous results, and use any earlier output as the starting point for the next generation.",
                    },
                },
            },
            new()
            {
                Page = 5,
                Title = "The new Draw workspace",
                VideoBannerUri = "BannerVideo_Editareas_08_07_2026.mp4",
                Description =
                    "Select areas, upscale them, replace objects, and mask with precision. The Draw tab has been completely rebuilt for your comfort and greater creative control.",
                Features =
                {
                    new AnnouncementFeature
                    {
                        // Page 5 holds three features. ArrowMaximize32 here appears again on page
                        // 8, so upscaling a selected area and upscaling a whole result share the
                        // same icon key.
                        IconKey = "SelectObjectSkewEdit20",
                        Title = "Precise area selection",
                        Description =
                            "Mark exactly the part of an image you want to generate, then focus your edits only where they matter.",
                    },
                    new AnnouncementFeature
                    {
                        IconKey = "ArrowMaximize32",
                        Title = "Upscale selected details",
                        Description =
                            "Enhance chosen areas without reworking the whole image, keeping detail and control in one focused workflow.",
                    },
                    new AnnouncementFeature
                    {
                        IconKey = "InkingTool24",
                        Title = "Object replacement and masking",
                        Description =
                            "Replace objects and refine masks with tools designed for more accurate edits and faster creative iteration.",
                    },
                },
            },
            new()
            {
                Page = 6,
                Title = "Point to areas you want to change",
                VideoBannerUri = "BannerVideo_ArrowWithText_08_07_2026.mp4",
                Description =
                    "Draw arrows that point exactly to the place you want to edit, then describe the change with a prompt. The Draw tab has been rebuilt from scratch around your requests.",
                Features =
                {
                    new AnnouncementFeature
                    {
                        // Pages 6 and 14 are the only ones with four features; the rest have two
                        // or three. This copy and page 14's both name Ctrl+Z and Ctrl+Y, so a
                        // change to those shortcuts needs matching edits in both places.
                        IconKey = "TextEditStyle24",
                        Title = "Prompt directly above the arrow",
                        Description =
                            "Type the edit prompt right in the field above the arrow, so each marked area has its own clear instruction.",
                    },
                    new AnnouncementFeature
                    {
                        IconKey = "ArrowTrendingLines24",
                        Title = "Multiple arrows on one image",
                        Description =
                            "Add several arrows to a single image and perform more color edits, object removals, or object replacements in one generation.",
                    },
                    new AnnouncementFeature
                    {
                        IconKey = "ArrowUndo24",
                        Title = "Improved arrow handling",
                        Description =
                            "Move arrows freely while refining your marks, and use Ctrl+Z or Ctrl+Y to undo and redo changes as you build the edit instructions.",
                    },
                    new AnnouncementFeature
                    {
                        IconKey = "DrawShape24",
                        Title = "Improved line drawing",
                        Description =
                            "Drawing straight arrows and clean lines is smoother, so marking the target area no longer gets in your way.",
                    },
                },
            },
            new()
            {
                Page = 7,
                Title = "Edit with reference images",
                VideoBannerUri = "BannerVideo_ArrowWithTextAndImage_08_07_2026.mp4",
                Description =
                    "Point to areas you want to change and attach reference images to guide the result. Replace elements more precisely, work faster, and spend fewer credits on repeated attempts.",
                Features =
                {
                    new AnnouncementFeature
                    {
                        // ImageMultiple24 is the most reused key in this list: it appears here and
                        // on pages 8, 9 and 11, each time for a different feature. Money16 on this
                        // page appears again on page 10.
                        IconKey = "ImageAdd24",
                        Title = "Add visual references",
                        Description =
                            "Attach a reference image to the marked area so RalroVel knows exactly what object, material, or style you want to place there.",
                    },
                    new AnnouncementFeature
                    {
                        IconKey = "ImageMultiple24",
                        Title = "Use as many images as needed",
                        Description =
                            "Load multiple reference photos in one workflow and give each change clearer visual direction.",
                    },
                    new AnnouncementFeature
                    {
                        IconKey = "Money16",
                        Title = "Fewer attempts, lower cost",
                        Description =
                            "Work faster and use fewer credits by matching decor elements more precisely on the first generation.",
                    },
                },
            },
            new()
            {
                Page = 8,
                Title = "Upscale and compare",
                VideoBannerUri = "6_UpscaleAndCompare.mp4",
                Description = "Enhance image quality and compare results before choosing the version that works best for your project.",
                Features =
                {
                    new AnnouncementFeature
                    {
                        // The numeric prefixes of the banner file names do not follow the Page
                        // values: page 8 uses a 6_ prefix and page 9 a 5_ one. File names
                        // therefore give no reliable page order; only list position and Page do.
                        IconKey = "ArrowMaximize32",
                        Title = "Improve image quality",
                        Description = "Upscale selected results when you need a sharper, more detailed final image.",
                    },
                    new AnnouncementFeature
                    {
                        IconKey = "ImageMultiple24",
                        Title = "Compare variations",
                        Description = "Review outputs side by side and keep the direction that best matches your intent.",
                    },
                },
            },
            new()
            {
                Page = 9,
                Title = "Generate videos",
                VideoBannerUri = "5_GenerateVideos.mp4",
                Description = "Turn images and ideas into motion with video generation workflows available directly in RalroVel.",
                Features =
                {
                    new AnnouncementFeature
                    {
                        // Page 9 holds three features. Video24 and VideoSwitch24 here appear again
                        // on page 12, where two of the features share Video24.
                        IconKey = "Video24",
                        Title = "Create motion from your ideas",
                        Description = "Use a visual starting point and a clear prompt to generate animated results.",
                    },
                    new AnnouncementFeature
                    {
                        IconKey = "VideoSwitch24",
                        Title = "Choose the right engine",
                        Description = "Choose from the latest AI video engines to balance speed, cost, and style. RalroVel keeps the selection up to date, so you can stay current with AI.",
                    },
                    new AnnouncementFeature
                    {
                        IconKey = "ImageMultiple24",
                        Title = "First and last frame",
                        Description = "Define both the first and last frame of a video to gain much greater control and predictability over the generated motion.",
                    },
                },
            },
            new()
            {
                Page = 10,
                Title = "Upscale videos up to 4K",
                VideoBannerUri = "BannerVideo_VideoUpscale_08_07_2026.mp4",
                Description =
                    "Improve video resolution after generation and turn lightweight previews into sharper final clips, all directly inside your workflow.",
                Features =
                {
                    new AnnouncementFeature
                    {
                        // Banner values are bare file names with no folder or scheme, so renaming
                        // a media file means changing the matching string here as well. Page 10
                        // holds three features.
                        IconKey = "VideoClip24",
                        Title = "Available after every video generation",
                        Description =
                            "Once a video is generated, you can upscale it right away without leaving the result view.",
                    },
                    new AnnouncementFeature
                    {
                        IconKey = "ResizeVideo24",
                        Title = "From 480p to 4K",
                        Description =
                            "Start with lower-resolution generations and boost them up to crisp 4K output when you are ready to polish the final result.",
                    },
                    new AnnouncementFeature
                    {
                        IconKey = "Money16",
                        Title = "Low-cost enhancement",
                        Description =
                            "Use upscaling only when it matters, keeping experimentation affordable while still giving final videos a cleaner finish.",
                    },
                },
            },
            new()
            {
                Page = 11,
                Title = "Create 3D models and worlds",
                VideoBannerUri = "7_3dModels3dWorlds.mp4",
                Description = "Generate 3D assets and interactive worlds from visual references without leaving your RalroVel workflow.",
                Features =
                {
                    new AnnouncementFeature
                    {
                        // BoxMultiple24 is used twice on this page, for models and for worlds, and
                        // again on page 14. The structure allows the same key more than once on
                        // one page, so the titles are what tell such entries apart.
                        IconKey = "BoxMultiple24",
                        Title = "Generate 3D models",
                        Description = "Use one or more reference images to create 3D assets for further exploration.",
                    },
                    new AnnouncementFeature
                    {
                        IconKey = "ImageMultiple24",
                        Title = "Build from references",
                        Description = "Provide multiple views when you need clearer shape, proportions, and visual direction.",
                    },
                    new AnnouncementFeature
                    {
                        IconKey = "BoxMultiple24",
                        Title = "Generate interactive 3D worlds",
                        Description = "Turn a single image into an interactive 3D world that is easy to share, explore on a phone, or experience in VR.",
                    },
                },
            },
            new()
            {
                Page = 12,
                Title = "New generation engines",
                VideoBannerUri = "BannerVideo_Newengines_08_07_2026.mp4",
                Description =
                    "Seedance 2.0 Mini and Gemini Omni are now available, giving you more control over cost, complexity, and cinematic quality.",
                Features =
                {
                    new AnnouncementFeature
                    {
                        // Page 12 holds three features. The first two share both IconKey and the
                        // same line layout, so only their Title and Description distinguish them.
                        IconKey = "Video24",
                        Title = "Seedance 2.0 Mini",
                        Description =
                            "A low-cost engine that works well for simpler generations, quick tests, and efficient everyday video creation.",
                    },
                    new AnnouncementFeature
                    {
                        IconKey = "Video24",
                        Title = "Gemini Omni",
                        Description =
                            "A stronger option for complex scenes where you expect richer composition, better consistency, and a more cinematic result.",
                    },
                    new AnnouncementFeature
                    {
                        IconKey = "VideoSwitch24",
                        Title = "4K support for more engines",
                        Description =
                            "We added 4K support for additional video engines, including VEO, Kling, and Seedance.",
                    },
                },
            },
            new()
            {
                Page = 13,
                Title = "Build better prompts faster",
                VideoBannerUri = "BannerVideo_PromptBuilder_08_07_2026.mp4",
                Description =
                    "The new Prompt Builder makes prompt creation easier with predefined values for weather, time of day, style, colors, numbers, and more.",
                Features =
                {
                    new AnnouncementFeature
                    {
                        // Page 13 holds two features. The second Description gives step-by-step
                        // directions through My Presets and a right-click menu, so a change to
                        // those labels or steps in the app needs the same change here.
                        IconKey = "ClipboardTextEdit20",
                        Title = "Guided prompt controls",
                        Description =
                            "Choose values such as weather, lighting, time of day, and visual style instead of typing every detail manually.",
                    },
                    new AnnouncementFeature
                    {
                        IconKey = "Flow16",
                        Title = "Custom prompt presets",
                        Description =
                            "Go to My Presets, click plus, then right-click the prompt field to add menu options such as dropdown lists, color pickers, and numeric fields.",
                    },
                },
            },
            new()
            {
                Page = 14,
                Title = "Workflow improvements",
                VideoBannerUri = "BannerVideo_UxImprovements_08_07_2026.mp4",
                Description =
                    "A set of everyday improvements is now available to make editing, node work, color matching, and 3D generation faster and more comfortable.",
                Features =
                {
                    new AnnouncementFeature
                    {
                        // Page 14 is the last entry, so a new page appended after it takes Page =
                        // 15. Like page 6, it holds four features, and its first one repeats the
                        // undo and redo shortcuts named on that page.
                        IconKey = "ArrowUndo24",
                        Title = "Ctrl+Z and Ctrl+Y",
                        Description =
                            "The feature nobody needs explained, and probably everybody has been waiting for: undo and redo are finally here.",
                    },
                    new AnnouncementFeature
                    {
                        IconKey = "Color24",
                        Title = "RAL color picker",
                        Description =
                            "Choose colors from the built-in RAL palette to match materials and image edits with much better precision.",
                    },
                    new AnnouncementFeature
                    {
                        IconKey = "PlugConnected24",
                        Title = "Suggested node connections",
                        Description =
                            "Hover over a port, click, and matching nodes connect automatically. Spend the saved time hugging someone close.",
                    },
                    new AnnouncementFeature
                    {
                        IconKey = "BoxMultiple24",
                        Title = "Meshy AI Multi Image",
                        Description =
                            "Generate 3D models more precisely by loading multiple reference images into the Meshy AI workflow.",
                    },
                },
            },
        ];
    }
}
