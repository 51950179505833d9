/*
 * Runs the tokenizer and keeps only tokens that some typed parser accepts. Parse lists accepted
 * parameters in prompt order, HasParameters stops at the first one, and ExtractKeys reduces them
 * to keys distinct without regard to case. ParseDefinition rebuilds the prompt text: accepted tags
 * are copied as written, rejected tags and every standalone directive are dropped, and directives
 * ahead of any text may set a column limit. A null prompt yields no tokens.
 */
using System.Text;
using NorbeTo.Core.Prompts.Models;
using NorbeTo.Core.Prompts.Parsing.Parameters;

namespace NorbeTo.Core.Prompts.Parsing;

public static class PromptTemplateParser
{
    public static PromptTemplateDefinition ParseDefinition(string prompt)
    {
        var original = prompt ?? string.Empty;
        var stripped = new StringBuilder();
        var cursor = 0;
        // Stays true only while nothing but whitespace and standalone directives has been seen;
        // e.g. '[*maxcolumns(3)]\n[#Name] hi' yields '[#Name] hi' with maxColumns 3 once the
        // leading newline is trimmed.
        var hasOnlyInitialDirectives = true;
        var removedDirectiveLines = false;
        int? maxColumns = null;

        foreach (var token in PromptParameterTokenizer.Enumerate(original))
        {
            var before = original[cursor..token.StartIndex];
            stripped.Append(before);
            if (!string.IsNullOrWhiteSpace(before))
            {
                hasOnlyInitialDirectives = false;
            }

            // Standalone directives are never copied; only those ahead of any text or tag set the
            // column limit, and a later valid maxcolumns overrides an earlier one.
            if (token.IsStandaloneDirective)
            {
                if (hasOnlyInitialDirectives)
                {
                    removedDirectiveLines = true;
                    if (ParseMaxColumns(token.Directive) is { } parsedMaxColumns)
                    {
                        maxColumns = parsedMaxColumns;
                    }
                }
            }
            else
            {
                hasOnlyInitialDirectives = false;
                // Tags that no parser accepts, including malformed spans, vanish from the output.
                if (ParseParameter(token) is not null)
                {
                    stripped.Append(original, token.StartIndex, token.Length);
                }
            }

            cursor = token.StartIndex + token.Length;
        }

        stripped.Append(original, cursor, original.Length - cursor);
        var value = stripped.ToString();
        // Leading whitespace is trimmed only when a leading directive was removed, so ordinary
        // prompts keep their text as written.
        return new PromptTemplateDefinition(
            removedDirectiveLines ? value.TrimStart() : value,
            maxColumns);
    }

    public static bool HasParameters(string prompt)
    {
        return PromptParameterTokenizer.Enumerate(prompt).Any(token => ParseParameter(token) is not null);
    }

    public static IReadOnlyList<string> ExtractKeys(string prompt)
    {
        return Parse(prompt)
            .Select(parameter => parameter.Key)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static IReadOnlyList<PromptParameter> Parse(string prompt)
    {
        var parameters = new List<PromptParameter>();
        foreach (var token in PromptParameterTokenizer.Enumerate(prompt))
        {
            if (ParseParameter(token) is { } parameter)
            {
                parameters.Add(parameter);
            }
        }

        return parameters;
    }

    private static PromptParameter? ParseParameter(PromptParameterToken token)
    {
        // Parsers run in a fixed order and the first non-null result wins; Ral precedes Option so
        // a bare [#RAL] becomes a RAL parameter, and Option, which takes any tag without a
        // directive, comes last.
        if (token.IsStandaloneDirective || string.IsNullOrWhiteSpace(token.Key))
        {
            return null;
        }

        return RalPromptParameterParser.Parse(token) ??
               NumberListPromptParameterParser.Parse(token) ??
               ItemListPromptParameterParser.Parse(token) ??
               IconsItemListPromptParameterParser.Parse(token) ??
               IconsCheckListPromptParameterParser.Parse(token) ??
               SliderPromptParameterParser.Parse(token) ??
               OptionPromptParameterParser.Parse(token);
    }

    private static int? ParseMaxColumns(string? directive)
    {
        const string prefix = "maxcolumns(";
        if (directive is null ||
            !directive.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
            !directive.EndsWith(')'))
        {
            return null;
        }

        // NumberStyles.None admits digits only, so signs, separators and inner spaces fail, as do
        // zero and values outside int range; e.g. 'maxcolumns( 4 )' gives 4.
        return int.TryParse(
                   directive[prefix.Length..^1].Trim(),
                   System.Globalization.NumberStyles.None,
                   System.Globalization.CultureInfo.InvariantCulture,
                   out var columns) &&
               columns > 0
            ? columns
            : null;
    }
}
