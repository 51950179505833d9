using System.Net;
using System.Text;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NorbeTo.Core;
using NorbeTo.Core.Authentication;
using NorbeTo.Core.Authentication.Abstractions;
using NorbeTo.Core.FeatureFlags;
using NorbeTo.Core.Logging;
using NorbeTo.Core.Media;
using NorbeTo.Core.Projects;
using NorbeTo.Core.Projects.Local;
using NorbeTo.Core.Realtime;
using NorbeTo.Core.Realtime.Messages;
using NorbeTo.Core.Services;
using NorbeTo.Core.Services.Abstractions;
using NorbeTo.Core.Workspaces;
using Xunit;

// Several classes store settings in the one user.config (ConfigService), which is not safe to
// write from two tests at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorbeTo.Tests;

/// <summary>
/// Core's own services: recent and local projects, client-log upload and the realtime connection.
/// </summary>
public class CoreServicesTests
{
    private static string Jwt(string userId)
    {
        static string Part(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return Part("{\"alg\":\"none\",\"typ\":\"JWT\"}") + "." +
               Part($"{{\"sub\":\"{userId}\",\"exp\":{DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds()}}}") + ".";
    }

    private sealed class SignedIn(string userId) : IJwtManager
    {
        public AuthToken GetToken() => new(Jwt(userId), "refresh", DateTime.UtcNow.AddDays(1));
        public void SaveToken(AuthToken authToken) { }
        public void RemoveToken() { }
        public bool HasValidToken() => true;
        public bool IsAccessTokenExpired(string accessToken) => false;
    }

    private sealed class NoRefresh : IRefreshTokenClient
    {
        public Task<Result<AuthToken>> RefreshTokenAsync(string refreshToken, string accessToken, CancellationToken cancellationToken) =>
            Task.FromResult(Result<AuthToken>.Failure("no refresh in tests"));
    }

    private static IConfiguration Config(params (string Key, string Value)[] values) =>
        new ConfigurationBuilder().AddInMemoryCollection(values.Select(v => new KeyValuePair<string, string?>(v.Key, v.Value))).Build();

    [Fact]
    public void RecentProjects_NewestFirst_OncePerPath_Limited_AndMissingFilesCleanedUp()
    {
        var recent = new RecentProjectsService();
        var folder = Directory.CreateTempSubdirectory("recent").FullName;
        var start = DateTime.UtcNow;
        var paths = Enumerable.Range(0, 22).Select(i => Path.Combine(folder, $"p{i}.vm")).ToList();
        for (var i = 0; i < paths.Count; i++)
        {
            File.WriteAllText(paths[i], "");
            recent.UpsertLocalRecent(paths[i], null, start.AddMinutes(i));
        }
        // Saved again later: moves to the top, still listed once.
        recent.UpsertLocalRecent(paths[5], "cover.jpg", start.AddHours(1));
        File.Delete(paths[21]);
        recent.CleanupMissingLocalFiles();

        var list = new RecentProjectsService().GetLocalRecent();

        Assert.Equal(19, list.Count);
        Assert.Equal("p5", list[0].Name);
        Assert.Equal("cover.jpg", list[0].CoverUrl);
        Assert.Equal(["p20", "p19"], list.Skip(1).Take(2).Select(p => p.Name));
        Assert.Single(list, p => p.Name == "p5");
        Assert.DoesNotContain(list, p => p.Name is "p0" or "p1" or "p21");
    }

    [Fact]
    public async Task LocalProject_SavedEncrypted_LoadsBack_AndPlainJsonStillLoads()
    {
        var storage = new ProjectLocalStorageService(new DataCryptoService());
        var project = new ProjectDefinition { Id = Guid.NewGuid(), Name = "House.vm", Nodes = [new NodeDto { Id = Guid.NewGuid(), MetadataJson = "{}", PayloadJson = "{}" }] };
        var file = Path.Combine(Directory.CreateTempSubdirectory("local").FullName, "House.vm");

        await storage.SaveAsync(file, project, default);
        var loaded = await storage.LoadAsync(file, default);
        var plain = await storage.LoadFromStreamAsync(new MemoryStream(Encoding.UTF8.GetBytes("{\"Name\":\"Old\"}")), default);

        Assert.StartsWith("VMENC1:", File.ReadAllText(file));
        Assert.Equal(project.Id, loaded.Id);
        Assert.Equal(project.Nodes[0].Id, Assert.Single(loaded.Nodes).Id);
        Assert.Equal("Old", plain.Name);
        await Assert.ThrowsAsync<InvalidDataException>(() => storage.LoadFromStreamAsync(new MemoryStream(Encoding.UTF8.GetBytes("null")), default));
    }

    private sealed class LogEndpoint : HttpMessageHandler
    {
        public TaskCompletionSource<(HttpRequestMessage Request, string Body)> First { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            First.TrySetResult((request, await request.Content!.ReadAsStringAsync(ct)));
            return new HttpResponseMessage(HttpStatusCode.OK);
        }
    }

    [Fact]
    public async Task ServerLogging_QueuesTheUsersWarnings_AndPostsThemWithTheirToken()
    {
        var endpoint = new LogEndpoint();
        var configuration = Config(
            ("ExternalClients:Server:Address", "http://server.test/"),
            ("ServerLogging:Enabled", "true"),
            ("ServerLogging:SendIntervalSeconds", "0"));
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton(configuration);
        services.AddSingleton<IJwtManager>(new SignedIn("user-1"));
        services.AddSingleton<IRefreshTokenClient, NoRefresh>();
        services.AddSingleton<AccessTokenRefresher>();
        services.AddSingleton<SignOutRequestService>();
        services.AddSingleton<IUserPreferencesService, UserPreferencesService>();
        services.AddSingleton<ApplicationUpdateManager>();
        services.AddServerLogging(configuration);
        services.AddHttpClient("ClientLogs").ConfigurePrimaryHttpMessageHandler(() => endpoint);
        await using var provider = services.BuildServiceProvider();
        foreach (var hosted in provider.GetServices<IHostedService>())
            await hosted.StartAsync(default);
        var logger = provider.GetRequiredService<ILogger<CoreServicesTests>>();

        // Below the level, and suppressed: neither is queued, so the first upload is the third.
        logger.LogInformation("just info");
        using (ServerLogContext.Suppress())
            logger.LogWarning("from the upload itself");
        logger.LogWarning("disk full");
        var (request, body) = await endpoint.First.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal("http://server.test/api/ClientLogger/add-log", request.RequestUri!.ToString());
        Assert.Equal($"Bearer {Jwt("user-1")}", request.Headers.Authorization!.ToString());
        Assert.Contains("disk full", body);
        Assert.Contains("\"level\":\"Warning\"", body);
        foreach (var hosted in provider.GetServices<IHostedService>())
            await hosted.StopAsync(default);
    }

    private sealed class NotificationHub : Hub
    {
        public static readonly Guid Deleted = Guid.NewGuid(), Updated = Guid.NewGuid();

        public override async Task OnConnectedAsync()
        {
            await Clients.Caller.SendAsync("SignOutRequested", new { reason = "Password changed" });
            await Clients.Caller.SendAsync("MediaDeletedFromServer", new { id = Deleted });
            await Clients.Caller.SendAsync("MediaUpdated", new { mediaId = Updated, width = 640, height = 360, analysisState = 1 });
            await Clients.Caller.SendAsync("FeatureFlagsChanged", new Dictionary<string, bool> { ["EngineOffers"] = true });
        }
    }

    [Fact]
    public async Task Realtime_ServerNotifications_ReachTheirReceivers()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        builder.Services.AddSignalR();
        await using var hub = builder.Build();
        hub.MapHub<NotificationHub>("/hubs/notifications");
        await hub.StartAsync();

        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton(Config(("ExternalClients:Server:Address", hub.Urls.Single() + "/")));
        services.AddSingleton<IJwtManager>(new SignedIn("user-1"));
        services.AddSingleton<IRefreshTokenClient, NoRefresh>();
        services.AddSingleton<AccessTokenRefresher>();
        services.AddSingleton<SignOutRequestService>();
        services.AddSingleton<FeatureFlagService>();
        services.AddSingleton<MediaUpdateWaiter>();
        services.AddSingleton<SignalRealtimeHandler>();
        await using var provider = services.BuildServiceProvider();
        var flagsChanged = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var deleted = new TaskCompletionSource<Guid>(TaskCreationOptions.RunContinuationsAsynchronously);
        var statuses = new List<RealtimeConnectionStatus>();
        var recipient = new object();
        WeakReferenceMessenger.Default.Register<MediaDeletedMessage>(recipient, (_, m) => deleted.TrySetResult(m.Value));
        WeakReferenceMessenger.Default.Register<FeatureFlagsChangedMessage>(recipient, (_, _) => flagsChanged.TrySetResult());
        WeakReferenceMessenger.Default.Register<ConnectionStatusChangedMessage>(recipient, (_, m) => { lock (statuses) statuses.Add(m.Value); });
        var handler = provider.GetRequiredService<SignalRealtimeHandler>();

        await handler.Start(default);
        var update = await provider.GetRequiredService<MediaUpdateWaiter>().WaitAsync(NotificationHub.Updated).WaitAsync(TimeSpan.FromSeconds(10));
        var deletedId = await deleted.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await flagsChanged.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await handler.Stop();

        Assert.Equal(640, update!.Width);
        Assert.Equal(NotificationHub.Deleted, deletedId);
        Assert.True(provider.GetRequiredService<FeatureFlagService>().EngineOffers);
        Assert.Equal("Password changed", provider.GetRequiredService<SignOutRequestService>().Reason);
        Assert.Equal([RealtimeConnectionStatus.Connecting, RealtimeConnectionStatus.Connected], statuses.Take(2));
        WeakReferenceMessenger.Default.UnregisterAll(recipient);
    }
}
