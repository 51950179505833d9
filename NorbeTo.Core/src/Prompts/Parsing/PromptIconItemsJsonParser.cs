using System.Text.Json;
using NorbeTo.Core.Prompts.Models;

namespace NorbeTo.Core.Prompts.Parsing;

/// <summary>
/// Reads the JSON array of icon items of an "iconslist(...)" or "iconschecklist(...)" directive.
/// </summary>
internal static class PromptIconItemsJsonParser
{
    /// <summary>
    /// Returns null when the text is not a JSON array of items or holds no item with a prompt and
    /// a name; items without them are skipped.
    /// </summary>
    public static IReadOnlyList<PromptIconItem>? Parse(string source)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return null;
        }

        List<PromptIconItem?>? items;
        try
        {
            items = JsonSerializer.Deserialize<List<PromptIconItem?>>(source.Trim());
        }
        catch (JsonException)
        {
            return null;
        }

        var valid = items?
            .Where(item => item is not null &&
                           !string.IsNullOrWhiteSpace(item.Prompt) &&
                           !string.IsNullOrWhiteSpace(item.Name))
            .Select(item => item!)
            .ToList();
        return valid is { Count: > 0 } ? valid : null;
    }
}
