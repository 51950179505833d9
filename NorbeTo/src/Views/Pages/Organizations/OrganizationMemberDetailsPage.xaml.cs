using System.Windows;
using NorbeTo.ViewModels.Organizations;

namespace NorbeTo.Views.Pages.Organizations;

/// <summary>
/// A member's details; the navigation hands the page its OrganizationMemberDetailsViewModel as
/// DataContext.
/// </summary>
public partial class OrganizationMemberDetailsPage
{
    public OrganizationMemberDetailsPage()
    {
        InitializeComponent();

        Loaded += OrganizationMemberDetailsPage_Loaded;
    }

    private async void OrganizationMemberDetailsPage_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is OrganizationMemberDetailsViewModel viewModel)
            await viewModel.Load();
    }
}
