/*
 * Registers the five announcement page definition types as singletons, so AnnouncementService and
 * any other consumer share one instance of each; the same collection is returned for chaining.
 */
using Microsoft.Extensions.DependencyInjection;
using NorbeTo.Services.Presentation;
using NorbeTo.ViewModels.Announcement;
using NorbeTo.Views.Windows;

namespace NorbeTo.Services.Announcement;

public static class AnnouncementServiceCollectionExtensions
{
    public static IServiceCollection AddAnnouncementPageDefinitions(this IServiceCollection services)
    {
        services.AddSingleton<WhatsNewPageDefinition>();
        services.AddSingleton<GettingStartedPageDefinition>();
        services.AddSingleton<WelcomeCreditsPageDefinition>();
        services.AddSingleton<TrialActivationPageDefinition>();
        services.AddSingleton<SubscriptionActivationPageDefinition>();

        return services;
    }
}
