/*
 * Maps each known definition subclass to its matching view model, then passes the definition to
 * ConfigureConditions on the new view model. Unknown subclasses yield null.
 */
using Options.Wpf.Abstractions;
using Options.Wpf.Definitions;
using Options.Wpf.Definitions.Fields;
using Options.Wpf.ViewModels;
using Options.Wpf.ViewModels.Fields;

namespace Options.Wpf.Services;

public sealed class FieldViewModelFactory : IFieldViewModelFactory
{
	public FieldViewModel? Create(UiFieldDefinition definition)
	{
		FieldViewModel? viewModel = definition switch
		{
			CheckboxFieldDefinition checkbox => new CheckboxFieldViewModel(checkbox),
			SelectFieldDefinition select => new SelectFieldViewModel(select),
			SliderFieldDefinition slider => new SliderFieldViewModel(slider),
			FileUploadFieldDefinition fileUpload => new FileUploadFieldViewModel(fileUpload),
			ImagesListFieldDefinition imagesList => new ImagesListFieldViewModel(imagesList),
			_ => null
		};

		// Runs only when a view model was created, so an unknown definition returns null without
		// any configuration step.
		viewModel?.ConfigureConditions(definition);
		return viewModel;
	}
}
