using System;

namespace NorbeTo.Core.ImageGeneration.Dto;

// Starts inference from the active media stored on the server.
public class InferenceWorkflowRequest
{
    // Identifies the media entity that supplies image or video input.
    public Guid MediaId { get; set; }
}
