/*
 * Drives the forgot-password page. Typing an email enables the reset command. The command asks the
 * auth service to start a reset and shows any failure as an error notification. On success it
 * clears the form and navigates to the reset page, passing the email along. A second command
 * returns to login.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorbeTo.Core.Authentication.Abstractions;
using NorbeTo.Services;
using NorbeTo.Views.Pages.Login;
using Wpf.Ui.Controls;

namespace NorbeTo.ViewModels.Login
{
    public partial class ForgotPasswordViewModel : ObservableObject
    {
        private readonly IAuthService _authService;
        private readonly ICustomPageNavigation _pageNavigation;

        /// <summary>
        /// Each change to Email re-runs CanResetPassword, so the button enables as soon as
        /// non-whitespace text is entered.
        /// </summary>
        [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ResetPasswordCommand))]
        private string _email;

        [ObservableProperty]
        private SnackNotification _notification;

        public ForgotPasswordViewModel(IAuthService authService, ICustomPageNavigation pageNavigation)
        {
            _authService = authService;
            _pageNavigation = pageNavigation;
        }

        [RelayCommand(CanExecute = nameof(CanResetPassword))]
        private async Task ResetPassword()
        {
            // Drops the previous notification first so an old error does not stay up while the new
            // request runs.
            ClearError();

            var result = await _authService.ForgotPassword(Email);

            if (!result.Succeeded)
            {
                ShowError(result.Error);
                return;
            }

            // Email is copied before ClearFormInputs sets it to null. Reading Email after that
            // would pass null to Params, whose constructor throws.
            var email = Email;
            ClearFormInputs();
            _pageNavigation.Navigate(typeof(ResetPasswordPage), new ResetPasswordViewModel.Params(email));
        }

        private bool CanResetPassword()
        {
            return !string.IsNullOrWhiteSpace(Email);
        }

        [RelayCommand]
        public void BackToLoginPage()
        {
            _pageNavigation.Navigate(typeof(LoginPage), null);
        }
        
        private void ShowError(string error)
        {
            Notification = SnackNotification.Error(error, "Request failed");
        }

        private void ClearError()
        {
            Notification = null;
        }

        private void ClearFormInputs()
        {
            Email = null;
        }
    }
}
