using CommunityToolkit.Mvvm.ComponentModel;
using NorbeTo.Core.Assets;
using System.Collections.ObjectModel;

namespace NorbeTo.ViewModels.Announcement;

/// <summary>
/// Represents one page in the announcement carousel.
/// </summary>
public sealed partial class AnnouncementPageViewModel : ObservableObject
{
    /// <summary>
    /// Gets the page number. Page 1 is displayed first.
    /// </summary>
    public int Page { get; init; }

    /// <summary>
    /// Gets the page title.
    /// </summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>
    /// Gets the page description.
    /// </summary>
    public string Description { get; init; } = string.Empty;

    /// <summary>
    /// Gets the URI of the banner or screenshot shown at the top of the page.
    /// Relative URIs are resolved against the application Screenshot folder.
    /// </summary>
    public string BannerUri { get; init; }

    /// <summary>
    /// Gets the URI of a video banner shown at the top of the page instead of a static banner.
    /// Relative URIs are resolved against the same asset folder as the banner.
    /// </summary>
    public string VideoBannerUri { get; init; }

    /// <summary>
    /// Gets the optional action shown on the page.
    /// </summary>
    public AnnouncementAction? Action { get; init; }

    /// <summary>
    /// Gets whether the page action is available.
    /// </summary>
    public bool HasAction => Action is not null && !string.IsNullOrWhiteSpace(Action.Text);

    /// <summary>
    /// Gets the optional rings-style banner that replaces the static banner image.
    /// </summary>
    public AnnouncementRingsBanner? RingsBanner { get; init; }

    /// <summary>
    /// Gets whether the page shows a rings-style banner.
    /// </summary>
    public bool HasRingsBanner => RingsBanner is not null;

    /// <summary>
    /// Gets the optional promotional push section shown below the page content.
    /// </summary>
    public AnnouncementPush? Push { get; init; }

    /// <summary>
    /// Gets whether the page shows a promotional push section.
    /// </summary>
    public bool HasPush => Push is not null;

    /// <summary>
    /// Gets whether the close button is shown on this page.
    /// </summary>
    [ObservableProperty]
    private bool _showCloseButton = true;

    /// <summary>
    /// Gets whether this is the selected page.
    /// </summary>
    [ObservableProperty]
    private bool _isCurrent;

    /// <summary>
    /// Gets the resolved <see cref="AnnouncementPageViewModel.BannerUri"/> path.
    /// </summary>
    public string ResolvedBannerUri => AssetResolver.Resolve(BannerUri, AssetFolder.Announcement, "NorbeTo");

    /// <summary>
    /// Gets the resolved <see cref="VideoBannerUri"/> path.
    /// </summary>
    public string ResolvedVideoBannerUri => AssetResolver.Resolve(VideoBannerUri, AssetFolder.Announcement, "NorbeTo");

    /// <summary>
    /// Gets whether this page shows a looping video banner.
    /// </summary>
    public bool HasVideoBanner => !string.IsNullOrWhiteSpace(ResolvedVideoBannerUri);

    /// <summary>
    /// Gets the close button text.
    /// </summary>
    public string CloseButtonText { get; init; } = "Close";

    /// <summary>
    /// Gets the overview features.
    /// </summary>
    public ObservableCollection<AnnouncementFeature> Features { get; init; } = [];
}
