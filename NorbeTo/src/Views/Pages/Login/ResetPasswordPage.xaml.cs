/*
 * Reset-password form that keeps two password boxes and the view model in sync in both directions
 * through events.
 */
using System.Windows;
using System.Windows.Controls;
using NorbeTo.ViewModels.Login;

namespace NorbeTo.Views.Pages.Login;

public partial class ResetPasswordPage : UserControl
{
    public ResetPasswordPage(ResetPasswordViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();

        // A PasswordBox can't bind its Password, so the boxes are emptied here when the view model
        // clears its fields.
        ViewModel.PropertyChanged += (_, _) =>
        {
            // Any property change rechecks both fields. The Length guard stops a loop: Clear
            // raises PasswordChanged, which writes an empty string back; if that raises
            // PropertyChanged again, the box is already empty and nothing more happens.
            if (string.IsNullOrEmpty(ViewModel.NewPassword) && NewPasswordInput.Password.Length > 0)
                NewPasswordInput.Clear();
            if (string.IsNullOrEmpty(ViewModel.ConfirmNewPassword) && ConfirmNewPasswordInput.Password.Length > 0)
                ConfirmNewPasswordInput.Clear();
        };
    }

    public ResetPasswordViewModel ViewModel { get; }

    private void NewPassword_PasswordChanged(object sender, RoutedEventArgs e)
        => ViewModel.NewPassword = ((PasswordBox)sender).Password;

    private void ConfirmNewPassword_PasswordChanged(object sender, RoutedEventArgs e)
        => ViewModel.ConfirmNewPassword = ((PasswordBox)sender).Password;
}
