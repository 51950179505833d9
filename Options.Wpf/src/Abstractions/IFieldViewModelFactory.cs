/*
 * Contract for turning one field definition into its view model, or null.
 */
using Options.Wpf.Definitions;
using Options.Wpf.ViewModels;

namespace Options.Wpf.Abstractions;

public interface IFieldViewModelFactory
{
	FieldViewModel? Create(UiFieldDefinition definition);
}
