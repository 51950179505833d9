/*
 * Checks that the markup PromptParameterFormatter writes for each parameter type is read back by
 * PromptTemplateParser. The template has one placeholder of each of the six types, sits below a
 * maxcolumns directive and ends with an unclosed marker. ParseDefinition separates the directive
 * from the content, and Parse then turns that content into typed parameters, which are compared in
 * order.
 */
using NorbeTo.Core.Prompts.Formatting;
using NorbeTo.Core.Prompts.Models;
using NorbeTo.Core.Prompts.Parsing;
using Xunit;

namespace NorbeTo.Tests;

public class PromptTemplateTests
{
    [Fact]
    public void ParametersWrittenByTheFormatter_AreReadBackByTheParser()
    {
        var icons = new[] { new PromptIconItem { Prompt = "oak [light]", Name = "Oak", IconUrl = "https://x/oak.png" } };
        // The trailing "[#broken" has no closing bracket. The assertions below expect it to
        // produce no parameter, so six keys come back from seven markers.
        var template = "[*maxcolumns(3)]\n" +
                       $"A {PromptParameterFormatter.Option("style")} room, {PromptParameterFormatter.ItemList("mood", ["calm", "warm"])}, " +
                       $"{PromptParameterFormatter.NumberList("floors", 3, 1)} floors, {PromptParameterFormatter.IconsItemList("wood", icons)}, " +
                       $"{PromptParameterFormatter.Slider("light", new PromptSliderDefinition(0, 1, 0.1, 0.5))}, {PromptParameterFormatter.Ral("wall")} [#broken";

        var definition = PromptTemplateParser.ParseDefinition(template);
        var parameters = PromptTemplateParser.Parse(definition.Content);

        Assert.Equal(3, definition.MaxColumns);
        Assert.StartsWith("A [#style] room", definition.Content);
        Assert.Equal(
            [("style", PromptParameterType.Option), ("mood", PromptParameterType.ItemList), ("floors", PromptParameterType.NumberList),
             ("wood", PromptParameterType.IconsItemList), ("light", PromptParameterType.Slider), ("wall", PromptParameterType.Ral)],
            parameters.Select(p => (p.Key, p.FieldType)));
        Assert.Equal(["calm", "warm"], parameters[1].Options);
        // NumberList with 3 and 1 is expected to read back as the options 3, 2, 1, with the
        // highest first.
        Assert.Equal(["3", "2", "1"], parameters[2].Options);
        // The icon's prompt contains brackets of its own, and it is expected to come back whole
        // instead of being split into a further parameter.
        Assert.Equal("oak [light]", Assert.Single(parameters[3].IconItems).Prompt);
        Assert.Equal(new PromptSliderDefinition(0, 1, 0.1, 0.5), parameters[4].Slider);
        // ExtractKeys works on the raw template, including the directive line, and is expected to
        // return the same six keys in the same order as Parse.
        Assert.Equal(["style", "mood", "floors", "wood", "light", "wall"], PromptTemplateParser.ExtractKeys(template));
    }
}
