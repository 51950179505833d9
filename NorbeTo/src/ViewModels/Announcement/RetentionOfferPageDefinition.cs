using NorbeTo.Services.Announcement;
using NorbeTo.ViewModels.Account;
using System.Collections.ObjectModel;

namespace NorbeTo.ViewModels.Announcement;

/// <summary>
/// Builds the offer page shown when a subscribed user cancels and is asked to stay.
/// </summary>
public sealed class RetentionOfferPageDefinition : IAnnouncementPageDefinition
{
    /// <summary>
    /// Gets our YouTube channel used as a promotional continuation.
    /// </summary>
    public const string YouTubeUrl = "https://www.youtube.com/@example-channel";

    /// <summary>
    /// Number of free days, used in the title, the banner value and the button text; a value of 1
    /// switches every text to the singular.
    /// </summary>
    private readonly int _freeDays;
    private readonly EngineNames _engines;

    /// <summary>
    /// Initializes a new instance of the <see cref="RetentionOfferPageDefinition"/> class.
    /// </summary>
    /// <param name="freeDays">The number of days of <paramref name="engineNames"/> to offer.</param>
    /// <param name="engineNames">The engines covered by the offer, the user's smallest valid selection.</param>
    public RetentionOfferPageDefinition(int freeDays, IEnumerable<string>? engineNames)
    {
        _freeDays = freeDays;
        // Engine names are stored once so that every text on the page uses the same wording and
        // plural form.
        _engines = EngineNames.From(engineNames);
    }

    /// <inheritdoc/>
    public string Title => _freeDays == 1
        ? $"1 day of {_engines.Text} is on us"
        : $"{_freeDays} days of {_engines.Text} are on us";

    /// <inheritdoc/>
    public string BadgeText => "Before you go";

    /// <inheritdoc/>
    public int? Id => null;

    /// <summary>
    /// Gets the offer duration as text, for example "1 day" or "10 days".
    /// </summary>
    private string DaysText => _freeDays == 1 ? "1 day" : $"{_freeDays} days";

    /// <summary>
    /// Gets whether the user asked to keep the plan and enrol in the offer.
    /// </summary>
    public bool Accepted { get; private set; }

    /// <inheritdoc/>
    public ObservableCollection<AnnouncementPageViewModel> CreatePages()
    {
        // The offer uses a single page, so Next on it closes the window just as the close button
        // does.
        ObservableCollection<AnnouncementPageViewModel> pages = [];

        // Closing by any route other than the action leaves Accepted false, which counts as
        // continuing to cancel.
        pages.Add(new AnnouncementPageViewModel
        {
            Page = 1,
            Title = Title,
            Description = $"Keep your subscription and {_engines.Text} {(_engines.IsPlural ? "become" : "becomes")} unlimited and free for the next {DaysText}.",
            CloseButtonText = "Continue cancelling",
            ShowCloseButton = true,
            RingsBanner = new AnnouncementRingsBanner
            {
                Value = $"{_freeDays}",
                Caption = _freeDays == 1 ? "day free" : "days free",
                ChipText = $"Unlimited {_engines.Text}"
            },
            Push = new AnnouncementPush
            {
                Lead = "Give us another try before you go.",
                Text = $"Put unlimited {_engines.Text} to work and see what else RalroVel can do.",
                LinkText = "Watch our latest tutorials and workflows on YouTube",
                LinkUrl = YouTubeUrl
            },
            Action = new AnnouncementAction
            {
                Text = $"Keep my plan & get {DaysText} free",
                Execute = () => Accepted = true,
                CloseWindowOnExecute = true,
                IsPrimary = true
            },
            Features =
            {
                new AnnouncementFeature
                {
                    // Icon keys are looked up by name in the view and must match an existing icon.
                    IconKey = "MoneyOff24",
                    Title = "Unlimited generations",
                    Description = $"Use {_engines.Text} as often as you like. No credits are taken."
                },
                new AnnouncementFeature
                {
                    IconKey = "CheckmarkCircle24",
                    Title = "Your plan stays the same",
                    Description = "Nothing changes in your subscription or billing."
                }
            }
        });

        return pages;
    }
}
