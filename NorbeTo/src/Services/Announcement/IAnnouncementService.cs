/*
 * Contracts for announcements. A page definition supplies a title, badge text and an optional Id,
 * and it builds its page view models. The service can show a definition without waiting or while
 * awaiting it. It also has startup, welcome-credits and subscription-activation variants.
 */
using NorbeTo.Core.Payments.Subscriptions;
using NorbeTo.ViewModels.Announcement;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace NorbeTo.Services.Announcement;

public interface IAnnouncementPageDefinition
{
    string Title { get; }

    string BadgeText { get; }

    int? Id { get; }

    ObservableCollection<AnnouncementPageViewModel> CreatePages();
}

public interface IAnnouncementService
{
    Task ShowStartupAnnouncementAsync(bool showGettingStarted);

    Task ShowWelcomeCreditsAnnouncementAsync();

    void Show(IAnnouncementPageDefinition definition);

    Task ShowAndWaitAsync(IAnnouncementPageDefinition definition);

    bool ShowSubscriptionActivation(SubscriptionActivationState state);
}
