/*
 * Builds an options panel view model from a form definition and hands it the injected field view
 * model factory.
 */
using Options.Wpf.Abstractions;
using Options.Wpf.Definitions;
using Options.Wpf.ViewModels;

namespace Options.Wpf.Services;

public sealed class OptionsPanelViewModelFactory : IOptionsPanelViewModelFactory
{
	/// <summary>
	/// Supplied once through the constructor and reused for every panel built here.
	/// </summary>
	private readonly IFieldViewModelFactory _fieldViewModelFactory;

	public OptionsPanelViewModelFactory(IFieldViewModelFactory fieldViewModelFactory)
	{
		_fieldViewModelFactory = fieldViewModelFactory;
	}

	public OptionsPanelViewModel Create(FormDefinition formDefinition) =>
		new(formDefinition, _fieldViewModelFactory);
}
