/*
 * Drives the prompt-fill dialog. Load parses a template, keeps its content and column limit, and
 * builds one field per distinct parameter key, compared case-insensitively. Each field's Value
 * change re-raises FilledPrompt and AreAllParametersFilled, rechecks the Use command and rebuilds
 * the preview segments. BuildFilledPrompt and RefreshPreviewSegments each re-parse the template
 * and walk the parameter spans in the same way: a trimmed value is placed where one exists,
 * otherwise the key. Use marks the dialog as used before closing it; Close leaves WasUsed false.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorbeTo.Core.Prompts.Models;
using NorbeTo.Core.Prompts.Parsing;
using NorbeTo.ViewModels.Presets.Parameters;

namespace NorbeTo.ViewModels.Presets;

public sealed partial class PromptFillViewModel : ObservableObject, IParameterReceiver
{
    public ObservableCollection<PromptFillFieldViewModel> Fields { get; } = [];
    public ObservableCollection<PromptFillPreviewSegment> PreviewSegments { get; } = [];

    [ObservableProperty]
    private string _promptTemplate = string.Empty;

    /// <summary>
    /// Reset by every Load and set only by Use, so it tells a confirmed close from a cancelled one.
    /// </summary>
    public bool WasUsed { get; private set; }

    public string FilledPrompt => BuildFilledPrompt();

    /// <summary>
    /// False when the template has no parameters, so such a template can never be used.
    /// </summary>
    public bool AreAllParametersFilled =>
        Fields.Count > 0 && Fields.All(field => !string.IsNullOrWhiteSpace(field.Value));

    public bool CanMix => Fields.Any(field => field.CanRandomize);

    [ObservableProperty]
    private int? _maxColumns;

    /// <summary>
    /// Any argument other than Params throws instead of being ignored.
    /// </summary>
    public void ReceiveParameter(object? parameter)
    {
        if (parameter is not Params args)
        {
            throw new ArgumentException("Parameter must be 'Params'.", nameof(parameter));
        }

        Load(args.PromptTemplate);
    }

    public void Load(string promptTemplate)
    {
        var definition = PromptTemplateParser.ParseDefinition(promptTemplate);
        MaxColumns = definition.MaxColumns;
        PromptTemplate = definition.Content;
        WasUsed = false;
        Fields.Clear();

        // Duplicate keys differing only in case share the field of their first occurrence, so one
        // value fills every occurrence.
        var parameters = PromptTemplateParser.Parse(PromptTemplate)
            .GroupBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.First());

        foreach (var parameter in parameters)
        {
            var field = new PromptFillFieldViewModel(parameter);
            // Only Value changes matter; the other field properties (selection, slider) reach the
            // prompt only through Value.
            field.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != nameof(PromptFillFieldViewModel.Value))
                {
                    return;
                }

                OnPropertyChanged(nameof(FilledPrompt));
                OnPropertyChanged(nameof(AreAllParametersFilled));
                UseCommand.NotifyCanExecuteChanged();
                RefreshPreviewSegments();
            };
            Fields.Add(field);
        }

        // Raised once after all fields exist; CanMix and MixCommand are rechecked only here
        // because a field's randomizability depends on its type, not on its value.
        OnPropertyChanged(nameof(FilledPrompt));
        OnPropertyChanged(nameof(AreAllParametersFilled));
        OnPropertyChanged(nameof(CanMix));
        UseCommand.NotifyCanExecuteChanged();
        MixCommand.NotifyCanExecuteChanged();
        RefreshPreviewSegments();
    }

    /// <summary>
    /// Writes the value as given only when the field is a RAL field; the call does nothing for any
    /// other type.
    /// </summary>
    public void SetRalValue(PromptFillFieldViewModel field, string ralValue)
    {
        if (field.FieldType != PromptParameterType.Ral)
        {
            return;
        }

        field.Value = ralValue;
    }

    [RelayCommand(CanExecute = nameof(CanMix))]
    private void Mix()
    {
        foreach (var field in Fields)
        {
            field.Randomize();
        }
    }

    [RelayCommand]
    private void Close(Window window)
    {
        window.Close();
    }

    [RelayCommand(CanExecute = nameof(CanUse))]
    private void Use(Window window)
    {
        // Set before closing so the flag is already true when the window's close handling runs.
        WasUsed = true;
        window.Close();
    }

    private bool CanUse() => AreAllParametersFilled;

    private string BuildFilledPrompt()
    {
        if (string.IsNullOrEmpty(PromptTemplate))
        {
            return string.Empty;
        }

        // The walk assumes spans come in template order without overlap, e.g. a span at 6 of
        // length 7 in an 18-char template appends chars 0–5, the value, then chars 13–17.
        var parameters = PromptTemplateParser.Parse(PromptTemplate);
        if (parameters.Count == 0)
        {
            return PromptTemplate;
        }

        var result = new System.Text.StringBuilder();
        var cursor = 0;

        foreach (var parameter in parameters)
        {
            if (parameter.StartIndex > cursor)
            {
                result.Append(PromptTemplate, cursor, parameter.StartIndex - cursor);
            }

            var field = Fields.FirstOrDefault(x => string.Equals(x.Key, parameter.Key, StringComparison.OrdinalIgnoreCase));
            // A blank or missing value leaves the parameter's key in place of the value, so the
            // output stays readable.
            result.Append(string.IsNullOrWhiteSpace(field?.Value) ? parameter.Key : field.Value.Trim());
            cursor = parameter.StartIndex + parameter.Length;
        }

        if (cursor < PromptTemplate.Length)
        {
            result.Append(PromptTemplate, cursor, PromptTemplate.Length - cursor);
        }

        return result.ToString();
    }

    private void RefreshPreviewSegments()
    {
        // Cleared first, so an empty template leaves no segments rather than stale ones.
        PreviewSegments.Clear();
        if (string.IsNullOrEmpty(PromptTemplate))
        {
            return;
        }

        var parameters = PromptTemplateParser.Parse(PromptTemplate);
        var cursor = 0;

        foreach (var parameter in parameters)
        {
            if (parameter.StartIndex > cursor)
            {
                PreviewSegments.Add(new PromptFillPreviewSegment(
                    PromptTemplate[cursor..parameter.StartIndex],
                    IsParameter: false,
                    HasValue: false));
            }

            var field = Fields.FirstOrDefault(x => string.Equals(x.Key, parameter.Key, StringComparison.OrdinalIgnoreCase));
            var hasValue = !string.IsNullOrWhiteSpace(field?.Value);
            // Segments for unfilled parameters show the key with HasValue false, so the view can
            // style them apart from filled ones.
            var text = hasValue ? field!.Value!.Trim() : parameter.Key;
            PreviewSegments.Add(new PromptFillPreviewSegment(text, IsParameter: true, HasValue: hasValue));
            cursor = parameter.StartIndex + parameter.Length;
        }

        if (cursor < PromptTemplate.Length)
        {
            PreviewSegments.Add(new PromptFillPreviewSegment(
                PromptTemplate[cursor..],
                IsParameter: false,
                HasValue: false));
        }
    }

    public sealed class Params
    {
        public required string PromptTemplate { get; init; }
    }
}
