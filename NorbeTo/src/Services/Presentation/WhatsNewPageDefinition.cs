/*
 * Supplies the what's-new presentation as an IAnnouncementPageDefinition: five pages built fresh
 * on every CreatePages call, each with a Page number, Title, Description, banner video file name
 * and two or three features. Unlike the getting-started definition, it reports a non-null Id taken
 * from CurrentId and uses one string for both Title and BadgeText. Three of its pages attach an
 * AnnouncementPush carrying a lead line, a short text and a link to a tutorial video.
 */
using System.Collections.ObjectModel;
using NorbeTo.Services.Announcement;
using NorbeTo.ViewModels.Announcement;

namespace NorbeTo.Services.Presentation;

/// <summary>
/// Defines what's new presentation content.
/// </summary>
public sealed class WhatsNewPageDefinition : IAnnouncementPageDefinition
{
    /// <summary>
    /// A public const can be read without an instance, and Id returns it, so the two always agree.
    /// Code in another assembly that reads this constant gets the value built in at compile time
    /// and needs a rebuild after a change.
    /// </summary>
    public const int CurrentId = 7;
    /// <summary>
    /// Title and BadgeText are separate but identical literals, so changing one does not change the
    /// other.
    /// </summary>
    public string Title => "What's new";
    public string BadgeText => "What's new";
    /// <summary>
    /// Never null here, in contrast with the getting-started definition, whose Id is null.
    /// </summary>
    public int? Id => CurrentId;

