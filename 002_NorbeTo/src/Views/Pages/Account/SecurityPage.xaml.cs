using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Abstractions.Controls;

namespace NorbeTo.Views.Pages.Account;

using NorbeTo.ViewModels.Account;

public partial class SecurityPage : INavigableView<SecurityViewModel>
{
    public SecurityPage(SecurityViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;

        InitializeComponent();
    }

    public SecurityViewModel ViewModel { get; }

    private void CurrentPassword_PasswordChanged(object sender, RoutedEventArgs e)
        => ViewModel.CurrentPassword = ((PasswordBox)sender).Password;

    private void NewPassword_PasswordChanged(object sender, RoutedEventArgs e)
        => ViewModel.NewPassword = ((PasswordBox)sender).Password;

    private void PasswordConfirm_PasswordChanged(object sender, RoutedEventArgs e)
        => ViewModel.PasswordConfirm = ((PasswordBox)sender).Password;
}
