/*
 * Hosts an OptionsPanelViewModel and re-raises its ValuesChanged event as this control's own
 * event. Whenever either the view model or AdditionalImages changes, the current images are pushed
 * into the view model. The read helpers delegate to the view model and return fallbacks when none
 * is set.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Options.Wpf.ViewModels;
using Options.Wpf.ViewModels.Fields;

namespace Options.Wpf.Controls;

public partial class OptionsPanel : UserControl
{
	/// <summary>
	/// The change callback moves the ValuesChanged subscription from the old view model to the new
	/// one. It then re-pushes the images, so images assigned before the view model still reach it.
	/// </summary>
	public static readonly DependencyProperty ViewModelProperty =
		DependencyProperty.Register(
			nameof(ViewModel),
			typeof(OptionsPanelViewModel),
			typeof(OptionsPanel),
			new PropertyMetadata(null, OnViewModelChanged));

	public static readonly DependencyProperty AdditionalImagesProperty =
		DependencyProperty.Register(
			nameof(AdditionalImages),
			typeof(IReadOnlyList<ImagesListItem>),
			typeof(OptionsPanel),
			new PropertyMetadata(null, OnAdditionalImagesChanged));

	public OptionsPanel()
	{
		InitializeComponent();
	}

	public OptionsPanelViewModel? ViewModel
	{
		get => (OptionsPanelViewModel?)GetValue(ViewModelProperty);
		set => SetValue(ViewModelProperty, value);
	}

	public IReadOnlyList<ImagesListItem>? AdditionalImages
	{
		get => (IReadOnlyList<ImagesListItem>?)GetValue(AdditionalImagesProperty);
		set => SetValue(AdditionalImagesProperty, value);
	}

	public event System.EventHandler? ValuesChanged;

	private static void OnViewModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		var panel = (OptionsPanel)d;
		if (e.OldValue is OptionsPanelViewModel oldViewModel)
		{
			// Unhooking the replaced view model stops it from raising this panel's event after it
			// is swapped out.
			oldViewModel.ValuesChanged -= panel.ViewModel_ValuesChanged;
		}

		if (e.NewValue is OptionsPanelViewModel newViewModel)
		{
			newViewModel.ValuesChanged += panel.ViewModel_ValuesChanged;
		}

		panel.SyncAdditionalImagesToViewModel();
	}

	private static void OnAdditionalImagesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		((OptionsPanel)d).SyncAdditionalImagesToViewModel();
	}

	private void ViewModel_ValuesChanged(object? sender, System.EventArgs e)
	{
		ValuesChanged?.Invoke(this, System.EventArgs.Empty);
	}

	private void SyncAdditionalImagesToViewModel()
	{
		if (ViewModel is null)
		{
			return;
		}

		// A null AdditionalImages is passed as an empty list rather than skipped.
		ViewModel.SetImagesListItems(AdditionalImages ?? System.Array.Empty<ImagesListItem>());
	}

	public ImagesListFieldViewModel? GetImagesListField()
	{
		return ViewModel?.GetImagesListField();
	}

	public IReadOnlyDictionary<string, object?> GetValues()
	{
		// Without a view model, this returns an empty dictionary, GetValue returns the supplied
		// default and ToJson returns "{}".
		return ViewModel?.GetValues() ?? new Dictionary<string, object?>();
	}

	public T? GetValue<T>(string key, T? @default = default)
	{
		return ViewModel is null ? @default : ViewModel.GetValue(key, @default);
	}

	public string ToJson(JsonSerializerOptions? options = null)
	{
		return ViewModel?.ToJson(options) ?? "{}";
	}
}
