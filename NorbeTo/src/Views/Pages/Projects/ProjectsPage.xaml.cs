using System.Windows;
using NorbeTo.ViewModels.Projects;
using Wpf.Ui.Abstractions.Controls;

namespace NorbeTo.Views.Pages.Projects;

/// <summary>
/// Recent local projects, the account's cloud projects and the example projects.
/// </summary>
public partial class ProjectsPage : INavigableView<ProjectsViewModel>
{
    public ProjectsPage(ProjectsViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;

        InitializeComponent();

        Loaded += ProjectsPage_Loaded;
    }

    public ProjectsViewModel ViewModel { get; }

    private async void ProjectsPage_Loaded(object sender, RoutedEventArgs e)
    {
        await ViewModel.Load();
    }
}
