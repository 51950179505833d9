/*
 * Contract for building a whole options panel view model from a form definition.
 */
using Options.Wpf.Definitions;
using Options.Wpf.ViewModels;

namespace Options.Wpf.Abstractions;

public interface IOptionsPanelViewModelFactory
{
	OptionsPanelViewModel Create(FormDefinition formDefinition);
}
