/*
 * Builds a one-page carousel for users who already have a subscription available. Its only page
 * hides the close button, shows a video banner and carries an action that closes the carousel and,
 * through the injected window service, redirects the main window to the account page. Because
 * there is one page, the window view model treats it as the last page from the start, so its Next
 * command closes the window.
 */
using NorbeTo.Core.Services;
using NorbeTo.Services.Announcement;
using NorbeTo.Views.Pages.Account;
using System.Collections.ObjectModel;
using System.Windows;

namespace NorbeTo.ViewModels.Announcement;

/// <summary>
/// Builds the first-sign-in announcement carousel for users who have an available subscription.
/// </summary>
public sealed class SubscriptionActivationPageDefinition : IAnnouncementPageDefinition
{
    /// <summary>
    /// Kept so the action's lambda can reach the service later, when the user runs the action, not
    /// when the pages are built.
    /// </summary>
    private readonly IWindowService _windowService;

    /// <summary>
    /// Initializes a new instance of the <see cref="SubscriptionActivationPageDefinition"/> class.
    /// </summary>
    /// <param name="windowService">The window service used to open account pages.</param>
    public SubscriptionActivationPageDefinition(IWindowService windowService)
    {
        // A null service is rejected here rather than failing later inside the page action.
        _windowService = windowService ?? throw new ArgumentNullException(nameof(windowService));
    }

    /// <inheritdoc/>
    public string Title => "Activate your subscription";

    /// <inheritdoc/>
    public string BadgeText => "Subscription";

    /// <inheritdoc/>
    public int? Id => null;

    /// <inheritdoc/>
    public ObservableCollection<AnnouncementPageViewModel> CreatePages()
    {
        // A new collection and new page objects are created on every call, so two windows never
        // share page state such as IsCurrent.
        return new ObservableCollection<AnnouncementPageViewModel>
        {
            new()
            {
                // The relative video name is resolved against the announcement asset folder by the
                // page's ResolvedVideoBannerUri, which also decides HasVideoBanner.
                Page = 1,
                Title = "Get credits to keep creating",
                Description = "Bring your best ideas to life for less. Subscribe to unlock the full RalroVel experience and get more from every creative session.",
                VideoBannerUri = "Banner_gettingstarted.mp4",
                ShowCloseButton =false,
               
                Action = new AnnouncementAction
                {
                    Text = "More",
                    Execute = () => _windowService.RedirectToMain(typeof(AccountPage)),
                    CloseWindowOnExecute = true
                },
                Features =
                {
                    new AnnouncementFeature
                    {
                        // The discount here is display text only; nothing in this definition
                        // applies it.
                        IconKey = "Money16",
                        Title = "Discount code: START20",
                        Description = "Enter START20 at checkout and save 20% on your subscription."
                    },
                    new AnnouncementFeature
                    {
                        IconKey = "SquareHintSparkles32",
                        Title = "Unlock every possibility",
                        Description = "Get access to all app features and explore everything you can create with RalroVel."
                    },
                    new AnnouncementFeature
                    {
                        IconKey = "Flow16",
                        Title = "Flexibility to create more",
                        Description = "Top up with extra credits whenever you need them, so you can keep creating without interruption."
                    }
                }
            }
        };
    }
}
