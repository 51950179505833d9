/*
 * Exercises several app services against in-memory fakes: legacy node conversion, the cloud-save
 * folder picker, example projects, server history paging and prompt presets. OpenedProjects
 * records which file and cover each project load asks for. OneServer answers every HTTP request
 * from one callback and is also the IHttpClientFactory, so ServerHttpClient reaches it without a
 * network. The history test changes the current culture and puts it back in a finally block.
 */
using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using NorbeTo.Core.ClientConfiguration;
using NorbeTo.Services.PromptPresets;
using NorbeTo.Core.ExternalClients.Server;
using NorbeTo.Core.Projects.Local;
using NorbeTo.Core.Services;
using NorbeTo.Domain;
using NorbeTo.Core.Workspaces;
using NorbeTo.ViewModels.Projects;
using NorbeTo.Workspaces.Legacy;
using NorbeTo.Workspaces.Services;
using Xunit;

namespace NorbeTo.Tests;

public class RendererTests
{
    [Fact]
    public void LegacyProject_OpensWithCurrentNodeMetadata_AndCurrentNodesStayAsTheyAre()
    {
        // This node is already in the current form. The Assert.Same below expects the converter to
        // keep this exact string instance rather than write the node out again.
        const string current = """{"schemaVersion":2,"metadata":{"nodeKind":"group","colorHex":"#FFFFFF"}}""";
        // The first node has no schemaVersion and names a class and a text node type. The second
        // is schema 1 with a numeric nodeType and a payload that isn't JSON. The third is current
        // and has an empty payload.
        var project = new ProjectDefinition
        {
            Nodes =
            [
                new NodeDto { MetadataJson = """{"metadata":{"nodeClass":"NorbeTo.Nodes.MediaNodeViewModel","nodeType":"Dummy","colorHex":"white","mediaKind":"unknown"}}""", PayloadJson = """{"mediaKind":1}""" },
                new NodeDto { MetadataJson = """{"schemaVersion":1,"metadata":{"nodeType":1}}""", PayloadJson = "not json" },
                new NodeDto { MetadataJson = current, PayloadJson = "" }
            ]
        };

        // The conversion changes the project's nodes in place; nothing is returned.
        LegacyProjectConverter.ConvertToCurrent(project);

        // For the first node the expected result is schema 2 with nodeKind "media" and nodeClass
        // removed. The colour "white" becomes "#252525", and mediaKind becomes "video" even though
        // the metadata said "unknown" and the payload holds 1.
        var media = JsonNode.Parse(project.Nodes[0].MetadataJson)!;
        Assert.Equal(2, (int)media["schemaVersion"]!);
        Assert.Equal("media", (string?)media["metadata"]!["nodeKind"]);
        Assert.Null(media["metadata"]!["nodeClass"]);
        Assert.Equal("#252525", (string?)media["metadata"]!["colorHex"]);
        Assert.Equal("video", (string?)media["metadata"]!["mediaKind"]);
        Assert.Equal("play", (string?)media["metadata"]!["centerIcon"]);
        // The unparsable payload does not stop this node's conversion.
        Assert.Equal("dummyMedia", (string?)JsonNode.Parse(project.Nodes[1].MetadataJson)!["metadata"]!["nodeKind"]);
        Assert.Same(current, project.Nodes[2].MetadataJson);

        // An unknown numeric node type makes the whole call throw NotSupportedException instead of
        // skipping that node.
        project.Nodes[1].MetadataJson = """{"metadata":{"nodeType":9}}""";
        Assert.Throws<NotSupportedException>(() => LegacyProjectConverter.ConvertToCurrent(project));
    }

    [Fact]
    public void CloudSaveDetails_OfferEachFolderOnce_AndANewFolderReusesAnExistingSpelling()
    {
        // The arguments are the project name, its current folder and the known folders. The known
        // folders include a case variant of the current folder and a blank entry.
        var details = new CloudProjectDetailsViewModel("Villa", "Photos", ["photos", "Work", " "]);

        // The list starts with the two fixed entries and then the known folders once each, with
        // the blank dropped. "Photos" matches "photos", so Folder reports the existing spelling.
        Assert.Equal(["+ New", "No folder", "photos", "Work"], details.Folders.Select(f => f.DisplayName));
        Assert.Equal("photos", details.Folder);

        // Choosing "+ New" blocks submission until a folder name is typed. " WORK " is then
        // trimmed and matched to the existing "Work".
        details.SelectedFolder = details.Folders[0];
        Assert.False(details.CanSubmit);
        details.NewFolderName = " WORK ";
        Assert.True(details.CanSubmit);
        Assert.Equal("Work", details.Folder);

        // A blank project name blocks submission whatever folder is chosen.
        details.Name = "  ";
        Assert.False(details.CanSubmit);
    }

    /// <summary>
    /// Records the path and cover of each load. Every other member throws, so the test fails if
    /// opening an example calls anything else.
    /// </summary>
    private sealed class OpenedProjects : IProjectLocalService
    {
        public List<(string Path, string? Cover)> Opened { get; } = [];
        public ProjectDefinition.ProjectSource Source => ProjectDefinition.ProjectSource.Local;
        public Task LoadFromPath(string filePath, CancellationToken ct, string? coverUrl = null)
        {
            Opened.Add((filePath, coverUrl));
            return Task.CompletedTask;
        }
        public Task LoadFromUri(Uri resourceUri, CancellationToken ct) => throw new NotSupportedException();
        public Task<string> Autosave(CancellationToken ct = default) => throw new NotSupportedException();
        public Task<bool> SaveAsync(bool saveAs = false, CancellationToken ct = default) => throw new NotSupportedException();
        public Task LoadAsync(Uri projectUri, CancellationToken ct) => throw new NotSupportedException();
    }

