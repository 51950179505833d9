/*
 * Builds a fixed catalogue of learning resources and the commands that open them. The constructor
 * fills every list. YouTube entries go through AddYouTubeTutorial, which gets a video ID from
 * TryGetYouTubeVideoId to name the thumbnail and adds the item both to the flat Tutorials list and
 * to one group. E-books and mini courses are added directly. SelectedSection chooses which of the
 * three lists SelectedItems exposes, and the three Is…Selected flags mirror it for toggle-style
 * bindings.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorbeTo.Models;
using NorbeTo.Services.Announcement;
using NorbeTo.Services.Presentation;
using System.Collections.ObjectModel;
using System.Diagnostics;

namespace NorbeTo.ViewModels.Tutorial;

public partial class TutorialViewModel : ObservableObject
{
    /// <summary>
    /// Both injected dependencies are used only by OpenGettingStarted, and the constructor rejects
    /// null for either.
    /// </summary>
    private readonly IAnnouncementService _announcementService;
    private readonly GettingStartedPageDefinition _gettingStartedPageDefinition;

    /// <summary>
    /// Changing the section raises change notifications for SelectedItems and all three flags, so
    /// bindings to them stay in step.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedItems))]
    [NotifyPropertyChangedFor(nameof(IsTutorialsSelected))]
    [NotifyPropertyChangedFor(nameof(IsEbooksSelected))]
    [NotifyPropertyChangedFor(nameof(IsMiniCoursesSelected))]
    private TutorialSection _selectedSection;

    /// <summary>
    /// The group list is assigned once in the constructor; afterwards only each group's Items grow.
    /// </summary>
    public ObservableCollection<TutorialResourceGroup> TutorialGroups { get; }

    /// <summary>
    /// This is a flat list of every parsed YouTube entry in call order, holding the same instances
    /// as the groups.
    /// </summary>
    public ObservableCollection<TutorialResourceItem> Tutorials { get; } = [];

    /// <summary>
    /// E-books and mini courses skip AddYouTubeTutorial, so they belong to no group and need no
    /// video ID.
    /// </summary>
    public ObservableCollection<TutorialResourceItem> Ebooks { get; } = [];

    public ObservableCollection<TutorialResourceItem> MiniCourses { get; } = [];

    /// <summary>
    /// One of the three collections is returned by reference, so a bound view sees later additions.
    /// The default arm maps any value outside the three named sections to Tutorials.
    /// </summary>
    public ObservableCollection<TutorialResourceItem> SelectedItems
    {
        get
        {
            return SelectedSection switch
            {
                TutorialSection.Tutorials => Tutorials,
                TutorialSection.Ebooks => Ebooks,
                TutorialSection.MiniCourses => MiniCourses,
                _ => Tutorials
            };
        }
    }

    public bool IsTutorialsSelected
    {
        get => SelectedSection == TutorialSection.Tutorials;
        // Only true is acted on. A toggle group writes false to the option being deselected, and
        // ignoring that write keeps it from disturbing the section that the true write sets.
        set
        {
            if (value)
            {
                SelectedSection = TutorialSection.Tutorials;
            }
        }
    }

    public bool IsEbooksSelected
    {
        get => SelectedSection == TutorialSection.Ebooks;
        // This follows the same true-only rule as IsTutorialsSelected.
        set
        {
            if (value)
            {
                SelectedSection = TutorialSection.Ebooks;
            }
        }
    }

    public bool IsMiniCoursesSelected
    {
        get => SelectedSection == TutorialSection.MiniCourses;
        // This follows the same true-only rule as IsTutorialsSelected.
        set
        {
            if (value)
            {
                SelectedSection = TutorialSection.MiniCourses;
            }
        }
    }

    public TutorialViewModel(
        IAnnouncementService announcementService,
        GettingStartedPageDefinition gettingStartedPageDefinition)
    {
        _announcementService = announcementService ?? throw new ArgumentNullException(nameof(announcementService));
        _gettingStartedPageDefinition = gettingStartedPageDefinition ?? throw new ArgumentNullException(nameof(gettingStartedPageDefinition));

        // The order of this collection expression, not the order of the AddYouTubeTutorial calls,
        // fixes the order in which groups are listed.
        var vizDrawTutorials = new TutorialResourceGroup("Architecture and interior");
        var vizModelTutorials = new TutorialResourceGroup("3D model");
        var gettingStartedTutorials = new TutorialResourceGroup("Getting started");
        var videoAnimationTutorials = new TutorialResourceGroup("Video and animation");
        var imageEditingTutorials = new TutorialResourceGroup("Image editing");
        var avatarTutorials = new TutorialResourceGroup("Avatars");

        TutorialGroups =
        [
            vizDrawTutorials,
            vizModelTutorials,
            gettingStartedTutorials,
            videoAnimationTutorials,
            imageEditingTutorials,
            avatarTutorials
        ];

        // Items appear in Tutorials and in each group in the order of these calls. Durations use
        // TimeSpan(hours, minutes, seconds), so (0, 4, 52) is 4 min 52 s.
        AddYouTubeTutorial(
            imageEditingTutorials,
            "Why AI Images Degrade With Every Edit",
            "https://www.youtube.com/watch?v=UehCr5SDxp4",
            "Keep a clean base image and refine selected areas on layers",
            new TimeSpan(0, 4, 52));
        AddYouTubeTutorial(
            imageEditingTutorials,
            "RALROVEL ULTIMATE UPDATE !!! PART 2",
            "https://www.youtube.com/watch?v=YUV5b5PyOi4",
            "Replace objects and textures, then upscale your animations",
            new TimeSpan(0, 2, 33));
        AddYouTubeTutorial(
            imageEditingTutorials,
            "RALROVEL ULTIMATE UPDATE !!! PART 1",
            "https://www.youtube.com/watch?v=o_9p6ld0dXQ",
            "Explore Draw, RAL colors, and upscaling for selected image areas",
            new TimeSpan(0, 4, 42));
        AddYouTubeTutorial(
            vizDrawTutorials,
            "How to Transfer Mood from References (SketchUp + AI  Workflow 2026)",
            "https://www.youtube.com/watch?v=EL3HGc4u6QQ",
            "Match reference lighting and atmosphere in a SketchUp visualization",
            new TimeSpan(0, 3, 15));
        AddYouTubeTutorial(
            vizDrawTutorials,
            "Archicad to Photorealistic Interior in One Click! (RalroVel Workflow)",
            "https://www.youtube.com/watch?v=RS8sXO5dtJY",
            "Render an Archicad interior, refine the lighting, and upscale",
            new TimeSpan(0, 6, 4));
        AddYouTubeTutorial(
            vizDrawTutorials,
            "From Archicad to Realistic Exterior in SECONDS (RalroVel + Archicad Workflow)",
            "https://www.youtube.com/watch?v=-Lamci3f-TY",
            "Turn an Archicad exterior into a realistic image with presets",
            new TimeSpan(0, 1, 53));
        // TimeSpan.FromMinutes(3) equals new TimeSpan(0, 3, 0).
        AddYouTubeTutorial(
            vizDrawTutorials,
            "Change Interior Styles in Seconds (ArchiCAD + AI Rendering Workflow)",
            "https://www.youtube.com/watch?v=xOhwx4lLGoM",
            "Explore interior styles, materials, and colors from an Archicad model",
            TimeSpan.FromMinutes(3));
        AddYouTubeTutorial(
            videoAnimationTutorials,
            "15 AI Camera Moves for Architecture in 3 Minutes",
            "https://www.youtube.com/watch?v=8CAEfEjbPYo",
            "Animate a still render with camera presets and the right AI engine",
            new TimeSpan(0, 3, 21));
        AddYouTubeTutorial(
            avatarTutorials,
            "Create Your AI Avatar and Full Ad Campaign for FREE",
            "https://www.youtube.com/watch?v=HImDOzcZ0ac",
            "Build an AI avatar, promotional images, and your first video ad",
            new TimeSpan(0, 15, 11));
        AddYouTubeTutorial(
            vizDrawTutorials,
            "The Fastest Way to Show Clients Your Interior Ideas | RalroVel",
            "https://www.youtube.com/watch?v=rb1o_fax_Ko",
            "Turn a room recording into a finished interior animation",
            new TimeSpan(0, 4, 46));
        AddYouTubeTutorial(
            vizDrawTutorials,
            "This AI Plugin Turns ANY 3D Scene into Live Preview Effect - Incredibly Realistic!",
            "https://www.youtube.com/watch?v=WRiuqYljDQ4",
            "Create realistic previews and walkthroughs from a simple 3D model",
            new TimeSpan(0, 13, 26));
        AddYouTubeTutorial(
            vizModelTutorials,
            "3d model generator. Incredibly good",
            "https://www.youtube.com/watch?v=AEP1wtNd940",
            "Generate detailed 3D models from a photo with Meshy AI and Tripo",
            new TimeSpan(0, 8, 50));
        AddYouTubeTutorial(
            imageEditingTutorials,
            "The ArchViz Tool We’ve Been Waiting For - Replace, Upscale & Mask Any Area",
            "https://www.youtube.com/watch?v=0yfqC2l7TYQ",
            "Replace textures, upscale details, and mask selected image areas",
            new TimeSpan(0, 12, 59));
        AddYouTubeTutorial(
            vizDrawTutorials,
            "This ArchiCAD AI Plugin changes everything",
            "https://www.youtube.com/watch?v=wg_eA_bTXQ0",
            "Explore AI visualization workflows with RalroVel in Archicad",
            new TimeSpan(0, 7, 54));
        AddYouTubeTutorial(
            gettingStartedTutorials,
            "Keep Your Projects Private When Using AI",
            "https://www.youtube.com/watch?v=sa98L6PQRGE",
            "Explore private mode, AI Chat prompts, and drawing-to-3D workflows",
            new TimeSpan(0, 9, 20));
        AddYouTubeTutorial(
            vizModelTutorials,
            "Convert Images into interactive 3d Worlds - 3D Endgame?",
            "https://www.youtube.com/watch?v=6ZvArj9jYxI",
            "Turn a photo into a 3D world to explore, share, and view on a phone",
            new TimeSpan(0, 10, 5));
        // In this short-link form the whole path is the video ID.
        AddYouTubeTutorial(
            gettingStartedTutorials,
            "How to get started",
            "https://youtu.be/WF5SBDPuULY",
            "How to Use RalroVel - Make Sure to Watch",
            TimeSpan.FromMinutes(10));
        // Here (1, 31, 10) is 1 h 31 min 10 s, so hour values are carried through rather than
        // folded into minutes.
        AddYouTubeTutorial(
            gettingStartedTutorials,
            "Win with AI",
            "https://www.youtube.com/watch?v=9oM77FVnnLk",
            "Speed up your work with RalroVel",
            new TimeSpan(1, 31, 10));
        AddYouTubeTutorial(
            vizDrawTutorials,
            "Instant Kitchen Design",
            "https://www.youtube.com/watch?v=TC83l8Acalc",
            "From SketchUp model to complete kitchen concept",
            new TimeSpan(0, 8, 34));
        // The extra list parameter is ignored, and only the v value is used as the ID.
        AddYouTubeTutorial(
            gettingStartedTutorials,
            "RalroVel From Scratch",
            "https://www.youtube.com/watch?v=1yVVzAeNQrY&list=PLB3gSHnPyGdzrTqnHFjlhV48coAmvs93W",
            "From the interface and basic tools to creating your first AI-powered visuals",
            new TimeSpan(0, 11, 39));
        AddYouTubeTutorial(
            videoAnimationTutorials,
            "Mini Course - Animation",
            "https://www.youtube.com/watch?v=jrwQ9S3HemU&list=PLB3gSHnPyGdxjCw2V-uRNyUN3Bjbz25r0",
            "Interface, basic tools and first AI visuals",
            new TimeSpan(0, 2, 19));
        AddYouTubeTutorial(
            imageEditingTutorials,
            "Nanobanana vs GPT 1.5",
            "https://www.youtube.com/watch?v=eKBtBQtbYgw",
            "Which engine is better? Quick comparision",
            new TimeSpan(0, 13, 3));
        AddYouTubeTutorial(
            imageEditingTutorials,
            "Nanobanana OLD vs PRO",
            "https://www.youtube.com/watch?v=L-27dM_ASZg",
            "The Game Changer for Designers",
            new TimeSpan(0, 11, 39));
        AddYouTubeTutorial(
            videoAnimationTutorials,
            "Professional Home Tour",
            "https://www.youtube.com/watch?v=HP9DII2jfZU",
            "How to Use VEO 3.1 for creating a Home Tour",
            new TimeSpan(0, 2, 29));

        // This live-path form is handled by the /live/ branch of TryGetYouTubeVideoId.
        AddYouTubeTutorial(
            videoAnimationTutorials,
            "Timelapse Viral Explained",
            "https://www.youtube.com/live/Mu-Cj6CVZrA",
            "Transform your floor into cinematic construction timelapse",
            new TimeSpan(1, 9, 5));

        AddYouTubeTutorial(
            avatarTutorials,
            "Product Rendering - 3ds + AI",
            "https://www.youtube.com/watch?v=RiMDBkyGE3U",
            "How RalroVel can accelerate your product design process",
            new TimeSpan(1, 30, 0));

        AddYouTubeTutorial(
            videoAnimationTutorials,
            "RalroVel for FilmMakers",
            "https://www.youtube.com/watch?v=kKKXu1tyn6U",
            "How to edit videos, replace objects, and animate film shots",
            new TimeSpan(1, 3, 55));

        AddYouTubeTutorial(
            videoAnimationTutorials,
            "Building Timelapse",
            "https://www.youtube.com/watch?v=5cOYgyzLG_g",
            "Transform your 3D building models into cinematic construction timelapse",
            new TimeSpan(1, 6, 35));

        AddYouTubeTutorial(
            videoAnimationTutorials,
            "Animate anything",
            "https://www.youtube.com/watch?v=XyKa2wvreKI",
            "How to Use the Latest Engines for Creating Animation",
            new TimeSpan(1, 40, 15));

        // E-book thumbnails are given as explicit pack URIs into the application's resources, and
        // the fourth argument is the description.
        Ebooks.Add(new TutorialResourceItem(
            "Use RalroVel AI Like a PRO",
            "pack://application:,,,/NorbeTo;component/resource/images/tutorials/useralrovellikeaproebook.jpg",
            new Uri("https://drive.google.com/drive/folders/18p_zurGTolU_a7RP2Aw4aBV3nZ31zZVW"),
            "A detailed manual with an overview of all buttons and functions"));
        Ebooks.Add(new TutorialResourceItem(
            "Best prompts for designers",
            "pack://application:,,,/NorbeTo;component/resource/images/tutorials/bestpromptsfordesignersebook.jpg",
            new Uri("https://drive.google.com/drive/u/6/folders/1zyIerpfJUBrF8GVtz1X-ERxZAPHMhPTm"),
            "How to Write Prompts that are Useful for Architects and Designers"));
        Ebooks.Add(new TutorialResourceItem(
            "Fashion presentation",
            "pack://application:,,,/NorbeTo;component/resource/images/tutorials/fashionpresentation.jpg",
            new Uri("https://drive.google.com/drive/folders/16p4-O0LsMe7FcXItuRHh0fiVH9A0dXID"),
            "For all fashion designers. Master the art of showcasing your designs on models"));

        // This uses the three-argument constructor, so the mini course has no description.
        MiniCourses.Add(new TutorialResourceItem(
            "Mini Course: Advanced Pipeline",
            "pack://application:,,,/NorbeTo;component/resource/images/courses/course_01.png",
            new Uri("https://example.com/course-1")));

        // The initial section is set after all lists are filled.
        SelectedSection = TutorialSection.Tutorials;
    }

    /// <summary>
    /// The toolkit generates OpenGettingStartedCommand from this method.
    /// </summary>
    [RelayCommand]
    private void OpenGettingStarted()
    {
        _announcementService.Show(_gettingStartedPageDefinition);
    }

    /// <summary>
    /// The toolkit generates OpenResourceCommand, which takes the clicked item as its parameter.
    /// </summary>
    [RelayCommand]
    private void OpenResource(TutorialResourceItem? item)
    {
        // A null item or an item with no link does nothing.
        if (item?.Link is null)
        {
            return;
        }

        // With UseShellExecute, the operating system opens the address with its default handler
        // instead of trying to run it as an executable.
        Process.Start(new ProcessStartInfo
        {
            FileName = item.Link.AbsoluteUri,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// This adds one YouTube video to the flat list and to the given group. If no video ID can be
    /// read from the URL, the entry is skipped silently and appears in neither list.
    /// </summary>
    private void AddYouTubeTutorial(
        TutorialResourceGroup group,
        string tileTitle,
        string youTubeUrl,
        string videoName,
        TimeSpan? duration)
    {
        // A malformed string makes new Uri throw UriFormatException, and that exception escapes
        // the view model's constructor.
        var videoUri = new Uri(youTubeUrl);
        var videoId = TryGetYouTubeVideoId(videoUri);
        if (string.IsNullOrWhiteSpace(videoId))
        {
            return;
        }

        // The thumbnail is looked up by video ID under the tutorials/youtube resource folder, so
        // each video's image must be stored under its ID.
        var item = new TutorialResourceItem(
            tileTitle,
            $"pack://application:,,,/NorbeTo;component/resource/images/tutorials/youtube/{videoId}.jpg",
            videoUri,
            videoName,
            duration);

        // The same instance goes into both collections, so a change to an item shows in both
        // views.
        Tutorials.Add(item);
        group.Items.Add(item);
    }

    private static string? TryGetYouTubeVideoId(Uri uri)
    {
        var host = uri.Host.ToLowerInvariant();

        if (host.Contains("youtu.be"))
        {
            // For a path of "/abc/", trimming the slashes leaves "abc".
            var id = uri.AbsolutePath.Trim('/');
            return string.IsNullOrWhiteSpace(id) ? null : id;
        }

        // Any other host yields null, which makes AddYouTubeTutorial skip the entry.
        if (!host.Contains("youtube.com"))
        {
            return null;
        }

        if (uri.AbsolutePath.Equals("/watch", StringComparison.OrdinalIgnoreCase))
        {
            // A query of "?v=abc&list=xyz" becomes "v=abc" and "list=xyz". Splitting the first at
            // its '=' gives "v" and "abc", so the method returns "abc".
            var query = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries);
            foreach (var kvp in query)
            {
                var parts = kvp.Split('=', 2);
                if (parts.Length == 2 && parts[0].Equals("v", StringComparison.OrdinalIgnoreCase))
                {
                    // The first v parameter wins, and an empty value such as "v=" gives null.
                    return string.IsNullOrWhiteSpace(parts[1]) ? null : parts[1];
                }
            }

            return null;
        }

        // The range [7..] drops "/embed/", which is seven characters, so "/embed/abc/" becomes
        // "abc/" and then "abc".
        if (uri.AbsolutePath.StartsWith("/embed/", StringComparison.OrdinalIgnoreCase))
        {
            var id = uri.AbsolutePath[7..].Trim('/');
            return string.IsNullOrWhiteSpace(id) ? null : id;
        }

        // The range [6..] drops the six characters of "/live/".
        if (uri.AbsolutePath.StartsWith("/live/", StringComparison.OrdinalIgnoreCase))
        {
            var id = uri.AbsolutePath[6..].Trim('/');
            return string.IsNullOrWhiteSpace(id) ? null : id;
        }

        // The range [8..] drops the eight characters of "/shorts/".
        if (uri.AbsolutePath.StartsWith("/shorts/", StringComparison.OrdinalIgnoreCase))
        {
            var id = uri.AbsolutePath[8..].Trim('/');
            return string.IsNullOrWhiteSpace(id) ? null : id;
        }

        // Any other youtube.com path has no ID form that this method recognises.
        return null;
    }
}
