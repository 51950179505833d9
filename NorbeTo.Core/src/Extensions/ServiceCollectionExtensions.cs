/*
 * Registers the core library's services for dependency injection from configuration: two named
 * HTTP clients for the server, the auth, payment, project, media, video, screen recorder and 3D
 * export services, and validated video and ffmpeg options. The server base address is read first,
 * and its absence throws before anything is registered. The server client chains authorization,
 * fingerprint, unauthorized-response and DNS retry handlers over a primary handler that does not
 * follow redirects, while the token refresher client gets only DNS retry. Both option types are
 * validated at startup and also exposed as plain singletons. Server logging is added last.
 */
using System.Net.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using NorbeTo.Core.Authentication;
using NorbeTo.Core.Authentication.Abstractions;
using NorbeTo.Core.ExternalClients;
using NorbeTo.Core.ExternalClients.Server;
using NorbeTo.Core.FeatureFlags;
using NorbeTo.Core.Fingerprints;
using NorbeTo.Core.Logging;
using NorbeTo.Core.Media;
using NorbeTo.Core.Media.Video;
using NorbeTo.Core.Media.Video.Editing;
using NorbeTo.Core.Media.Video.Ffmpeg;
using NorbeTo.Core.Media.Video.Ffmpeg.Installation;
using NorbeTo.Core.Models.ScreenRecorder;
using NorbeTo.Core.Payments;
using NorbeTo.Core.Payments.Subscriptions;
using NorbeTo.Core.ExternalClients.Server.Payment;
using NorbeTo.Core.Projects;
using NorbeTo.Core.Realtime;
using NorbeTo.Core.Projects.Cloud;
using NorbeTo.Core.Projects.Local;
using NorbeTo.Core.Services;
using NorbeTo.Core.Services.Abstractions;
using NorbeTo.Core.Services.Abstractions.ScreenRecorder;
using NorbeTo.Core.Services.ModelExport;
using NorbeTo.Core.Services.ScreenRecorder;
using NorbeTo.Core.Utils;

