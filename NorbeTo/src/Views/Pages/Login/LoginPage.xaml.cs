/*
 * Login form bound to its injected view model.
 */
using System.Windows;
using System.Windows.Controls;
using NorbeTo.ViewModels;

namespace NorbeTo.Views.Pages.Login;

public partial class LoginPage : UserControl
{
    public LoginPage(LoginViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
    }

    public LoginViewModel ViewModel { get; }

    /// <summary>
    /// Copies the box's plain text into the view model on each change; nothing flows back.
    /// </summary>
    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        => ViewModel.Password = ((PasswordBox)sender).Password;
}
