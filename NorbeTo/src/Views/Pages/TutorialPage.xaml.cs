using NorbeTo.ViewModels.Tutorial;
using Wpf.Ui.Abstractions.Controls;

namespace NorbeTo.Views.Pages;

/// <summary>
/// Tutorial videos, e-books and mini courses, one section at a time.
/// </summary>
public partial class TutorialPage : INavigableView<TutorialViewModel>
{
    public TutorialPage(TutorialViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
    }

    public TutorialViewModel ViewModel { get; }
}