    /// <summary>
    /// Creates pages.
    /// </summary>
    public ObservableCollection<AnnouncementPageViewModel> CreatePages()
    {
        // Returns a new collection each call, so any change a caller makes to the pages or their
        // feature lists stays local to that call's result.
        return
        [
            new()
            {
                // Page values run from 1 to 5 in list order. Push is assigned a whole new object,
                // while Features adds to a collection the view model already holds. Pages 3 and 4
                // leave Push unset, so it keeps whatever default the view model gives it.
                Page = 1,
                Title = "See your viewport in photorealism",
                Description =
                    "Turn a viewport capture into a photorealistic preview with Live Preview.",
                VideoBannerUri = "WhatsNew_LivePreviewEffect.mp4",
                Push = new AnnouncementPush
                {
                    Lead = "See Live Preview in action",
                    Text = "Follow the workflow from viewport capture to a photorealistic preview.",
                    LinkText = "Watch the tutorial on YouTube",
                    LinkUrl = "https://www.youtube.com/watch?v=WRiuqYljDQ4",
                },
                Features =
                {
                    new AnnouncementFeature
                    {
                        // Page 1 holds two features; pages 2 to 5 hold three each.
                        IconKey = "Desktop24",
                        Title = "Capture from any design app",
                        Description = "Capture any viewport, including Revit, 3ds Max, and SketchUp.",
                    },
                    new AnnouncementFeature
                    {
                        IconKey = "SquareHintSparkles32",
                        Title = "Photorealism powered by Seedance",
                        Description = "See your objects and spaces with realistic materials and lighting.",
                    },
                },
            },
            new()
            {
                Page = 2,
                Title = "Create avatars. Imagine architecture.",
                Description = "Create your own avatar or explore a new architectural concept with Image Creator. Turn visual choices into a prompt and give every idea a style of its own.",
                VideoBannerUri = "WhatsNew_ImageCreatorAvatars.mp4",
                Push = new AnnouncementPush
                {
                    Lead = "Create your own AI avatar",
                    Text = "Build a character, then turn it into images and video ads.",
                    LinkText = "Watch the tutorial on YouTube",
                    LinkUrl = "https://www.youtube.com/watch?v=HImDOzcZ0ac",
                },
                Features =
                {
                    new AnnouncementFeature
                    {
                        // Apps16 is used only here across both definitions. This page's Push, like
                        // those on pages 1 and 5, shares the same LinkText and differs only in
                        // Lead, Text and LinkUrl.
                        IconKey = "Apps16",
                        Title = "Build prompts visually",
                        Description = "Browse options with clear icons and previews, then select what belongs in your prompt.",
                    },
                    new AnnouncementFeature
                    {
                        IconKey = "Color24",
                        Title = "Mix styles into something new",
                        Description = "Combine styles and creative details to shape a distinctive character or architectural vision.",
                    },
                    new AnnouncementFeature
                    {
                        IconKey = "SquareHintSparkles32",
                        Title = "Choose your creative engine",
                        Description = "Generate with Nano Banana, GPT, or Seedream and explore different interpretations of your idea.",
                    },
                },
            },
            new()
            {
                Page = 3,
                Title = "Your projects, ready to share",
                Description =
                    "Keep your projects organized in the cloud and share them with a simple link. Present your work to clients or open it on another device, even your phone.",
                VideoBannerUri = "WhatsNew_CloudShare.mp4",
                Features =
                {
                    new AnnouncementFeature
                    {
                        // Page 3 sets no Push. Cloud24 and Person24 appear nowhere else in this
                        // file, while Desktop24 is shared with page 1.
                        IconKey = "Cloud24",
                        Title = "One place for your projects",
                        Description = "Save projects to your cloud library and keep your work organized and easy to find.",
                    },
                    new AnnouncementFeature
                    {
                        IconKey = "Person24",
                        Title = "Share a link with anyone",
                        Description = "Send a project link to a client or collaborator so they can view your work, including on a phone.",
                    },
                    new AnnouncementFeature
                    {
                        IconKey = "Desktop24",
                        Title = "Move between devices",
                        Description = "Access your cloud projects on another device without manually transferring project files.",
                    },
                },
            },
            new()
            {
                Page = 4,
                Title = "Give your videos a new look",
                Description =
                    "Reimagine an existing video with a reference image and your creative direction. Swap furniture, explore a different style, or change the mood of the scene.",
                VideoBannerUri = "WhatsNew_ChangeFurnitures.mp4",
                Features =
                {
                    new AnnouncementFeature
                    {
                        // Color24 appears on pages 2, 4 and 5, each time for a different feature,
                        // so the key alone does not identify an entry.
                        IconKey = "ImageAdd24",
                        Title = "Swap objects with a reference image",
                        Description = "Add a photo of the furniture or object you want and use it to replace an item in your video.",
                    },
                    new AnnouncementFeature
                    {
                        IconKey = "VideoSwitch24",
                        Title = "Explore a different style",
                        Description = "Give the scene a new visual direction and compare creative variations of the same video.",
                    },
                    new AnnouncementFeature
                    {
                        IconKey = "Color24",
                        Title = "Set the mood with color",
                        Description = "Change the color palette and atmosphere to tell a different story with your video.",
                    },
                },
            },
            new()
            {
                Page = 5,
                Title = "Redesign any space",
                Description =
                    "Start with a video of your space. Explore new styles and layouts, then see the redesign from every recorded angle.",
                VideoBannerUri = "WhatsNew_InteriorRedesign.mp4",
                Push = new AnnouncementPush
                {
                    Lead = "See interior redesign in action",
                    Text = "Follow the workflow and choose an engine for consistent results.",
                    LinkText = "Watch the tutorial on YouTube",
                    LinkUrl = "https://www.youtube.com/watch?v=rb1o_fax_Ko",
                },
                Features =
                {
                    new AnnouncementFeature
                    {
                        // Page 5 is the last page and carries the third Push. SquareHintSparkles32
                        // here also appears on pages 1 and 2.
                        IconKey = "SquareHintSparkles32",
                        Title = "From site to finished space",
                        Description = "Show clients a new vision for an unfinished or existing interior.",
                    },
                    new AnnouncementFeature
                    {
                        IconKey = "Color24",
                        Title = "More ideas from one video",
                        Description = "Explore styles, materials, and furniture layouts from one recording.",
                    },
                    new AnnouncementFeature
                    {
                        IconKey = "Camera24",
                        Title = "See the whole space",
                        Description = "Follow the camera and review your redesign from each viewpoint.",
                    },
                },
            },
        ];
    }
}
