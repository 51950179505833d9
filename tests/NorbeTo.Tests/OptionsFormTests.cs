using System.Text.Json;
using Options.Wpf.Definitions;
using Options.Wpf.Services;
using Options.Wpf.ViewModels;
using Options.Wpf.ViewModels.Fields;
using Xunit;

namespace NorbeTo.Tests;

/// <summary>
/// The render-options form as the app builds it: the server's JSON form, the DI factories, then
/// the rules, the engine's forced arguments and the exported request arguments.
/// </summary>
public class OptionsFormTests
{
    private const string FormJson = """
        {
          "fields": [
            { "controlType": "select", "key": "mode", "label": "Mode", "defaultValue": "txt2img",
              "options": [ { "value": "txt2img", "label": "Text" }, { "value": "img2img", "label": "Image" },
                           { "value": "hd", "label": "HD", "availableWhen": [ { "fieldKey": "quality", "operator": "GreaterThan", "values": [ 5 ] } ] } ] },
            { "controlType": "slider", "key": "quality", "label": "Quality", "min": 1, "max": 10, "step": 1, "defaultValue": 3 },
            { "controlType": "slider", "key": "strength", "label": "Strength", "min": 0, "max": 1, "step": 0.1, "defaultValue": 0.5,
              "visibleWhen": [ { "fieldKey": "mode", "operator": "Equals", "values": [ "img2img" ] } ] },
            { "controlType": "checkbox", "key": "extras", "label": "Extras", "defaultValue": [ "upscale" ],
              "options": [ { "value": "upscale", "label": "Upscale" }, { "value": "denoise", "label": "Denoise",
                           "availableWhen": [ { "fieldKey": "quality", "operator": "GreaterThan", "values": [ 5 ] } ] } ] },
            { "controlType": "fileUpload", "key": "files", "label": "Files", "maxFiles": 2 },
            { "controlType": "select", "key": "engine", "label": "Engine", "defaultValue": "a",
              "options": [ { "value": "a", "label": "A" } ],
              "enabledWhen": [ { "fieldKey": "mode", "operator": "Equals", "values": [ "never" ] } ] }
          ]
        }
        """;

    private static OptionsPanelViewModel CreatePanel()
    {
        var form = JsonSerializer.Deserialize<FormDefinition>(FormJson, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        return new OptionsPanelViewModelFactory(new FieldViewModelFactory()).Create(form);
    }

    private static T Field<T>(OptionsPanelViewModel panel, string key) where T : FieldViewModel =>
        panel.Fields.OfType<T>().Single(field => field.Key == key);

    [Fact]
    public void ServerForm_BuildsGroupedFieldsAndExportsTheVisibleDefaults()
    {
        var panel = CreatePanel();

        Assert.Equal(["mode", "engine"], panel.SelectFields.Select(field => field.Key));
        Assert.Equal(["quality", "strength"], panel.SliderFields.Select(field => field.Key));
        Assert.Equal(["extras", "files"], panel.OtherFields.Select(field => field.Key));

        // Hidden strength, the empty upload and the disabled engine stay out of the request.
        var args = panel.BuildArgs();
        Assert.Equal(["extras", "mode", "quality"], args.Keys.Order());
        Assert.Equal("txt2img", args["MODE"].GetString());
        Assert.Equal(3, args["quality"].GetDouble());
        // Only "upscale" is offered at this quality, yet the group of two still sends a list.
        Assert.Equal(["upscale"], args["extras"].EnumerateArray().Select(item => item.GetString()));
        Assert.Equal("mode: txt2img\nquality: 3\nextras: [\"upscale\"]", panel.BuildInfoString());
        Assert.Equal("mode: txt2img", panel.BuildInfoString(maxItems: 1));
    }

    [Fact]
    public void ValueChanges_ReevaluateVisibilityAndAvailableOptions()
    {
        var panel = CreatePanel();
        var mode = Field<SelectFieldViewModel>(panel, "mode");
        var strength = Field<SliderFieldViewModel>(panel, "strength");
        var quality = Field<SliderFieldViewModel>(panel, "quality");
        var changes = 0;
        panel.ValuesChanged += (_, _) => changes++;

        Assert.False(strength.IsVisible);
        Assert.DoesNotContain(mode.Options, option => option.Value == "hd");

        mode.SelectedValue = "img2img";
        Assert.True(strength.IsVisible);
        Assert.Equal(0.5, panel.BuildArgs()["strength"].GetDouble());

        quality.Value = 8;
        Assert.Contains(mode.Options, option => option.Value == "hd");
        mode.SelectedValue = "hd";
        Assert.False(strength.IsVisible);

        // Dropping quality withdraws "hd", and the selection falls back to the first option left.
        quality.Value = 2;
        Assert.Equal("txt2img", mode.SelectedValue);
        Assert.Equal(4, changes);
    }

    [Fact]
    public void ForcedArgs_LockAcceptedValuesAndDropRejectedOnes()
    {
        var panel = CreatePanel();
        var forced = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(
            """{ "Mode": "IMG2IMG", "quality": "high", "extras": [ "denoise" ], "engine": "a", "unknown": 1 }""")!;

        panel.LockValues(forced);

        var mode = Field<SelectFieldViewModel>(panel, "mode");
        Assert.True(mode.IsLocked);
        Assert.False(mode.IsEditable);
        Assert.Equal("img2img", mode.SelectedValue);
        Assert.True(Field<SliderFieldViewModel>(panel, "strength").IsVisible);
        // A slider takes numbers only, so the text value is refused and the lock undone.
        Assert.False(Field<SliderFieldViewModel>(panel, "quality").IsLocked);

        var args = panel.BuildArgs();
        Assert.Equal(["denoise"], args["extras"].EnumerateArray().Select(item => item.GetString()));
        // A locked field is sent even though its enabled rule fails.
        Assert.Equal("a", args["engine"].GetString());
        Assert.DoesNotContain("engine", panel.BuildInfoString());
    }
}
