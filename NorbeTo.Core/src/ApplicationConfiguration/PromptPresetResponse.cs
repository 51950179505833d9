/*
 * Carries one prompt preset's init-only fields, with HasPromptParameters derived from Content
 * through PromptTemplateParser on every read rather than stored.
 */
using NorbeTo.Core.Prompts.Parsing;

namespace NorbeTo.Core.ApplicationConfiguration;

public sealed class PromptPresetResponse
{
    public Guid Id { get; init; }

    public string Name { get; init; } = default!;

    public string Description { get; init; } = default!;

    public string ThumbnailUrl { get; init; } = default!;

    public string Content { get; init; } = default!;

    public int? Order { get; init; }

    public IReadOnlyList<Guid> EngineIds { get; init; } = [];

    public bool IsRecommended { get; init; }

    public bool IsUserPreset { get; init; }

    /// <summary>
    /// Recomputed on each access, so it always reflects the current Content.
    /// </summary>
    public bool HasPromptParameters =>
        PromptTemplateParser.HasParameters(Content);
}
