/*
 * Backs the login page for email/password sign-in and Google sign-in. Both go through the auth
 * service, whose outer result reports a failed call and whose inner Value reports a failed
 * sign-in, and either failure becomes an error notification. A successful sign-in switches to the
 * main window through the window service. An unconfirmed email instead navigates to the
 * confirmation page with the email and resend token. Returning from that page, or from a password
 * reset, passes a SignInPhase that ReceiveParameter turns into an info notification.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorbeTo.Core.Authentication.Abstractions;
using NorbeTo.Core.Authentication.Models;
using NorbeTo.Core.Extensions;
using NorbeTo.Core.Services;
using NorbeTo.Services;
using NorbeTo.Views.Pages.Login;
using NorbeTo.Views.Windows;
using SignInPhase = NorbeTo.Core.Authentication.SignInPhase;

namespace NorbeTo.ViewModels;

public partial class LoginViewModel : ObservableObject, IParameterReceiver
{
    private readonly IAuthService _authService;
    private readonly IWindowService _windowService;
    private readonly ICustomPageNavigation _pageNavigation;

    [ObservableProperty]
    private string _applicationTitle = string.Empty;

    /// <summary>
    /// Changes to Email and Password re-evaluate CanLoginExecute, so login enables only when both
    /// are non-empty.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoginCommand))]
    private string? _email;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoginCommand))]
    private string? _password;

    [ObservableProperty]
    private bool _rememberMe = false;

    /// <summary>
    /// The view shows one notification at a time. Errors and info notices overwrite each other
    /// here.
    /// </summary>
    [ObservableProperty]
    private SnackNotification? _notification;

    public LoginViewModel(IAuthService authService, IWindowService windowService, ICustomPageNavigation pageNavigation)
    {
        _authService = authService ?? throw new ArgumentNullException(nameof(authService));
        _windowService = windowService ?? throw new ArgumentNullException(nameof(windowService));
        _pageNavigation = pageNavigation ?? throw new ArgumentNullException(nameof(pageNavigation));
    }

    [RelayCommand(CanExecute = nameof(CanLoginExecute))]
    public async System.Threading.Tasks.Task Login()
    {
        // Only a previous error is removed before the attempt; an info notice stays until
        // replaced.
        ClearError();

        var result = await _authService.Login(Email!, Password!, RememberMe);

        if (!result.Succeeded)
        {
            ShowError(result.Error);
            return;
        }

        // A succeeded outer result is taken to carry a Value.
        var loginResult = result.Value!;

        if (!loginResult.Succeeded)
        {
            // This is the only sign-in failure that navigates instead of showing an error. The
            // token lets the confirmation page request a new code.
            if (loginResult.SignInErrorCode == SignInErrorCode.EmailNotConfirmed)
            {
                _pageNavigation.Navigate(
                    typeof(ConfirmEmailPage),
                    new ConfirmEmailViewModel.Params
                    {
                        Email = Email!,
                        CodeResendToken = loginResult.CodeResendToken!,
                    }
                );

                return;
            }

            ShowError(loginResult.Error);
            return;
        }

        _windowService.RedirectToMain();
    }

    public bool CanLoginExecute()
    {
        return !string.IsNullOrEmpty(Email) && !string.IsNullOrEmpty(Password);
    }

    [RelayCommand]
    public void OpenRegisterWindow() 
        => _windowService.ReplaceWindow<RegisterWindow>(null, false);

    [RelayCommand]
    public async System.Threading.Tasks.Task SignInViaGoogle()
    {
        ClearError();

        var result = await _authService.SignInViaGoogle();

        if (!result.Succeeded)
        {
            ShowError(result.Error);
            return;
        }

        var loginResult = result.Value!;

        if (!loginResult.Succeeded)
        {
            ShowError(loginResult.Error);
            return;
        }

        _windowService.RedirectToMain();

        // The main window is brought forward only if RedirectToMain actually made it the current
        // window.
        if(_windowService.CurrentWindow is MainWindow)
        {
            WindowHelper.BringToFront(_windowService.CurrentWindow);
        }
    }

    [RelayCommand]
    public void ForgotPassword()
    {
        _pageNavigation.Navigate(typeof(ForgotPasswordPage));
    }

    private void ShowError(string error)
    {
        Notification = SnackNotification.Error(error, "Login failed");
    }

    private void ClearError()
    {
        // A success notice set by ReceiveParameter survives a new attempt and is removed only when
        // an error replaces it.
        if (Notification?.Severity == Wpf.Ui.Controls.InfoBarSeverity.Error)
        {
            Notification = null;
        }
    }

    public void ReceiveParameter(object? parameter)
    {
        // A null or foreign parameter leaves the notification untouched. This includes the
        // Params-less navigation from the confirmation page's back command.
        if (parameter is not Params loginParams)
        {
            return;
        }

        // Both checks are independent, and any other phase shows no notice.
        if (loginParams.SignInPhase == SignInPhase.EmailConfirmation)
        {
            Notification = SnackNotification.Info("You've successfully confirmed your email address. Now you can sign in", "Success");
        }
        if (loginParams.SignInPhase == SignInPhase.PostResetPassword)
        {
            Notification = SnackNotification.Info("You've successfully reset your password", "Success");
        }
    }

    public class Params
    {
        public required SignInPhase SignInPhase { get; init; }
    }
}
