/*
 * Tests Core services that run without the server client: the recent-projects list over files in
 * temp folders, local project files in encrypted and plain form, the log sender that uploads
 * queued warnings to a FakeServer, and the realtime handler. The realtime test runs a slim ASP.NET
 * Core host with a SignalR hub on a free loopback port and points CoreServices' server address at
 * it. Its HTTP calls still go to a FakeServer. Notifications are observed through
 * WeakReferenceMessenger registrations and through the state Core services keep afterwards.
 */
using System.Net;
using System.Text;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NorbeTo.Core.Authentication;
using NorbeTo.Core.FeatureFlags;
using NorbeTo.Core.Logging;
using NorbeTo.Core.Media;
using NorbeTo.Core.Projects;
using NorbeTo.Core.Projects.Local;
using NorbeTo.Core.Realtime;
using NorbeTo.Core.Realtime.Messages;
using NorbeTo.Core.Services;
using NorbeTo.Core.Workspaces;
using NorbeTo.Domain.Media.Analysis;
using Xunit;
using static NorbeTo.Tests.TestServices;

// Several classes store settings in the one user.config (ConfigService), which is not safe to
// write from two tests at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorbeTo.Tests;

/// <summary>
/// Core's own services: recent and local projects, client-log upload and the realtime connection.
/// </summary>
public class CoreServicesTests
{
    [Fact]
    public void RecentProjects_NewestFirst_OncePerPath_Limited_AndMissingFilesCleanedUp()
    {
        // 22 paths are written and recorded a minute apart, so p21 is the newest and p0 the
        // oldest. After p5 is saved again an hour later, the list keeps 20 entries here: p5, then
        // p21 down to p6, then p4 to p2, dropping p0 and p1. Deleting p21 and cleaning up leaves
        // 19.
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

        // A new RecentProjectsService reads back what the first one stored, so the list has to be
        // persisted, not just held in memory.
        var list = new RecentProjectsService().GetLocalRecent();

        Assert.Equal(19, list.Count);
        Assert.Equal("p5", list[0].Name);
        Assert.Equal("cover.jpg", list[0].CoverUrl);
        // p21 is gone, so right after p5 come p20 and p19.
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

        // SaveAsync writes a file that starts with the VMENC1: marker. LoadFromStreamAsync still
        // accepts plain JSON, and a JSON null is rejected with InvalidDataException.
        await storage.SaveAsync(file, project, default);
        var loaded = await storage.LoadAsync(file, default);
        var plain = await storage.LoadFromStreamAsync(new MemoryStream(Encoding.UTF8.GetBytes("{\"Name\":\"Old\"}")), default);

        Assert.StartsWith("VMENC1:", File.ReadAllText(file));
        Assert.Equal(project.Id, loaded.Id);
        Assert.Equal(project.Nodes[0].Id, Assert.Single(loaded.Nodes).Id);
        Assert.Equal("Old", plain.Name);
        await Assert.ThrowsAsync<InvalidDataException>(() => storage.LoadFromStreamAsync(new MemoryStream(Encoding.UTF8.GetBytes("null")), default));
    }

    [Fact]
    public async Task ServerLogging_QueuesTheUsersWarnings_AndPostsThemWithTheirToken()
    {
        // RunContinuationsAsynchronously keeps the test's continuation from running inline on the
        // thread that calls TrySetResult.
        var first = new TaskCompletionSource<(HttpRequestMessage Request, string Body)>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Keeps only the first upload and answers every request with 200.
        var server = new FakeServer((request, body) =>
        {
            first.TrySetResult((request, body));
            return new HttpResponseMessage(HttpStatusCode.OK);
        });
        // Server logging is switched on with a zero send interval, so the queued warning goes out
        // without waiting.
        await using var provider = CoreServices(server, services => services.AddSingleton<ApplicationUpdateManager>(),
            ("ServerLogging:Enabled", "true"), ("ServerLogging:SendIntervalSeconds", "0"));
        var token = SignIn(provider);
        // The sender is one of the registered hosted services. No host runs here, so the test
        // starts and stops it itself.
        var sender = provider.GetServices<IHostedService>().OfType<ServerLogSendingService>().Single();
        await sender.StartAsync(default);
        var logger = provider.GetRequiredService<ILogger<CoreServicesTests>>();

        // Below the level, and suppressed: neither is queued, so the first upload is the third.
        logger.LogInformation("just info");
        using (ServerLogContext.Suppress())
            logger.LogWarning("from the upload itself");
        logger.LogWarning("disk full");
        // Waits at most ten seconds for the first upload. It must be the "disk full" warning,
        // carry the signed-in token and go to the client-logger endpoint.
        var (request, body) = await first.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await sender.StopAsync(default);

        Assert.Equal("http://server.test/api/ClientLogger/add-log", request.RequestUri!.ToString());
        Assert.Equal($"Bearer {token}", request.Headers.Authorization!.ToString());
        Assert.Contains("disk full", body);
        Assert.Contains("\"level\":\"Warning\"", body);
    }

