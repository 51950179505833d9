using NorbeTo.ViewModels.Tools;
using Wpf.Ui.Abstractions.Controls;

namespace NorbeTo.Views.Pages.Tools;

/// <summary>
/// The catalogue of tools; each card runs its own command.
/// </summary>
public partial class ToolsPage : INavigableView<ToolsViewModel>
{
    public ToolsPage(ToolsViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
    }

    public ToolsViewModel ViewModel { get; }
}
