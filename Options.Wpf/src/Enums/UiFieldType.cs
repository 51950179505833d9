/*
 * Kinds of field, with one member for each concrete field definition subclass.
 */
namespace Options.Wpf.Enums;

public enum UiFieldType
{
	Checkbox,
	Select,
	Slider,
	FileUpload,
	ImagesList
}
