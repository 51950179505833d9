/*
 * Base for node payloads serialized polymorphically: "$type" is "inference" for
 * InferenceWorkflowItem and "local" for NodeMediaItem.
 */
using System.Text.Json.Serialization;
using NorbeTo.Core.ImageGeneration.Dto;
using NorbeTo.Models;

namespace NorbeTo.Domain.Nodes;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
[JsonDerivedType(typeof(InferenceWorkflowItem), "inference")]
[JsonDerivedType(typeof(NodeMediaItem), "local")]
public abstract class NodePayloadBase
{
}
