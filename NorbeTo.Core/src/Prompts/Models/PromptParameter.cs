/*
 * Describes one recognized prompt parameter: its key, type, choice list and span in the prompt,
 * plus icon, slider or RAL extras that only the matching types set.
 */
namespace NorbeTo.Core.Prompts.Models;

public sealed record PromptParameter(
    string Key,
    PromptParameterType FieldType,
    IReadOnlyList<string> Options,
    int StartIndex,
    int Length)
{
    public IReadOnlyList<PromptIconItem> IconItems { get; init; } = Array.Empty<PromptIconItem>();
    public PromptSliderDefinition? Slider { get; init; }
    public string? RalDefaultNumber { get; init; }
}
