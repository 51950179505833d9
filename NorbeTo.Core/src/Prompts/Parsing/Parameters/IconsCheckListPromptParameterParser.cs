/*
 * Converts a token whose directive is iconschecklist(...) into an IconsCheckList parameter,
 * handing the text inside the parentheses to PromptIconItemsJsonParser for its icon items. A null
 * result means the token is not of this form or its items failed to parse, which lets the caller
 * try another parser.
 */
using NorbeTo.Core.Prompts.Models;

namespace NorbeTo.Core.Prompts.Parsing.Parameters;

internal static class IconsCheckListPromptParameterParser
{
    internal const string Prefix = "iconschecklist(";

    public static PromptParameter? Parse(PromptParameterToken token)
    {
        var directive = token.Directive;
        if (directive is null ||
            !directive.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) ||
            !directive.EndsWith(')'))
        {
            return null;
        }

        // Slices off only the prefix and the closing ')', so 'iconschecklist([...])' passes
        // '[...]' to the item parser.
        var itemSource = directive[Prefix.Length..^1];
        var iconItems = PromptIconItemsJsonParser.Parse(itemSource);
        if (iconItems is null)
        {
            return null;
        }

        return new PromptParameter(
            token.Key,
            PromptParameterType.IconsCheckList,
            Array.Empty<string>(),
            token.StartIndex,
            token.Length)
        {
            IconItems = iconItems
        };
    }
}
