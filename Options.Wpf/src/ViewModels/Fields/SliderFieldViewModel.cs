/*
 * Numeric field that takes its range, step and starting value from the definition. TrySetValue
 * accepts only boxed numeric types and converts them to double with invariant culture, without
 * clamping to Min and Max or snapping to Step.
 */
using Options.Wpf.Definitions.Fields;

namespace Options.Wpf.ViewModels.Fields;

public sealed class SliderFieldViewModel : FieldViewModel
{
	private double _value;

	public SliderFieldViewModel(SliderFieldDefinition definition)
		: base(definition.Key, definition.Label, definition.Description, definition.IsRequired)
	{
		Min = definition.Min;
		Max = definition.Max;
		Step = definition.Step;
		_value = definition.DefaultValue;
	}

	public double Min { get; }
	public double Max { get; }
	public double Step { get; }

	public double Value
	{
		get => _value;
		set => SetProperty(ref _value, value);
	}

	public override object? GetValue() => Value;

	public override bool TrySetValue(object? value)
	{
		// Anything else is refused with false. For example, the string "5" fails, while the int 5
		// becomes 5.0.
		if (value is not (double or float or decimal or int or long))
		{
			return false;
		}

		Value = System.Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
		return true;
	}
}
