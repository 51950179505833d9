/*
 * Builds one editable prompt parameter and keeps its string Value in sync with whichever input the
 * parameter type uses: a multi-select icon list, a single icon, an option list, a slider or a RAL
 * colour. The constructor copies the parameter definition and picks a starting value for each
 * type. From then on the collection handler and the two generated change hooks turn icon,
 * selection and slider changes into Value. Randomize chooses new inputs through those same paths,
 * so Value always follows them.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using NorbeTo.Core.Prompts.Models;
using NorbeTo.UserControls;

namespace NorbeTo.ViewModels.Presets.Parameters;

public sealed partial class PromptFillFieldViewModel : ObservableObject
{
    /// <summary>
    /// Selected items for an icon check list; the handler wired in the constructor rebuilds Value
    /// from this collection on every change.
    /// </summary>
    public ObservableCollection<PromptIconItem> SelectedIconItems { get; } = [];

    [ObservableProperty]
    private double _sliderValue;

    [ObservableProperty]
    private PromptIconItem? _selectedIconItem;

    /// <summary>
    /// Value is the text placed into the prompt; every input kind ends up here, and a RAL change
    /// also refreshes RalColorHex.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RalColorHex))]
    private string? _value;

    public PromptFillFieldViewModel(PromptParameter parameter)
    {
        // These assignments must come before the branches below, because every Is* property reads
        // FieldType; a missing slider definition falls back to a range of 0 to 100 with step 1.
        Key = parameter.Key;
        FieldType = parameter.FieldType;
        Options = parameter.Options;
        IconItems = parameter.IconItems;
        SliderMinimum = parameter.Slider?.Min ?? 0;
        SliderMaximum = parameter.Slider?.Max ?? 100;
        SliderStep = parameter.Slider?.Step ?? 1;

        if (IsIconsCheckList)
        {
            // Subscribed before the first item is added, so that add already writes Value; the
            // text follows IconItems order, not selection order, e.g. items A, B, C with C then A
            // selected give "A, C" from their trimmed prompts.
            SelectedIconItems.CollectionChanged += (_, _) =>
                Value = string.Join(", ", IconItems.Where(SelectedIconItems.Contains)
                    .Select(item => item.Prompt.Trim()));

            var first = IconItems.FirstOrDefault();
            if (first is not null)
            {
                SelectedIconItems.Add(first);
            }
        }
        else if (IsIconsItemList)
        {
            SelectedIconItem = IconItems.FirstOrDefault();
        }
        else if (IsList)
        {
            Value = Options.FirstOrDefault();
        }
        else if (IsSlider)
        {
            var sliderDefinition = parameter.Slider;
            if (sliderDefinition is not null)
            {
                // Writing the backing field skips OnSliderValueChanged, so Value is set explicitly
                // on the next line; without a slider definition Value stays null.
                _sliderValue = sliderDefinition.DefaultValue;
                Value = FormatSliderValue(_sliderValue);
            }
        }
        else if (IsRal)
        {
            var defaultNumber = parameter.RalDefaultNumber;
            // Preset definition wins; otherwise pick the default 9002.
            Value = defaultNumber is not null
                && RalColorPickerPopup.RalColorsByNumber.TryGetValue(defaultNumber, out var defaultColor)
                    ? defaultColor.DisplayNumber
                    : RalColorPickerPopup.RalColorsByNumber["9002"].DisplayNumber;
        }
    }

    public string Key { get; }

    public PromptParameterType FieldType { get; }

    public IReadOnlyList<string> Options { get; }

    public IReadOnlyList<PromptIconItem> IconItems { get; }

    public bool IsIconsItemList => FieldType == PromptParameterType.IconsItemList;

    public bool IsIconsCheckList => FieldType == PromptParameterType.IconsCheckList;

    public bool IsIconSelection => IsIconsItemList || IsIconsCheckList;

    public bool IsText => FieldType == PromptParameterType.Option;

    public bool IsList => FieldType is PromptParameterType.NumberList or PromptParameterType.ItemList;

    public bool IsRal => FieldType == PromptParameterType.Ral;

    /// <summary>
    /// Takes the text after a case-insensitive "RAL" prefix as the lookup key; a non-RAL field, a
    /// null value, a missing prefix or an unknown number gives null.
    /// </summary>
    public string? RalColorHex =>
        IsRal && Value is { } number
        && number.StartsWith("RAL", StringComparison.OrdinalIgnoreCase)
        && RalColorPickerPopup.RalColorsByNumber.TryGetValue(number[3..], out var color)
            ? color.Hex
            : null;

    public bool IsSlider => FieldType == PromptParameterType.Slider;

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so each clause pairs a type with its non-empty source;
    /// Option (text) fields are never randomizable.
    /// </summary>
    public bool CanRandomize =>
        IsIconSelection && IconItems.Count > 0
        || IsList && Options.Count > 0
        || IsRal && RalColorPickerPopup.RalColors.Count > 0
        || IsSlider;

    public double SliderMinimum { get; }

    public double SliderMaximum { get; }

    public double SliderStep { get; }

    public void Randomize()
    {
        if (!CanRandomize)
        {
            return;
        }

        if (IsIconsCheckList)
        {
            var items = IconItems.ToArray();
            // Keeps the current selection size but at least one; Clamp cannot throw here because
            // CanRandomize ensured items is non-empty.
            var count = Math.Clamp(SelectedIconItems.Count, 1, items.Length);
            // Shuffles the copy in place, leaving IconItems untouched; the Clear and each Add
            // below fire CollectionChanged, so Value is rebuilt after each.
            Random.Shared.Shuffle(items);

            SelectedIconItems.Clear();
            foreach (var item in items.Take(count))
            {
                SelectedIconItems.Add(item);
            }
        }
        else if (IsIconsItemList)
        {
            SelectedIconItem = IconItems[Random.Shared.Next(IconItems.Count)];
        }
        else if (IsList)
        {
            Value = Options[Random.Shared.Next(Options.Count)];
        }
        else if (IsRal)
        {
            var colors = RalColorPickerPopup.RalColors;
            Value = colors[Random.Shared.Next(colors.Count)].DisplayNumber;
        }
        else if (IsSlider)
        {
            // Snaps to the nearest step counted from the minimum, with the top capped at the
            // range, e.g. min 0, max 10, step 3: random 7.4 gives lower 6, upper 9 and picks 6,
            // while random 9.8 gives lower 9, upper 10 and picks 10.
            var range = SliderMaximum - SliderMinimum;
            var random = Random.Shared.NextDouble() * range;
            var lower = random - random % SliderStep;
            var upper = Math.Min(lower + SliderStep, range);
            var randomOffset = random - lower < upper - random ? lower : upper;

            SliderValue = Math.Clamp(SliderMinimum + randomOffset, SliderMinimum, SliderMaximum);
        }
    }

    private static string FormatSliderValue(double value)
    {
        // G15 with invariant culture always uses a dot as the decimal separator, whatever the
        // user's locale.
        return value.ToString("G15", System.Globalization.CultureInfo.InvariantCulture);
    }

    partial void OnSelectedIconItemChanged(PromptIconItem? value)
    {
        // Only item-list fields turn a selection into Value; clearing the selection sets Value to
        // null.
        if (IsIconsItemList)
        {
            Value = value?.Prompt;
        }
    }

    partial void OnSliderValueChanged(double value)
    {
        // Guarded like the icon hook, so slider moves change Value only for slider fields.
        if (IsSlider)
        {
            Value = FormatSliderValue(value);
        }
    }
}
