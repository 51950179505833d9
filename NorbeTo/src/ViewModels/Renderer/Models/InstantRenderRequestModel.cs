/*
 * Describes a request to render one media node's file with a chosen engine; every member except
 * Prompt must be set at creation.
 */
using System;
using NodeEditor.ViewModels;

namespace NorbeTo.ViewModels.Renderer.Models;

public class InstantRenderRequestModel
{
    public required MediaNodeViewModel SourceNode { get; set; }
    public required string FileUrl { get; set; }
    public required Guid MediaId { get; set; }
    public string? Prompt { get; set; }
    public required Guid EngineId { get; set; }
}
