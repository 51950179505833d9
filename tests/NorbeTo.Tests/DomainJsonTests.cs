using System.Text.Json;
using NorbeTo.Core.ImageGeneration.Dto;
using NorbeTo.Domain;
using NorbeTo.Domain.Nodes;
using NorbeTo.Models;
using Xunit;

namespace NorbeTo.Tests;

public class DomainJsonTests
{
    [Fact]
    public void NodePayloads_RoundTripThroughTheirDiscriminators()
    {
        // The array is typed as the base, so the serializer writes each payload's "$type" and
        // reads the right class back from it.
        NodePayloadBase[] payloads =
        [
            new NodeMediaItem { FileLocation = "a.png", MediaKind = MediaKind.Video, Metadata = new VideoMetadata(2.5, 30), Width = 4 },
            new InferenceWorkflowItem { InferenceAttemptId = Guid.NewGuid(), CreatedAt = DateTime.UtcNow, Prompt = "p", Metadata = new Model3dMetadata(12) },
        ];

        var json = JsonSerializer.Serialize(payloads);
        var back = JsonSerializer.Deserialize<NodePayloadBase[]>(json)!;

        // The media item is written as "local" and the workflow item as "inference".
        Assert.Contains("\"$type\":\"local\"", json);
        Assert.Contains("\"$type\":\"inference\"", json);
        var local = Assert.IsType<NodeMediaItem>(back[0]);
        Assert.Equal(("a.png", MediaKind.Video, 4), (local.FileLocation, local.MediaKind, local.Width));
        Assert.Equal(new VideoMetadata(2.5, 30), local.Metadata);
        var inference = Assert.IsType<InferenceWorkflowItem>(back[1]);
        Assert.Equal(((InferenceWorkflowItem)payloads[1]).InferenceAttemptId, inference.InferenceAttemptId);
        Assert.Equal(new Model3dMetadata(12), inference.Metadata);
    }
}