    [Fact]
    public async Task ExampleProjects_EachTileOpensTheProjectShippedBesideTheProgram_UnderItsName()
    {
        var opened = new OpenedProjects();
        // The first dependency is passed as null!, on the expectation that opening an example
        // never touches it.
        var examples = new ProjectsExamplesViewModel(null!, opened);
        // Reads the project files shipped with the program, to compare each stored name with its
        // tile's name.
        var storage = new ProjectLocalStorageService(new DataCryptoService());

        foreach (var item in examples.Items)
            await examples.OpenCommand.ExecuteAsync(item);

        // Each tile must be opened once, in tile order, with its own path and cover.
        Assert.Equal(examples.Items.Select(item => (item.FilePath, (string?)item.CoverUrl)), opened.Opened);
        foreach (var item in examples.Items)
        {
            Assert.True(File.Exists(item.CoverUrl), item.CoverUrl);
            Assert.Equal(item.Name, (await storage.LoadAsync(item.FilePath, default)).Name);
        }
    }

    /// <summary>
    /// Serves as both the handler and the factory. CreateClient passes false for disposeHandler, so
    /// disposing a client leaves the shared handler usable for the next one. Every answer is 200
    /// with a JSON body.
    /// </summary>
    private sealed class OneServer(Func<HttpRequestMessage, string> answer) : HttpMessageHandler, IHttpClientFactory
    {
        public HttpClient CreateClient(string name) => new(this, false) { BaseAddress = new Uri("http://127.0.0.1:5000/") };

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(answer(request), System.Text.Encoding.UTF8, "application/json") });
    }

    [Fact]
    public async Task HistoryPage_AsksAfterTheLastItemInTheServersDateForm_WhateverTheMachinesCulture()
    {
        // Holds the decoded query string of the most recent request.
        var asked = "";
        var server = new OneServer(request =>
        {
            asked = Uri.UnescapeDataString(request.RequestUri!.Query);
            return """{"items":[{"inferenceAttemptId":"6f1c9a52-5d0e-4a55-9c43-0f3b5a1e2d11","createdAt":"2024-05-03T14:05:08.000Z"}],"totalCount":41,"remainingCount":20,"hasMore":true}""";
        });
        var culture = CultureInfo.CurrentCulture;
        // th-TH uses the Thai Buddhist calendar by default, so a culture-sensitive format would
        // write 2024 as 2567. The assertion expects the Gregorian, UTC form with milliseconds.
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");
        try
        {
            var page = await new ServerHttpClient(NullLoggerFactory.Instance, server)
                .GetHistory(new DateTime(2024, 5, 3, 14, 5, 9, 123, DateTimeKind.Utc), 20, MediaKind.Video);

            Assert.Contains("lastCreatedDate=2024-05-03T14:05:09.123Z", asked);
            Assert.Contains("mediaKind=Video", asked);
            Assert.True(page.Succeeded);
            Assert.True(page.Value!.HasMore);
            Assert.Single(page.Value.Items);
        }
        finally
        {
            // Restores the culture so later code on this thread does not format with th-TH.
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public async Task PromptPresets_ShowTheEnginesOwnInOrder_AndTheUsersOwn_WhichDeleteRemoves()
    {
        // Two presets name this engine and one names a random other engine, so filtering by the
        // selected engine must drop one.
        var engine = Guid.NewGuid();
        var deleted = "";
        var server = new OneServer(request =>
        {
            var path = request.RequestUri!.AbsolutePath;
            if (request.Method == HttpMethod.Delete) deleted = path;
            // Routes by path alone. Anything unmatched, including the DELETE, gets "{}".
            return path switch
            {
                "/api/clientconfiguration/get-prompt-presets" =>
                    $$"""[{"name":"Later","order":2,"engineIds":["{{engine}}"]},{"name":"Other engine","order":0,"engineIds":["{{Guid.NewGuid()}}"]},{"name":"First","order":1,"engineIds":["{{engine}}"]}]""",
                "/api/userconfiguration/my-prompt-presets" => """[{"id":"6f1c9a52-5d0e-4a55-9c43-0f3b5a1e2d11","name":"Mine","isUserPreset":true}]""",
                _ => "{}"
            };
        });
        var presets = new PromptPresetService(new ServerHttpClient(NullLoggerFactory.Instance, server),
            new ServiceCollection().BuildServiceProvider(), NullLogger<PromptPresetService>.Instance);

        presets.SetSelectedEngine(new ClientInferenceEngineResponse { Id = engine, Name = "Engine" });
        await presets.LoadAllAsync();

        Assert.Equal(["First", "Later"], presets.RecommendedForSelectedEngine.Select(p => p.Name));
        Assert.Equal("Mine", Assert.Single(presets.UserItems).Name);

        // Deleting is expected to call the delete route with the preset's id and to remove the
        // item from UserItems.
        await presets.DeleteAsync(presets.UserItems[0]);
        Assert.Equal("/api/userconfiguration/delete-prompt-preset/6f1c9a52-5d0e-4a55-9c43-0f3b5a1e2d11", deleted);
        Assert.Empty(presets.UserItems);
    }
}
