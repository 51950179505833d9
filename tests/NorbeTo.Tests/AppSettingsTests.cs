using Xunit;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using NorbeTo.Core.Extensions;
using NorbeTo.Core.Services;
using NorbeTo.Core.Services.Abstractions;
using NorbeTo.Infrastructure.Windows;
using NorbeTo.Services;
using NorbeTo.Core.Logging;
using NorbeTo.Core.Media.Video;
using NorbeTo.Core.Media.Video.Ffmpeg;

namespace NorbeTo.Tests;

public class AppSettingsTests
{
    /// <summary>
    /// The app's host needs its shipped appsettings.json: the server address, the Video and Ffmpeg
    /// sections (read as required sections and validated at start) and ServerLogging (validated).
    /// </summary>
    [Fact]
    public void ShippedSettingsHoldWhatTheHostStartReads()
    {
        var configuration = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "app", "appsettings.json"), optional: false)
            .Build();

        Assert.True(Uri.TryCreate(configuration["ExternalClients:Server:Address"], UriKind.Absolute, out var server));
        Assert.True(server.IsLoopback);

        var video = configuration.GetRequiredSection("Video").Get<VideoOptions>()!;
        video.ValidateDuration(video.MaxLengthSeconds);
        Assert.Throws<InvalidOperationException>(() => video.ValidateDuration(video.MaxLengthSeconds + 1));
        Assert.True(video.MaxInputSizeMB > 0 && video.MaxConvertedSizeMB > 0);

        var ffmpeg = configuration.GetRequiredSection("Ffmpeg").Get<FfmpegOptions>()!;
        Assert.Equal(Uri.UriSchemeHttps, ffmpeg.DownloadUri!.Scheme);
        Assert.Matches("^[0-9a-fA-F]{64}$", ffmpeg.Checksum);

        var logging = configuration.GetSection(ServerLoggingOptions.SectionName).Get<ServerLoggingOptions>()!;
        Assert.True(new ServerLoggingOptionsValidator().Validate(string.Empty, logging).Succeeded);
    }

    /// <summary>
    /// The host's start as App joins Core: RegisterCoreServices and RegisterWindowsInfrastructure
    /// over the shipped settings, with the three Core services App registers itself, build with
    /// every constructor's services registered, no singleton holding a scoped one, and the options
    /// validated at start passing.
    /// </summary>
    [Fact]
    public void CoreRegistrationsBuildOverTheShippedSettings()
    {
        var configuration = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "app", "appsettings.json"), optional: false)
            .Build();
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