namespace NorbeTo.Core.Extensions;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection RegisterCoreServices(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Reads the nested key ExternalClients:Server:Address; a missing key yields null, which
        // ThrowIfNull rejects here. A malformed address is caught only later, when the client
        // factory runs new Uri.
        var serverBaseAddress = configuration["ExternalClients:Server:Address"];

        ArgumentNullException.ThrowIfNull(serverBaseAddress);

        // The HTTP client factory resolves delegating handlers from the container and expects them
        // to be transient, since it builds fresh handler chains as pooled handlers expire.
        services.AddTransient<UnauthorizedResponseHttpHandler>();
        services.AddTransient<AuthorizationHttpHandler>();
        services.AddTransient<AddFingerprintHttpHandler>();
        services.AddTransient<DnsRetryHttpHandler>();

        // Handlers run in the order added: AuthorizationHttpHandler is outermost and sees the
        // request first, and DnsRetryHttpHandler sits next to the primary handler. A DNS retry
        // therefore resends the already authorized and fingerprinted request without re-running
        // the outer handlers.
        services
            .AddHttpClient(HttpClientNames.Server, options =>
            {
                options.BaseAddress = new Uri(serverBaseAddress);
            })
            .ConfigurePrimaryHttpMessageHandler(() =>
            {
                return new HttpClientHandler
                {
                    AllowAutoRedirect = false
                };
            })
            .AddHttpMessageHandler<AuthorizationHttpHandler>()
            .AddHttpMessageHandler<AddFingerprintHttpHandler>()
            .AddHttpMessageHandler<UnauthorizedResponseHttpHandler>()
            .AddHttpMessageHandler<DnsRetryHttpHandler>();

        // Separate client for token refresh. It omits AuthorizationHttpHandler and
        // UnauthorizedResponseHttpHandler, so refresh calls do not pass through the handlers that
        // attach tokens or react to 401 responses.
        services
            .AddHttpClient(HttpClientNames.TokenRefresher, options =>
            {
                options.BaseAddress = new Uri(serverBaseAddress);
            })
            .ConfigurePrimaryHttpMessageHandler(() =>
            {
                return new HttpClientHandler
                {
                    AllowAutoRedirect = false
                };
            })
            .AddHttpMessageHandler<DnsRetryHttpHandler>();

        services.AddScoped<ServerHttpClient>();
        services.AddScoped<IProjectCloudStorageService, ProjectCloudStorageService>();
        services.AddScoped<IProjectLocalStorageService, ProjectLocalStorageService>();
        services.AddSingleton<IRefreshTokenClient, RefreshTokenClient>();
        services.AddScoped<PaymentHttpClient>();
        services.AddScoped<OrganizationHttpClient>();
        services.AddSingleton<SignOutRequestService>();
        services.AddSingleton<AccessTokenRefresher>();
        services.AddSingleton<IUserPreferencesService, UserPreferencesService>();

        services.AddScoped<IAuthService, AuthService>();
        services.AddSingleton<IJwtManager, JwtManager>();
        services.AddScoped<IPaymentService, PaymentService>();
        services.AddScoped<ISubscriptionEligibilityService, SubscriptionEligibilityService>();
        services.AddSingleton<IDataProtection, DPAPIProtection>();
        services.AddScoped<IPasswordValidator, PasswordValidator>();
        services.AddSingleton<IDataCryptoService, DataCryptoService>();
        services.AddSingleton<IRecentProjectsService, RecentProjectsService>();
        services.AddSingleton<FeatureFlagService>();
        // One waiter: the realtime handler feeds the instance that IMediaUpdateWaiter callers wait
        // on.
        services.AddSingleton<MediaUpdateWaiter>();
        // Forwarding to the concrete registration keeps a single shared instance; a plain
        // AddSingleton<IMediaUpdateWaiter, MediaUpdateWaiter> would create a second, separate
        // waiter.
        services.AddSingleton<IMediaUpdateWaiter>(provider => provider.GetRequiredService<MediaUpdateWaiter>());
        services.AddSingleton<SignalRealtimeHandler>();
        // Typed client: AddHttpClient registers FileResolver as transient and injects a
        // factory-managed HttpClient into it.
        services.AddHttpClient<IFileResolver, FileResolver>();

        // GetRequiredSection throws during registration if the Video section is absent.
        // ValidateOnStart runs the three checks when the host starts rather than on first Value
        // access; for example, MaxLengthSeconds = 0 fails startup with its message.
        services
            .AddOptions<VideoOptions>()
            .Bind(configuration.GetRequiredSection("Video"))
            .Validate(
                options => options.MaxInputSizeMB > 0,
                "Video:MaxInputSizeMB must be positive.")
            .Validate(
                options => options.MaxConvertedSizeMB > 0,
                "Video:MaxConvertedSizeMB must be positive.")
            .Validate(
                options => options.MaxLengthSeconds > 0,
                "Video:MaxLengthSeconds must be positive.")
            .ValidateOnStart();

        // Lets consumers depend on VideoOptions directly instead of IOptions<VideoOptions>; the
        // value is taken once, when this singleton is first resolved.
        services.AddSingleton(provider =>
            provider.GetRequiredService<IOptions<VideoOptions>>().Value);

        // DownloadUri must be absolute with the https scheme, and Checksum must be exactly 64 hex
        // characters in either case, the length of a SHA-256 digest written as hex; a 63-character
        // value or one containing 'g' fails startup.
        services
            .AddOptions<FfmpegOptions>()
            .Bind(configuration.GetRequiredSection("Ffmpeg"))
            .Validate(
                options =>
                    options.DownloadUri is { IsAbsoluteUri: true, Scheme: "https" },
                "Ffmpeg:DownloadUri must be an absolute HTTPS URL.")
            .Validate(
                options =>
                    options.Checksum is { Length: 64 } &&
                    options.Checksum.All(Uri.IsHexDigit),
                "Ffmpeg:Checksum must be a SHA-256 hash containing 64 hexadecimal characters.")
            .ValidateOnStart();

        services.AddSingleton(provider =>
            provider.GetRequiredService<IOptions<FfmpegOptions>>().Value);

        // An infinite timeout keeps a long ffmpeg download from being cut off by HttpClient's
        // default 100-second limit, so only cancellation tokens can stop it.
        services.AddHttpClient(
            "FfmpegDownload",
            client => client.Timeout = Timeout.InfiniteTimeSpan);

        services.AddSingleton<IFfmpegToolsProvider, FfmpegToolsProvider>();
        services.AddSingleton<IFfprobeMetadataReader, FfprobeMetadataReader>();
        services.AddSingleton<IFfmpegVideoProcessor, FfmpegVideoProcessor>();
        services.AddSingleton<IVideoEditorService, FfmpegVideoEditorService>();

        services.AddSingleton<ScreenRecorderOptions>();
        services.AddSingleton<IScreenRecorderService, FfmpegScreenRecorderService>();
        services.AddHostedService<ScreenRecorderLifetimeService>();
        services.AddScoped<LinksService>();

        // Several strategies share one interface; resolving IEnumerable<IModel3dExportStrategy>
        // yields all three in registration order, while resolving a single IModel3dExportStrategy
        // returns the last one registered.
        services.AddSingleton<IModel3dExportStrategy, GlbModel3dExportStrategy>();
        services.AddSingleton<IModel3dExportStrategy, ObjZipModel3dExportStrategy>();
        services.AddSingleton<IModel3dExportStrategy, FbxModel3dExportStrategy>();

        services.AddSingleton<IModel3dExportService, Model3dExportService>();

        // The same multi-registration pattern: Model3dBridgeService can receive both bridge
        // targets as an enumerable.
        services.AddSingleton<IModel3dBridgeTarget, ThreeDsMaxModelImportService>();
        services.AddSingleton<IModel3dBridgeTarget, SketchUpModelBridgeTarget>();
        services.AddSingleton<IModel3dBridgeService, Model3dBridgeService>();

        services.AddServerLogging(configuration);
        return services;
    }
}
