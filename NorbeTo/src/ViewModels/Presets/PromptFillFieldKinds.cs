/*
 * Field kinds for prompt filling and modes for the add-parameter popup.
 */
namespace NorbeTo.ViewModels.Presets;

public enum PromptFillFieldType {
	Text,
	NumberList,
	TextList,
	Ral,
}

public enum AddPresetPromptParameterPopupMode {
	Option,
	ItemList,
	NumberList,
	Ral,
}
