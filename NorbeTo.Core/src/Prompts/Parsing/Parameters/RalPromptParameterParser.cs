/*
 * Recognizes RAL colour parameters, either a bare RAL tag or a RAL(nnnn) form carrying a
 * four-digit default colour number, and returns null for anything else.
 */
using NorbeTo.Core.Prompts.Models;

namespace NorbeTo.Core.Prompts.Parsing.Parameters;

internal static class RalPromptParameterParser
{
    public static PromptParameter? Parse(PromptParameterToken token)
    {
        // With no directive the key itself is tested, so [#RAL] and [#RAL(9010)] both qualify.
        var directive = token.Directive ?? token.Key;
        string? defaultNumber = null;
        if (!string.Equals(directive, "RAL", StringComparison.OrdinalIgnoreCase))
        {
            if (!directive.StartsWith("RAL(", StringComparison.OrdinalIgnoreCase) ||
                !directive.EndsWith(')'))
            {
                return null;
            }

            // An inner 'RAL' prefix is tolerated, so 'RAL(RAL 9010)' reduces to '9010'.
            defaultNumber = directive[4..^1].Trim();
            if (defaultNumber.StartsWith("RAL", StringComparison.OrdinalIgnoreCase))
            {
                defaultNumber = defaultNumber[3..].Trim();
            }

            // Exactly four ASCII digits are required; '901' or '9O10' give null.
            if (defaultNumber.Length != 4 ||
                !defaultNumber.All(character => character is >= '0' and <= '9'))
            {
                return null;
            }
        }

        // A directive-free token such as [#RAL(9010)] gets the key 'RAL'; with a directive the
        // written key is kept.
        return new PromptParameter(
            token.Directive is null ? "RAL" : token.Key,
            PromptParameterType.Ral,
            Array.Empty<string>(),
            token.StartIndex,
            token.Length)
        {
            RalDefaultNumber = defaultNumber
        };
    }
}
