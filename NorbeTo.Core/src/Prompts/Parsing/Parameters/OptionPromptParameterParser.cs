/*
 * Makes a plain Option parameter from a token without a directive, such as [#Name]; any token
 * carrying a directive is refused with null.
 */
using NorbeTo.Core.Prompts.Models;

namespace NorbeTo.Core.Prompts.Parsing.Parameters;

internal static class OptionPromptParameterParser
{
    public static PromptParameter? Parse(PromptParameterToken token)
    {
        if (token.Directive is not null)
        {
            return null;
        }

        return new PromptParameter(
            token.Key,
            PromptParameterType.Option,
            Array.Empty<string>(),
            token.StartIndex,
            token.Length);
    }
}
