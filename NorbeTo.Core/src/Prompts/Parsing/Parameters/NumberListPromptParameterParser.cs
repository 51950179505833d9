/*
 * Turns a numberlist(start-end) directive into a NumberList parameter whose options are every
 * integer from start to end inclusive, counting up or down.
 */
using System.Text.RegularExpressions;
using NorbeTo.Core.Prompts.Models;

namespace NorbeTo.Core.Prompts.Parsing.Parameters;

internal static class NumberListPromptParameterParser
{
    private const string Prefix = "numberlist(";

    public static PromptParameter? Parse(PromptParameterToken token)
    {
        var directive = token.Directive;
        if (directive is null ||
            !directive.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) ||
            !directive.EndsWith(')'))
        {
            return null;
        }

        // The inner text must be two optionally negative integers joined by '-', spaces allowed;
        // values outside int range make TryParse fail and give null.
        var rangeMatch = RangeRegex.Match(directive[Prefix.Length..^1]);
        if (!rangeMatch.Success ||
            !int.TryParse(rangeMatch.Groups[1].Value, out var start) ||
            !int.TryParse(rangeMatch.Groups[2].Value, out var end))
        {
            return null;
        }

        var step = start <= end ? 1 : -1;
        var options = new List<string>();
        // Steps of one toward end always land on end, so the equality check stops the loop; e.g.
        // numberlist(3-1) gives 3, 2, 1 and numberlist(5-5) gives just 5.
        for (var value = start; ; value += step)
        {
            options.Add(value.ToString());
            if (value == end)
            {
                break;
            }
        }

        return new PromptParameter(
            token.Key,
            PromptParameterType.NumberList,
            options,
            token.StartIndex,
            token.Length);
    }

    private static readonly Regex RangeRegex = new(
        @"^\s*(-?\d+)\s*-\s*(-?\d+)\s*$",
        RegexOptions.Compiled);
}
