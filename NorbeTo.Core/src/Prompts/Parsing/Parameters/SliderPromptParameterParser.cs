/*
 * Turns a slider(min,max,step,default) directive into a Slider parameter, returning null unless
 * all four numbers parse and form a valid PromptSliderDefinition.
 */
using System.Globalization;
using NorbeTo.Core.Prompts.Models;

namespace NorbeTo.Core.Prompts.Parsing.Parameters;

internal static class SliderPromptParameterParser
{
    private const string Prefix = "slider(";

    public static PromptParameter? Parse(PromptParameterToken token)
    {
        var directive = token.Directive;
        if (directive is null ||
            !directive.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) ||
            !directive.EndsWith(')'))
        {
            return null;
        }

        // Splitting on ',' means decimals must use '.': with invariant culture 'slider(0, 1.5,
        // 0.5, 1)' parses, spaces included, while a value written '0,5' adds a fifth part and
        // fails.
        var values = directive[Prefix.Length..^1].Split(',');
        if (values.Length != 4 ||
            !double.TryParse(values[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var min) ||
            !double.TryParse(values[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var max) ||
            !double.TryParse(values[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var step) ||
            !double.TryParse(values[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var defaultValue))
        {
            return null;
        }

        var slider = new PromptSliderDefinition(min, max, step, defaultValue);
        // Values that IsValid rejects, such as min 10 with max 0, give no parameter rather than a
        // broken slider.
        if (!slider.IsValid)
        {
            return null;
        }

        return new PromptParameter(
            token.Key,
            PromptParameterType.Slider,
            Array.Empty<string>(),
            token.StartIndex,
            token.Length)
        {
            Slider = slider
        };
    }
}
