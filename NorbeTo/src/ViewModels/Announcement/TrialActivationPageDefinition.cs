/*
 * Builds a two-page carousel for users without a subscription who can start a trial. The first
 * page introduces the trial with a video banner and has no action, so the user moves on with the
 * window's Next command. The second page shows a static banner and a primary action that closes
 * the carousel and redirects the main window to the account page through the injected window
 * service. On that second page Next closes the window, because it is the last page.
 */
using NorbeTo.Core.Services;
using NorbeTo.Services.Announcement;
using NorbeTo.Views.Pages.Account;
using System.Collections.ObjectModel;
using System.Windows;

namespace NorbeTo.ViewModels.Announcement;

/// <summary>
/// Builds the first-sign-in announcement carousel for users who have no subscription and are eligible for a trial.
/// </summary>
public sealed class TrialActivationPageDefinition : IAnnouncementPageDefinition
{
    /// <summary>
    /// Used only inside the second page's action, when that action runs.
    /// </summary>
    private readonly IWindowService _windowService;

    /// <summary>
    /// Initializes a new instance of the <see cref="TrialActivationPageDefinition"/> class.
    /// </summary>
    /// <param name="windowService">The window service used to open account pages.</param>
    public TrialActivationPageDefinition(IWindowService windowService)
    {
        // A null service fails at construction instead of when the user starts the trial.
        _windowService = windowService ?? throw new ArgumentNullException(nameof(windowService));
    }

    /// <inheritdoc/>
    public string Title => "Start your free trial";

    /// <inheritdoc/>
    public string BadgeText => "Free trial";

    /// <inheritdoc/>
    public int? Id => null;

    /// <inheritdoc/>
    public ObservableCollection<AnnouncementPageViewModel> CreatePages()
    {
        // Page order in the collection is the navigation order; index 0 is shown first, and the
        // Page values 1 and 2 match it.
        return new ObservableCollection<AnnouncementPageViewModel>
        {
            new()
            {   
                // No Action is set, so HasAction is false and the first page offers no action; the
                // close button keeps its default of true.
                Page = 1,
                Title = "Start a free trial and get even more",
                Description = "Activate your free trial and unlock more ways to create.",
                VideoBannerUri = "Banner_gettingstarted.mp4",
                Features =
                {
                    new AnnouncementFeature
                    {
                        // These features are display text; the collection initializer adds them to
                        // the page's existing Features collection.
                        IconKey = "SquareHintSparkles32",
                        Title = "Nano Banana 2: unlimited free",
                        Description = "Generate with Nano Banana 2 during your trial without spending a single credit."
                    },
                    new AnnouncementFeature
                    {
                        IconKey = "Add24",
                        Title = "+100 bonus credits",
                        Description = "Use your bonus credits on other engines, from video to 3D."
                    },
                }
            },
            new()
            {
                Page = 2,
                Title = "Your trial gives you unlimited access to Nano Banana 2",
                Description = "Find Nano Banana 2 in the engine list and enjoy unlimited free access.",
                BannerUri = "Trial_UnlimitedFree.jpg",
                ShowCloseButton = true,
                Action = new AnnouncementAction
                {
                    Text = "Start free trial",
                    Execute = () => _windowService.RedirectToMain(typeof(AccountPage)),
                    CloseWindowOnExecute = true,
                    IsPrimary = true
                },
                
                Features =
                {
                    new AnnouncementFeature
                    {
                        // These features belong to the second page, which the window marks current
                        // once CurrentPageIndex reaches 1.
                        IconKey = "MoneyOff24",
                        Title = "No credits needed",
                        Description = "Use Nano Banana 2 as often as you like during your trial, without spending a single credit"
                    },
                    new AnnouncementFeature
                    {
                        IconKey = "Timer24",
                        Title = "7 days of unlimited free access",
                        Description = "Keep your trial active and enjoy unlimited free access to Nano Banana 2"
                    },
                    new AnnouncementFeature
                    {
                        IconKey = "DiscountHand24",
                        Title = "Discount code: START20",
                        Description = "Enter START20 at checkout and save 20% on your subscription"
                    }
                }
            }
        };
    }
}
