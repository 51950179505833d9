/*
 * Binds the page to its injected account view model and has that model load on page load.
 */
using System.Windows;
using Wpf.Ui.Abstractions.Controls;

namespace NorbeTo.Views.Pages.Account;

using NorbeTo.ViewModels.Account;

public partial class AccountPage : INavigableView<AccountViewModel>
{
    public AccountPage(AccountViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();

        Loaded += AccountPage_Loaded;
    }

    /// <summary>
    /// Loaded fires again on each return to the page, so data reloads every visit.
    /// </summary>
    private async void AccountPage_Loaded(object sender, RoutedEventArgs e)
    {
        await ViewModel.Load();
    }
    public AccountViewModel ViewModel { get; }
}
