/*
 * Holds prompt text and visibility, plus callbacks to set the prompt and to refresh or invalidate
 * the cost; each callback is null until assigned.
 */
using System;

namespace NorbeTo.ViewModels.Renderer.Models;

public sealed class RendererPromptState
{
    public string? Prompt { get; set; }
    public bool IsPromptVisible { get; set; }
    public Action<string?>? SetPrompt { get; set; }
    public Action<bool, bool>? RefreshCostEstimate { get; set; }
    public Action<string?>? InvalidateCost { get; set; }
}
