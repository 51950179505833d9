/*
 * Holds settings for a placeholder media node. Its text and limits are fixed at creation, while
 * the two media kinds can be changed later.
 */
using NorbeTo.Domain;

namespace NorbeTo.ViewModels.Renderer.Models;

public sealed class DummyMediaNodeState
{
    public string Prompt { get; init; } = string.Empty;
    public int AdditionalImagesMaxFiles { get; init; }
    public MediaKind AdditionalMediaKind { get; init; }
    public string SelectedEngineName { get; init; } = "New node";
    public string RenderOptionsInfo { get; init; } = string.Empty;
    public MediaKind OutputMediaKind { get; set; }
    public MediaKind InputMediaKind { get; set; }
}
