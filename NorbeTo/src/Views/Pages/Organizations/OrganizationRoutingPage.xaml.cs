/*
 * Binds the page to its routing view model, loads it each time the page is shown, and on unload
 * passes the unload on to the current state when that state is the admin view model.
 */
using System.Windows;
using NorbeTo.ViewModels.Organizations;
using Wpf.Ui.Abstractions.Controls;

namespace NorbeTo.Views.Pages.Organizations;

/// <summary>
/// Shows the organization screen that fits the user's membership: none, admin or member.
/// </summary>
public partial class OrganizationRoutingPage : INavigableView<OrganizationRoutingViewModel>
{
    public OrganizationRoutingPage(OrganizationRoutingViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();

        Loaded += OrganizationRoutingPage_Loaded;
        Unloaded += OrganizationRoutingPage_Unloaded;
    }

    public OrganizationRoutingViewModel ViewModel { get; }

    private async void OrganizationRoutingPage_Loaded(object sender, RoutedEventArgs e)
    {
        await ViewModel.Load();
    }

    /// <summary>
    /// A null or non-admin CurrentState makes the cast null, so nothing is called.
    /// </summary>
    private void OrganizationRoutingPage_Unloaded(object sender, RoutedEventArgs e)
    {
        (ViewModel.CurrentState as OrganizationAdminViewModel)?.Unloaded();
    }
}