    /// <summary>
    /// As soon as a client connects, this hub sends one message of each kind the test expects: a
    /// sign-out request, a media deletion, a media update and a feature-flag change.
    /// </summary>
    private sealed class NotificationHub : Hub
    {
        /// <summary>
        /// Ids created once per run, so the test can match the notifications it receives.
        /// </summary>
        public static readonly Guid Deleted = Guid.NewGuid(), Updated = Guid.NewGuid();

        public override async Task OnConnectedAsync()
        {
            await Clients.Caller.SendAsync("SignOutRequested", new { reason = "Password changed" });
            await Clients.Caller.SendAsync("MediaDeletedFromServer", new { id = Deleted });
            await Clients.Caller.SendAsync("MediaUpdated", new { mediaId = Updated, width = 640, height = 360, analysisState = 7 });
            await Clients.Caller.SendAsync("FeatureFlagsChanged", new Dictionary<string, bool> { ["EngineOffers"] = true });
        }
    }

    [Fact]
    public async Task Realtime_ServerNotifications_ReachTheirReceivers()
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the OS pick a free port; hub.Urls then reports the actual address.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        builder.Services.AddSignalR();
        await using var hub = builder.Build();
        hub.MapHub<NotificationHub>("/hubs/notifications");
        await hub.StartAsync();

        // The feature flags the handler loads on connecting are not found, so only the hub's count.
        var server = new FakeServer((_, _) => new HttpResponseMessage(HttpStatusCode.NotFound));
        // Only the server address is overridden, set to the hub's URL plus a trailing slash; the
        // null adds no extra registrations.
        await using var provider = CoreServices(server, null, ("ExternalClients:Server:Address", hub.Urls.Single() + "/"));
        SignIn(provider);
        var flagsChanged = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var deleted = new TaskCompletionSource<Guid>(TaskCreationOptions.RunContinuationsAsynchronously);
        var statuses = new List<RealtimeConnectionStatus>();
        var recipient = new object();
        // Each receiver completes its TaskCompletionSource. The statuses list is locked because
        // entries may be added from another thread than the test's.
        WeakReferenceMessenger.Default.Register<MediaDeletedMessage>(recipient, (_, m) => deleted.TrySetResult(m.Value));
        WeakReferenceMessenger.Default.Register<FeatureFlagsChangedMessage>(recipient, (_, _) => flagsChanged.TrySetResult());
        WeakReferenceMessenger.Default.Register<ConnectionStatusChangedMessage>(recipient, (_, m) => { lock (statuses) statuses.Add(m.Value); });
        var handler = provider.GetRequiredService<SignalRealtimeHandler>();

        await handler.Start(default);
        // MediaUpdateWaiter returns the update for the given media id. Every wait is capped at ten
        // seconds, so a missing notification fails the test instead of hanging it.
        var update = await provider.GetRequiredService<MediaUpdateWaiter>().WaitAsync(NotificationHub.Updated).WaitAsync(TimeSpan.FromSeconds(10));
        var deletedId = await deleted.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await flagsChanged.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await handler.Stop();

        Assert.Equal(640, update!.Width);
        // A state number this client does not know reads as the fallback, not as an undefined value.
        Assert.Equal(AnalysisState.Pending, update.AnalysisState);
        Assert.Equal(NotificationHub.Deleted, deletedId);
        Assert.True(provider.GetRequiredService<FeatureFlagService>().EngineOffers);
        // The sign-out notice is passed to SignOutRequestService, which keeps the reason.
        Assert.Equal("Password changed", provider.GetRequiredService<SignOutRequestService>().Reason);
        // Only the first two status changes are checked, Connecting then Connected; later ones,
        // such as those from Stop, are not.
        Assert.Equal([RealtimeConnectionStatus.Connecting, RealtimeConnectionStatus.Connected], statuses.Take(2));
        WeakReferenceMessenger.Default.UnregisterAll(recipient);
    }
}
