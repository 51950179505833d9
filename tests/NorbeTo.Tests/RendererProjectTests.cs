using System.Text.Json.Nodes;
using NorbeTo.Core.Workspaces;
using NorbeTo.ViewModels.Projects;
using NorbeTo.Workspaces.Legacy;
using Xunit;

namespace NorbeTo.Tests;

public class RendererProjectTests
{
    [Fact]
    public void LegacyProject_OpensWithCurrentNodeMetadata_AndCurrentNodesStayAsTheyAre()
    {
        const string current = """{"schemaVersion":2,"metadata":{"nodeKind":"group","colorHex":"#FFFFFF"}}""";
        var project = new ProjectDefinition
        {
            Nodes =
            [
                new NodeDto { MetadataJson = """{"metadata":{"nodeClass":"NorbeTo.Nodes.MediaNodeViewModel","nodeType":"Dummy","colorHex":"white","mediaKind":"unknown"}}""", PayloadJson = """{"mediaKind":1}""" },
                new NodeDto { MetadataJson = """{"schemaVersion":1,"metadata":{"nodeType":1}}""", PayloadJson = "not json" },
                new NodeDto { MetadataJson = current, PayloadJson = "" }
            ]
        };

        LegacyProjectConverter.ConvertToCurrent(project);

        var media = JsonNode.Parse(project.Nodes[0].MetadataJson)!;
        Assert.Equal(2, (int)media["schemaVersion"]!);
        Assert.Equal("media", (string?)media["metadata"]!["nodeKind"]);
        Assert.Null(media["metadata"]!["nodeClass"]);
        Assert.Equal("#252525", (string?)media["metadata"]!["colorHex"]);
        Assert.Equal("video", (string?)media["metadata"]!["mediaKind"]);
        Assert.Equal("play", (string?)media["metadata"]!["centerIcon"]);
        Assert.Equal("dummyMedia", (string?)JsonNode.Parse(project.Nodes[1].MetadataJson)!["metadata"]!["nodeKind"]);
        Assert.Same(current, project.Nodes[2].MetadataJson);

        project.Nodes[1].MetadataJson = """{"metadata":{"nodeType":9}}""";
        Assert.Throws<NotSupportedException>(() => LegacyProjectConverter.ConvertToCurrent(project));
    }

    [Fact]
    public void CloudSaveDetails_OfferEachFolderOnce_AndANewFolderReusesAnExistingSpelling()
    {
        var details = new CloudProjectDetailsViewModel("Villa", "Photos", ["photos", "Work", " "]);

        Assert.Equal(["+ New", "No folder", "photos", "Work"], details.Folders.Select(f => f.DisplayName));
        Assert.Equal("photos", details.Folder);

        details.SelectedFolder = details.Folders[0];
        Assert.False(details.CanSubmit);
        details.NewFolderName = " WORK ";
        Assert.True(details.CanSubmit);
        Assert.Equal("Work", details.Folder);

        details.Name = "  ";
        Assert.False(details.CanSubmit);
    }
}
