/*
 * Carries one icon choice mapped from the JSON fields prompt, iconUrl, name and subName; each
 * property stays an empty string when its field is absent.
 */
using System.Text.Json.Serialization;

namespace NorbeTo.Core.Prompts.Models;

public sealed class PromptIconItem
{
    [JsonPropertyName("prompt")]
    public string Prompt { get; init; } = string.Empty;

    [JsonPropertyName("iconUrl")]
    public string IconUrl { get; init; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("subName")]
    public string SubName { get; init; } = string.Empty;
}
