/*
 * Converts a token whose directive is iconslist(...) into an IconsItemList parameter, with icon
 * items parsed by PromptIconItemsJsonParser from the text inside the parentheses. Any other
 * directive or unparsable item text gives null, so another parser can try.
 */
using NorbeTo.Core.Prompts.Models;

namespace NorbeTo.Core.Prompts.Parsing.Parameters;

internal static class IconsItemListPromptParameterParser
{
    /// <summary>
    /// An iconschecklist( directive does not begin with this prefix, so the two icon parsers never
    /// both match.
    /// </summary>
    internal const string Prefix = "iconslist(";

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
        var iconItems = PromptIconItemsJsonParser.Parse(itemSource);
        if (iconItems is null)
        {
            return null;
        }

        return new PromptParameter(
            token.Key,
            PromptParameterType.IconsItemList,
            Array.Empty<string>(),
            token.StartIndex,
            token.Length)
        {
            IconItems = iconItems
        };
    }
}
