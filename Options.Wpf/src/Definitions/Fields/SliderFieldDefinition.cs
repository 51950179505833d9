/*
 * Defines a numeric slider field by range, step and default value, which SliderFieldViewModel
 * copies unchanged.
 */
using Options.Wpf.Enums;

namespace Options.Wpf.Definitions.Fields;

public sealed class SliderFieldDefinition : UiFieldDefinition
{
	public SliderFieldDefinition()
	{
		Type = UiFieldType.Slider;
	}

	public double Min { get; init; }
	public double Max { get; init; }
	public double Step { get; init; }
	public double DefaultValue { get; init; }
}
