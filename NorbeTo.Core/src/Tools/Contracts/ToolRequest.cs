/*
 * Base class for tool requests. Each subclass fixes ToolType, which serializes to JSON as the enum
 * name, and PrivateMode defaults to false.
 */
using NorbeTo.Domain.Generation;
using System.Text.Json.Serialization;

namespace NorbeTo.Core.Tools.Contracts;

public abstract class ToolRequest
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public abstract ToolType ToolType { get; }

    public bool PrivateMode { get; init; } = false;
}
