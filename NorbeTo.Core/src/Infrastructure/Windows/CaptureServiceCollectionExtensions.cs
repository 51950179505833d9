using Microsoft.Extensions.DependencyInjection;
using NorbeTo.Core.Services.Abstractions.ScreenRecorder;

namespace NorbeTo.Infrastructure.Windows;

public static class CaptureServiceCollectionExtensions
{
    /// <summary>
    /// The Windows display and window lists of the screen recorder; part of
    /// RegisterWindowsInfrastructure.
    /// </summary>
    public static IServiceCollection AddWindowsCaptureProviders(this IServiceCollection services)
    {
        services.AddSingleton<ICaptureDisplayProvider, CaptureDisplayProvider>();
        services.AddSingleton<ICaptureWindowProvider, CaptureWindowProvider>();
        return services;
    }
}
