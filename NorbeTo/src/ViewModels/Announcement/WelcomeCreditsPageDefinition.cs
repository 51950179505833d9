/*
 * Builds a one-page welcome carousel with a static banner, two informational features and no
 * action. Since the single page is also the last, the window's Next command closes it and the
 * default close button stays visible.
 */
using NorbeTo.Services.Announcement;
using System.Collections.ObjectModel;

namespace NorbeTo.ViewModels.Announcement;

/// <summary>
/// Builds the first-run announcement carousel shown to every new user after sign-in.
/// </summary>
public sealed class WelcomeCreditsPageDefinition : IAnnouncementPageDefinition
{
    /// <inheritdoc/>
    public string Title => "40 credits are on us";

    /// <inheritdoc/>
    public string BadgeText => "Welcome";

    /// <inheritdoc/>
    public int? Id => null;

    /// <inheritdoc/>
    public ObservableCollection<AnnouncementPageViewModel> CreatePages()
    {
        // A fresh single-page collection on each call; HasMultiplePages is false, so navigation
        // controls are hidden.
        return new ObservableCollection<AnnouncementPageViewModel>
        {
            new()
            {
                // The page title repeats the definition's Title text; the relative banner name is
                // resolved against the announcement asset folder.
                Page = 1,
                Title = "40 credits are on us",
                Description = "We added 40 free credits to your account when you signed in. Use them on any engine to see what RalroVel can do.",
                BannerUri = "Welcome_Credits.jpg",
                Features =
                {
                    new AnnouncementFeature
                    {
                        // The collection initializer adds these features to the page's existing
                        // Features collection.
                        IconKey = "Money24",
                        Title = "Credits power every generation",
                        Description = "Images, videos, 3D and upscaling all use credits. You see the cost next to Make before you start."
                    },
                    new AnnouncementFeature
                    {
                        IconKey = "Copy24",
                        Title = "Every engine has its own price",
                        Description = "Quick engines cost less and top-quality ones cost more, so you can pick what fits the job."
                    },
                }
            },
        };
    }
}
