/*
 * Renders a live, coloured preview of the prompt being filled. It rebuilds a TextBlock's inlines
 * from the view model's preview segments whenever the segment collection changes, or when the
 * template or filled prompt changes. Parameter segments are drawn semibold, with one brush once
 * they hold a value and another while they are empty, and plain text keeps the block's own colour.
 * A RAL button on a field opens a colour picker at the mouse and writes the chosen colour's
 * display number into that field.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using NorbeTo.Core;
using NorbeTo.UserControls;
using NorbeTo.ViewModels;
using NorbeTo.ViewModels.Presets;
using NorbeTo.ViewModels.Presets.Parameters;
using Wpf.Ui.Controls;

namespace NorbeTo.Views.Windows;

public partial class PromptFillWindow : FluentWindow, IAppWindow
{
    /// <summary>
    /// These brushes are static, so every instance of this window shares one of each.
    /// </summary>
    private static readonly Brush FilledValueBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00FFFF"));
    private static readonly Brush EmptyValueBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFA500"));

    [ViewModel]
    public PromptFillViewModel ViewModel { get; }
    public Microsoft.Extensions.DependencyInjection.IServiceScope ServiceScope { get; set; }

    public PromptFillWindow(PromptFillViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = ViewModel;

        InitializeComponent();

        ViewModel.PropertyChanged += ViewModel_PropertyChanged;
        ViewModel.PreviewSegments.CollectionChanged += PreviewSegments_CollectionChanged;
        // Draws the first preview, because no change event has fired yet.
        RefreshPreview();
    }

    private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Only these two properties change the preview text, so any other property change leaves
        // it untouched.
        if (e.PropertyName is nameof(PromptFillViewModel.PromptTemplate) or nameof(PromptFillViewModel.FilledPrompt))
        {
            RefreshPreview();
        }
    }

    private void PreviewSegments_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        RefreshPreview();
    }

    private void RefreshPreview()
    {
        // Returns without drawing if the named TextBlock does not exist yet.
        if (PreviewTextBlock == null)
        {
            return;
        }

        // The preview is rebuilt from scratch each time, so old runs never pile up.
        PreviewTextBlock.Inlines.Clear();

        foreach (var segment in ViewModel.PreviewSegments)
        {
            // For example, text, an empty parameter and more text give three runs, and the middle
            // one is semibold in the empty-value brush.
            PreviewTextBlock.Inlines.Add(new Run(segment.Text)
            {
                Foreground = segment.IsParameter
                    ? segment.HasValue
                        ? FilledValueBrush
                        : EmptyValueBrush
                    : PreviewTextBlock.Foreground,
                FontWeight = segment.IsParameter
                    ? FontWeights.SemiBold
                    : FontWeights.Normal
            });
        }
    }

    private async void RalButton_Click(object sender, RoutedEventArgs e)
    {
        // The clicked element's Tag must hold the field it belongs to; otherwise the click does
        // nothing.
        if (sender is not FrameworkElement element ||
            element.Tag is not PromptFillFieldViewModel field)
        {
            return;
        }

        var color = await RalColorPickerPopup.ShowAtMouseAsync(this);
        // A null result means the picker closed without a choice, so the field keeps its value.
        if (color == null)
        {
            return;
        }

        ViewModel.SetRalValue(field, color.DisplayNumber);
    }
}
