/*
 * Runs the reset-password page. ReceiveParameter must run first: it stores the email passed from
 * the forgot-password page and empties the fields. The reset command checks that both passwords
 * match, then sends the email, code and new password to the auth service. On success it clears the
 * form and navigates to login with the post-reset phase. Failures show as an error notification.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorbeTo.Core.Authentication.Abstractions;
using NorbeTo.Core.Authentication;
using NorbeTo.Core.Services;
using NorbeTo.Services;
using NorbeTo.Views.Pages.Login;
using Wpf.Ui.Controls;

namespace NorbeTo.ViewModels.Login
{
    public partial class ResetPasswordViewModel: ObservableObject, IParameterReceiver
    {
        private readonly IAuthService _authService;
        private readonly IWindowService _windowService;
        private readonly ICustomPageNavigation _pageNavigation;
        /// <summary>
        /// Set only in ReceiveParameter. ResetPassword reads its Email, so a parameter must arrive
        /// before the command runs.
        /// </summary>
        private Params viewModelParams;

        [ObservableProperty]
        private SnackNotification _notification;

        [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ResetPasswordCommand))]
        private string _resetCode;
        
        [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ResetPasswordCommand))]
        private string _newPassword;

        [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ResetPasswordCommand))]
        private string _confirmNewPassword;

        public ResetPasswordViewModel(IAuthService authService, IWindowService windowService, ICustomPageNavigation pageNavigation)
        {
            _authService = authService;
            _windowService = windowService;
            _pageNavigation = pageNavigation;
        }

        [RelayCommand(CanExecute = nameof(CanResetPassword))]
        private async Task ResetPassword()
        {
            ClearError();

            // Mismatched passwords are rejected here, without calling the service.
            if (NewPassword != ConfirmNewPassword)
            {
                ShowError("The passwords should be identical");
                return;
            }

            var result = await _authService.ResetPassword(viewModelParams.Email, ResetCode, NewPassword);

            if (!result.Succeeded)
            {
                ShowError(result.Error);
                return;
            }

            ClearFormInputs();
            // SignInPhase.PostResetPassword lets the login page show that the reset worked.
            _pageNavigation.Navigate(typeof(LoginPage),
                new LoginViewModel.Params() { SignInPhase = SignInPhase.PostResetPassword});
        }

        /// <summary>
        /// Requires only that all three fields hold non-whitespace text. The passwords are compared
        /// when the command runs, so a mismatch is reported on click.
        /// </summary>
        private bool CanResetPassword()
        {
            return !string.IsNullOrWhiteSpace(ResetCode) && 
                   !string.IsNullOrWhiteSpace(NewPassword) &&
                   !string.IsNullOrWhiteSpace(ConfirmNewPassword);
        }

        [RelayCommand]
        public void BackToLoginPage()
        {
            ClearFormInputs();
            _pageNavigation.Navigate(typeof(LoginPage), null);
        }

        private void ShowError(string error)
        {
            Notification = SnackNotification.Error(error, "Reset failed");
        }

        private void ClearError()
        {
            // Only a notification with Error severity is removed; one of any other severity stays
            // visible.
            if (Notification?.Severity == InfoBarSeverity.Error)
            {
                Notification = null;
            }
        }
        
        private void ClearFormInputs()
        {
            // Empty strings, like null, make CanResetPassword false, so clearing also disables the
            // command.
            ResetCode = string.Empty;
            NewPassword = string.Empty;
            ConfirmNewPassword = string.Empty;
        }

        public void ReceiveParameter(object parameter)
        {
            // Clears on every arrival, so each visit to this page starts with empty fields even
            // when the instance is reused.
            ClearFormInputs();
            // A null parameter, or one that is not a Params, throws ArgumentNullException.
            viewModelParams = (parameter as Params) ?? throw new ArgumentNullException(nameof(parameter));
        }

        public class Params
        {
            public Params(string email)
            {
                // Rejects a null, empty or whitespace email, so viewModelParams.Email always holds
                // text.
                ArgumentException.ThrowIfNullOrWhiteSpace(email);
                Email = email;
            }

            public string Email { get; }
        }
    }
}
