/*
 * Adds each Windows service as a singleton, so within one provider every resolve of an interface
 * shares one instance, and the lazily computed fingerprint is built only once per provider.
 */
using Microsoft.Extensions.DependencyInjection;
using NorbeTo.Core.Fingerprints;
using NorbeTo.Core.SystemInfo;

namespace NorbeTo.Infrastructure.Windows;

/// <summary>
/// Registers the Windows implementations of the machine-facing services that Core's classes
/// resolve.
/// </summary>
public static class WindowsInfrastructureServiceCollectionExtensions
{
    public static IServiceCollection RegisterWindowsInfrastructure(this IServiceCollection services)
    {
        services.AddSingleton<IClientFingerprintService, WindowsClientFingerprintService>();
        services.AddSingleton<ILocalAppDataAttributeService, LocalAppDataAttributeService>();
        services.AddSingleton<IOsInfoService, WindowsOsInfoService>();

        // The capture providers are added in the same call, so callers need only
        // RegisterWindowsInfrastructure.
        services.AddWindowsCaptureProviders();

        return services;
    }
}
