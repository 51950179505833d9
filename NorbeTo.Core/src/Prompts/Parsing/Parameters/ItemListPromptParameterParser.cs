/*
 * Turns a list(...) directive into an ItemList parameter whose options are the comma-separated
 * entries inside the parentheses.
 */
using NorbeTo.Core.Prompts.Models;

namespace NorbeTo.Core.Prompts.Parsing.Parameters;

internal static class ItemListPromptParameterParser
{
    private const string Prefix = "list(";

    public static PromptParameter? Parse(PromptParameterToken token)
    {
        var directive = token.Directive;
        if (directive is null ||
            !directive.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) ||
            !directive.EndsWith(')'))
        {
            return null;
        }

        var itemSource = directive[Prefix.Length..^1];
        // E.g. 'list(a, B ,,b)' splits to 'a', ' B ', '', 'b', is trimmed, loses the blank entry
        // and drops 'b' as a case-insensitive duplicate of 'B', leaving 'a', 'B'.
        var options = itemSource
            .Split(',')
            .Select(item => item.Trim())
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // A list with no non-blank entries, such as 'list( , )', is not a parameter.
        if (options.Count == 0)
        {
            return null;
        }

        return new PromptParameter(
            token.Key,
            PromptParameterType.ItemList,
            options,
            token.StartIndex,
            token.Length);
    }
}
