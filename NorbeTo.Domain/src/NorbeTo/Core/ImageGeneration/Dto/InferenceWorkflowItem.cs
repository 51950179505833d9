/*
 * Node payload describing one inference attempt: its required attempt id and creation time,
 * optional input and output media ids with their URLs, the engine, prompt and media kind, the job
 * status and progress, and the raw arguments. It is serialized under the "inference" discriminator
 * declared on NodePayloadBase.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using NorbeTo.Domain;
using NorbeTo.Domain.Nodes;
using NorbeTo.Domain.ImageGeneration;

namespace NorbeTo.Core.ImageGeneration.Dto;

public class InferenceWorkflowItem : NodePayloadBase
{    
    public required Guid InferenceAttemptId { get; init; }    
    public required DateTime CreatedAt { get; init; }

    public Guid? InputMediaId { get; init; }
    public Guid? OutputMediaId { get; init; }
    public string InputFileUrl { get; init; }
    public string InputThumbnailUrl { get; init; }
    public bool InputIsDeleted { get; set; }    
    public string OutputFileUrl { get; init; }
    public string OutputThumbnailUrl { get; set; }
    public bool OutputIsDeleted { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
    public MediaMetadata Metadata { get; set; }
    public Guid? EngineId { get; init; }
    public string EngineName { get; init; }
    public MediaKind MediaKind { get; init; }
    public string Prompt { get; init; }
    /// <summary>
    /// Starts as Created, the enum's 0 value, when not set.
    /// </summary>
    public InferenceJobStatus Status { get; set; }
    public int? Progress { get; set; }
    public string Error { get; set; }
    /// <summary>
    /// Arguments stay as raw JsonElement values keyed by name, so each value's type is only decided
    /// when a reader converts it.
    /// </summary>
    public Dictionary<string, JsonElement> Args { get; init; }
}
