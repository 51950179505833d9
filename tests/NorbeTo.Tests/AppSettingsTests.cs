using Xunit;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using NorbeTo.Core.Extensions;
using NorbeTo.Core.Services;
using NorbeTo.Core.Services.Abstractions;
using NorbeTo.Infrastructure.Windows;
using NorbeTo.Services;

namespace NorbeTo.Tests;

public class AppSettingsTests
{
    /// <summary>
    /// The host's start as App joins Core: RegisterCoreServices and RegisterWindowsInfrastructure
    /// over the shipped settings, with the three Core services App registers itself, build with
    /// every constructor's services registered, no singleton holding a scoped one, and the options
    /// validated at start passing; the server it points at is this machine.
    /// </summary>
    [Fact]
    public void CoreRegistrationsBuildOverTheShippedSettings()
    {
        var configuration = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "app", "appsettings.json"), optional: false)
            .Build();
        Assert.True(Uri.TryCreate(configuration["ExternalClients:Server:Address"], UriKind.Absolute, out var server));
        Assert.True(server.IsLoopback);
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IConfiguration>(configuration);
        services.RegisterCoreServices(configuration);
        services.RegisterWindowsInfrastructure();
        services.AddSingleton<ApplicationUpdateManager>();
        services.AddSingleton<IAppMessageBoxService, AppMessageBoxService>();
        services.AddSingleton<ICadProcessService, CadProcessService>();

        using var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true });
        provider.GetRequiredService<IStartupValidator>().Validate();
    }
}
