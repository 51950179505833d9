/*
 * JSON metadata of an instant-render pipe frame.
 */
using System;

namespace NorbeTo.Pipes.Models;

public sealed class InstantRenderRequest
{
    public string? Prompt { get; set; }
    public Guid EngineId { get; set; }
}
