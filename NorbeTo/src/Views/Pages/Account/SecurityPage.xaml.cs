/*
 * Code-behind for the security page: it makes the injected SecurityViewModel the DataContext,
 * copies each PasswordBox's text into the matching view model property on every change, and
 * empties a box once its view model field becomes null or empty.
 */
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

        // The named inputs used by the handler below are assigned during InitializeComponent.
        InitializeComponent();

        // A PasswordBox can't bind its Password, so the boxes are emptied here when the view model
        // clears its fields.
        ViewModel.PropertyChanged += (_, _) =>
        {
            // This runs on any property change; the Length check stops Clear from running on a box
            // that is already empty.
            if (string.IsNullOrEmpty(ViewModel.CurrentPassword) && CurrentPasswordInput.Password.Length > 0)
                CurrentPasswordInput.Clear();
            if (string.IsNullOrEmpty(ViewModel.NewPassword) && NewPasswordInput.Password.Length > 0)
                NewPasswordInput.Clear();
            if (string.IsNullOrEmpty(ViewModel.PasswordConfirm) && PasswordConfirmInput.Password.Length > 0)
                PasswordConfirmInput.Clear();
        };
    }

    public SecurityViewModel ViewModel { get; }

    /// <summary>
    /// The cast assumes this handler is attached only to a PasswordBox.
    /// </summary>
    private void CurrentPassword_PasswordChanged(object sender, RoutedEventArgs e)
        => ViewModel.CurrentPassword = ((PasswordBox)sender).Password;

    private void NewPassword_PasswordChanged(object sender, RoutedEventArgs e)
        => ViewModel.NewPassword = ((PasswordBox)sender).Password;

    private void PasswordConfirm_PasswordChanged(object sender, RoutedEventArgs e)
        => ViewModel.PasswordConfirm = ((PasswordBox)sender).Password;
}
