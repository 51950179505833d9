/*
 * Binds the details page to its injected view model, set as data context before
 * InitializeComponent so bindings resolve immediately.
 */
using Wpf.Ui.Abstractions.Controls;

namespace NorbeTo.Views.Pages.History;

using NorbeTo.ViewModels.History;

public partial class HistoryDetailsPage : INavigableView<HistoryDetailsViewModel>
{
    public HistoryDetailsPage(HistoryDetailsViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;

        InitializeComponent();
    }

    public HistoryDetailsViewModel ViewModel { get; }
}
