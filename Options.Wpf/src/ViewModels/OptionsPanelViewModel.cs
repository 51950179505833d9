/*
 * Builds the field view models for a form and keeps their visibility, enabled state and offered
 * options in step with each other's values. A value change on any field runs a full condition
 * evaluation and then raises ValuesChanged. A flag set during evaluation stops the changes that
 * evaluation makes from starting another one. Forced values arrive as JSON elements and are
 * converted to plain values before they are pushed into fields. Visible fields that are enabled or
 * locked are read back as a dictionary, which becomes JSON arguments, a short text summary or a
 * JSON string.
 */
using Options.Wpf.Abstractions;
using Options.Wpf.Definitions;
using Options.Wpf.Enums;
using Options.Wpf.ViewModels.Fields;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Options.Wpf.ViewModels
{
    public sealed class OptionsPanelViewModel : ObservableObject
    {
        /// <summary>
        /// Set only while EvaluateConditions runs, so the property changes it causes on fields are
        /// not treated as edits.
        /// </summary>
        private bool _evaluatingConditions;

        public string FormKey { get; }
        public string FormTitle { get; }
        public IReadOnlyList<FieldViewModel> Fields { get; }
        public IReadOnlyList<SelectFieldViewModel> SelectFields { get; }
        public IReadOnlyList<SliderFieldViewModel> SliderFields { get; }
        public IReadOnlyList<FieldViewModel> OtherFields { get; }

        public event EventHandler? ValuesChanged;

        public ImagesListFieldViewModel? GetImagesListField()
        {
            // Only the first such field is used when a form has several.
            return Fields.OfType<ImagesListFieldViewModel>().FirstOrDefault();
        }

        public OptionsPanelViewModel(
            FormDefinition formDefinition,
            IFieldViewModelFactory fieldViewModelFactory)
        {
            ArgumentNullException.ThrowIfNull(formDefinition);
            ArgumentNullException.ThrowIfNull(fieldViewModelFactory);

            // Definitions that the factory turns into null are dropped. The three lists below
            // split Fields by type and keep its order.
            Fields = formDefinition.Fields
                .Select(fieldViewModelFactory.Create)
                .Where(field => field != null)
                .Cast<FieldViewModel>()
                .ToList();
            SelectFields = Fields
                .OfType<SelectFieldViewModel>()
                .ToList();
            SliderFields = Fields
                .OfType<SliderFieldViewModel>()
                .ToList();
            OtherFields = Fields
                .Where(field => field is not SelectFieldViewModel && field is not SliderFieldViewModel)
                .ToList();

            foreach (FieldViewModel field in Fields)
            {
                field.PropertyChanged += OnFieldPropertyChanged;
            }

            // Runs with the guard flag set, so building the panel raises no ValuesChanged.
            EvaluateConditions();
        }

        private void OnFieldPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // State changes are skipped because evaluation itself sets them. Only other
            // notifications, such as a field's value, Options or Files, trigger evaluation.
            if (_evaluatingConditions || e.PropertyName is nameof(FieldViewModel.IsVisible) or nameof(FieldViewModel.IsEnabled) or nameof(FieldViewModel.IsLocked) or nameof(FieldViewModel.IsEditable))
            {
                return;
            }

            EvaluateConditions();
            ValuesChanged?.Invoke(this, EventArgs.Empty);
        }

        public void SetImagesListItems(IEnumerable<ImagesListItem> items)
        {
            ImagesListFieldViewModel? field = GetImagesListField();
            if (field == null)
            {
                return;
            }

            field.SetItems(items);
        }


        public void LockValues(IReadOnlyDictionary<string, JsonElement> forcedArgs)
        {
            foreach ((string key, JsonElement value) in forcedArgs)
            {
                // Keys match case-insensitively, and unknown keys are ignored.
                FieldViewModel? field = Fields.FirstOrDefault(item => string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase));
                if (field == null)
                {
                    continue;
                }

                // Locking before setting stops the evaluation triggered by the field's own change
                // from clearing a checkbox field's forced selections. If the field rejects the
                // value, it is unlocked again.
                field.IsLocked = true;
                if (!field.TrySetValue(ToComparableValue(value)))
                {
                    field.IsLocked = false;
                }
            }

            EvaluateConditions();
        }

        public IReadOnlyDictionary<string, object?> GetValues()
        {
            // A hidden field is left out even when locked, and a disabled field counts only when
            // locked. Two fields with the same key make ToDictionary throw.
            return Fields
                .Where(field => field.IsVisible && (field.IsEnabled || field.IsLocked))
                .ToDictionary(field => field.Key, field => field.GetValue());
        }

        public T? GetValue<T>(string key, T? @default = default)
        {
            // Unlike LockValues, this lookup compares keys case-sensitively.
            FieldViewModel? field = Fields.FirstOrDefault(item => item.Key == key);
            if (field == null)
            {
                return @default;
            }

            object? value = field.GetValue();
            if (value == null)
            {
                return @default;
            }

            if (value is T typedValue)
            {
                return typedValue;
            }

            // Falls back to a conversion; for example, the string "5" read as int gives 5. Any
            // failed conversion returns the default instead of throwing.
            try
            {
                return (T?)Convert.ChangeType(value, typeof(T));
            }
            catch
            {
                return @default;
            }
        }

        public Dictionary<string, JsonElement> BuildArgs()
        {
            Dictionary<string, JsonElement> args = new(StringComparer.OrdinalIgnoreCase);

            foreach ((string key, object? value) in GetValues())
            {
                // Null values are left out, and so is one key, which is matched exactly. Later
                // keys that differ only in case overwrite earlier ones in this case-insensitive
                // dictionary.
                if (value == null || key == "additional_image_mediaIds")
                {
                    continue;
                }

                args[key] = JsonSerializer.SerializeToElement(value, value.GetType());
            }

            return args;
        }

        public string BuildInfoString(int maxItems = 10)
        {
            Dictionary<string, JsonElement> args = BuildArgs();

            if (args.Count == 0)
            {
                return string.Empty;
            }

            List<string> parts = new();

            foreach ((string key, JsonElement value) in args)
            {
                // The limit counts lines written, not entries read, so skipped entries don't use
                // it up.
                if (parts.Count >= maxItems)
                {
                    break;
                }

                // Strings give their raw text, while arrays and numbers give their JSON text, so a
                // checkbox list shows as ["a","b"].
                string valueText = value.ToString();

                if (string.IsNullOrWhiteSpace(valueText))
                {
                    continue;
                }

                if (key.Equals("additional_image_mediaIds", StringComparison.OrdinalIgnoreCase) ||
                    key.Equals("last_image", StringComparison.OrdinalIgnoreCase) ||
                    key.Equals("engine", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                parts.Add($"{key}: {valueText}");
            }

            return string.Join("\n", parts);
        }

        public string ToJson(JsonSerializerOptions? options = null)
        {
            // Web defaults write properties in camel case, but dictionary keys are written as the
            // fields' keys.
            options ??= new JsonSerializerOptions(JsonSerializerDefaults.Web);
            return JsonSerializer.Serialize(GetValues(), options);
        }

        private void EvaluateConditions()
        {
            _evaluatingConditions = true;

            try
            {
                // Runs one pass per field, and at least one. A change made in one pass, such as an
                // option being deselected, can then reach fields that depend on it through a chain
                // as long as the field count.
                for (int pass = 0; pass < Math.Max(1, Fields.Count); pass++)
                {
                    foreach (FieldViewModel field in Fields)
                    {
                        // Visibility and enabled state are each judged on their own list, and a
                        // hidden field's value still counts in other fields' conditions.
                        field.IsVisible = MatchesAll(field.VisibleWhen);
                        field.IsEnabled = MatchesAll(field.EnabledWhen);
                    }

                    foreach (SelectFieldViewModel field in Fields.OfType<SelectFieldViewModel>())
                    {
                        field.RefreshAvailableOptions(MatchesAll);
                    }

                    foreach (CheckboxFieldViewModel field in Fields.OfType<CheckboxFieldViewModel>())
                    {
                        field.RefreshAvailableOptions(MatchesAll);
                    }
                }
            }
            finally
            {
                // Reset in finally, so an exception in a condition doesn't leave later value
                // changes ignored.
                _evaluatingConditions = false;
            }
        }

        private bool MatchesAll(IReadOnlyList<UiCondition> conditions)
        {
            return conditions.Count == 0 || conditions.All(Matches);
        }

        private bool Matches(UiCondition condition)
        {
            // A key with no matching field gives a current value of null. That value counts as
            // empty and, through the text comparison, equals an expected null or empty string.
            FieldViewModel? field = Fields.FirstOrDefault(item =>
                string.Equals(item.Key, condition.FieldKey, StringComparison.OrdinalIgnoreCase));

            object? current = field?.GetValue();
            List<object?> expectedValues = condition.Values.Select(ToComparableValue).ToList();

            // Equals behaves like In, and NotEquals like NotIn. The ordering operators use only
            // the first expected value, and an unknown operator never matches.
            return condition.Operator switch
            {
                UiConditionOperator.Equals => expectedValues.Any(value => AreEqual(current, value)),
                UiConditionOperator.NotEquals => expectedValues.All(value => !AreEqual(current, value)),
                UiConditionOperator.In => expectedValues.Any(value => AreEqual(current, value)),
                UiConditionOperator.NotIn => expectedValues.All(value => !AreEqual(current, value)),
                UiConditionOperator.Contains => expectedValues.Any(value => Contains(current, value)),
                UiConditionOperator.IsEmpty => IsEmpty(current),
                UiConditionOperator.IsNotEmpty => !IsEmpty(current),
                UiConditionOperator.GreaterThan => CompareNumbers(current, expectedValues.FirstOrDefault(), comparison => comparison > 0),
                UiConditionOperator.GreaterThanOrEqual => CompareNumbers(current, expectedValues.FirstOrDefault(), comparison => comparison >= 0),
                UiConditionOperator.LessThan => CompareNumbers(current, expectedValues.FirstOrDefault(), comparison => comparison < 0),
                UiConditionOperator.LessThanOrEqual => CompareNumbers(current, expectedValues.FirstOrDefault(), comparison => comparison <= 0),
                _ => false
            };
        }

        private static object? ToComparableValue(JsonElement value)
        {
            // A number becomes a decimal when it fits and otherwise falls back to its raw text. An
            // array keeps only its string items, so ["a", 1] becomes a list holding "a". An object
            // becomes its JSON text.
            return value.ValueKind switch
            {
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Number when value.TryGetDecimal(out decimal number) => number,
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Null => null,
                JsonValueKind.Array => value.EnumerateArray()
                                           .Where(item => item.ValueKind == JsonValueKind.String)
                                           .Select(item => item.GetString())
                                           .ToList(),
                _ => value.ToString()
            };
        }

        private static bool AreEqual(object? current, object? expected)
        {
            // A list value matches when any item equals the expected value; for example,
            // selections ["a","b"] equal "B".
            if (current is IEnumerable<string> currentValues)
            {
                return currentValues.Any(value => AreEqual(value, expected));
            }

            // Values that both parse as numbers compare numerically, so "1.0" equals 1. Because
            // any number style is allowed, "1,000" equals 1000.
            if (TryDecimal(current, out decimal currentNumber) && TryDecimal(expected, out decimal expectedNumber))
            {
                return currentNumber == expectedNumber;
            }

            // Otherwise both sides compare as invariant text, ignoring case, so true equals "TRUE"
            // and null becomes empty text.
            return string.Equals(
                Convert.ToString(current, CultureInfo.InvariantCulture),
                Convert.ToString(expected, CultureInfo.InvariantCulture),
                StringComparison.OrdinalIgnoreCase);
        }

        private static bool Contains(object? current, object? expected)
        {
            if (current is IEnumerable<string> currentValues)
            {
                return currentValues.Any(value => AreEqual(value, expected));
            }

            // A scalar matches by case-insensitive substring, so "Landscape" contains "scape". An
            // empty expected value matches any text.
            return Convert.ToString(current, CultureInfo.InvariantCulture)?
                .Contains(Convert.ToString(expected, CultureInfo.InvariantCulture) ?? string.Empty, StringComparison.OrdinalIgnoreCase) ?? false;
        }

        private static bool IsEmpty(object? value)
        {
            // Whitespace-only text and collections with no items are empty. Zero, false and other
            // scalars are not.
            return value switch
            {
                null => true,
                string text => string.IsNullOrWhiteSpace(text),
                IEnumerable<string> items => !items.Any(),
                System.Collections.IEnumerable items => !items.Cast<object>().Any(),
                _ => false
            };
        }

        private static bool CompareNumbers(object? current, object? expected, Func<int, bool> predicate)
        {
            // Returns false when either side is not numeric, so a text value fails both
            // GreaterThan and LessThan. A current value of 5 against "3" compares as 1 and passes
            // GreaterThan.
            return TryDecimal(current, out decimal currentNumber)
                && TryDecimal(expected, out decimal expectedNumber)
                && predicate(currentNumber.CompareTo(expectedNumber));
        }

        private static bool TryDecimal(object? value, out decimal number)
        {
            // Null converts to empty text, which does not parse, so null is never a number.
            return decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out number);
        }
    }
}
