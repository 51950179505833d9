using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using NorbeTo.Core.Prompts.Models;

namespace NorbeTo.Core.Prompts.Formatting;

/// <summary>
/// Writes prompt parameter tags in the form PromptTemplateParser reads back.
/// </summary>
public static class PromptParameterFormatter
{
    private static readonly JsonSerializerOptions IconJsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    public static string Option(string key) => $"[#{key}]";

    public static string Ral(string key) => WithDirective(key, "RAL");

    /// <summary>
    /// Invariant culture, so the numbers never take a culture's own minus sign or digits.
    /// </summary>
    public static string NumberList(string key, int from, int to) =>
        WithDirective(key, string.Create(CultureInfo.InvariantCulture, $"numberlist({from}-{to})"));

    public static string ItemList(string key, IEnumerable<string> items) =>
        WithDirective(key, $"list({string.Join(", ", items)})");

    public static string IconsItemList(string key, IEnumerable<PromptIconItem> icons) =>
        WithDirective(key, $"iconslist({JsonSerializer.Serialize(icons, IconJsonOptions)})");

    public static string IconsCheckList(string key, IEnumerable<PromptIconItem> icons) =>
        WithDirective(key, $"iconschecklist({JsonSerializer.Serialize(icons, IconJsonOptions)})");

    /// <summary>
    /// "R" writes each double so it reads back unchanged; invariant culture keeps "." as the
    /// decimal point, e.g. 0.5 stays "0.5", never "0,5", which would clash with the commas between
    /// the values.
    /// </summary>
    public static string Slider(string key, PromptSliderDefinition slider) =>
        WithDirective(key, string.Create(
            CultureInfo.InvariantCulture,
            $"slider({slider.Min:R},{slider.Max:R},{slider.Step:R},{slider.DefaultValue:R})"));

    /// <summary>
    /// e.g. WithDirective("size", "RAL") gives "[#size[*RAL]]".
    /// </summary>
    private static string WithDirective(string key, string directive) => $"[#{key}[*{directive}]]";
}
