/*
 * Drives the email-confirmation page. ReceiveParameter supplies the address and resend token from
 * the login page. The six-character code the user enters goes to the auth service, and on success
 * the view model navigates to the login page with the EmailConfirmation phase, which makes
 * LoginViewModel show a success notice. A failed confirmation sets Error and IsConfirmationFailed
 * for the view. Resending is throttled in memory: within five minutes of a successful resend,
 * further requests only show a snackbar with the remaining wait.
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
using Wpf.Ui;
using Wpf.Ui.Controls;
using SignInPhase = NorbeTo.Core.Authentication.SignInPhase;

namespace NorbeTo.ViewModels;

public partial class ConfirmEmailViewModel : ObservableObject, IParameterReceiver
{
    private readonly IAuthService _authService;
    private readonly IWindowService _windowService;
    private readonly ISnackbarService _snackbarService;
    private readonly ICustomPageNavigation _pageNavigation;

    /// <summary>
    /// Set by ReceiveParameter. ConfirmEmail uses it without a null check, so the page must be
    /// reached with a Params before that command runs. ResendCode does nothing while it is null.
    /// </summary>
    private Params? viewModelParams;

    /// <summary>
    /// UTC time of the last successful resend. It stays null until one succeeds, so the first
    /// resend is not throttled.
    /// </summary>
    private DateTime? lastCodeResendTime;

    /// <summary>
    /// Each change re-evaluates CanConfirmEmail, so the confirm command enables only at exactly six
    /// characters.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmEmailCommand))]
    private string? _confirmationCode;

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private bool _isConfirmationFailed;


    public ConfirmEmailViewModel(
        IAuthService authService,
        IWindowService windowService,
        ISnackbarService snackbarService,
        ICustomPageNavigation pageNavigation)
    {
        _authService = authService ?? throw new ArgumentNullException(nameof(authService));
        _windowService = windowService ?? throw new ArgumentNullException(nameof(windowService));
        _snackbarService = snackbarService ?? throw new ArgumentNullException(nameof(snackbarService));
        _pageNavigation = pageNavigation ?? throw new ArgumentNullException(nameof(pageNavigation));
    }

    [RelayCommand(CanExecute = nameof(CanConfirmEmail))]
    public async System.Threading.Tasks.Task ConfirmEmail()
    {
        var emailConfirmationResult = await _authService.ConfirmEmail(viewModelParams!.Email, ConfirmationCode!);

        if (!emailConfirmationResult.Succeeded)
        {
            ShowError(emailConfirmationResult.Error);
            return;
        }


        // The EmailConfirmation phase makes LoginViewModel.ReceiveParameter show the
        // confirmed-address notice.
        _pageNavigation.Navigate(
            typeof(LoginPage),
            new LoginViewModel.Params
            {
                SignInPhase = SignInPhase.EmailConfirmation
            }
        );
    }

    public bool CanConfirmEmail()
    {
        // Only the length is checked, not the characters: "12345a" passes and "12345" does not.
        return !string.IsNullOrEmpty(ConfirmationCode) && ConfirmationCode.Length == 6;
    }

    private void ShowError(string error)
    {
        IsConfirmationFailed = true;
        Error = error;
    }

    private void ClearError()
    {
        IsConfirmationFailed = false;
        Error = string.Empty;
    }

    [RelayCommand]
    public void BackToLoginPage()
    {
        ClearError();

        // No Params are passed, so LoginViewModel.ReceiveParameter shows no notice.
        _pageNavigation.Navigate(typeof(LoginPage));
    }

    [RelayCommand]
    public async System.Threading.Tasks.Task ResendCode()
    {
        if (viewModelParams == null)
        {
            return;
        }

        // A refused resend never reaches the auth service and leaves lastCodeResendTime unchanged.
        if (!CanResendCode(out var remainingTime))
        {
            var waitMessage = FormatWaitMessage(remainingTime);

            _snackbarService.Show(
                "Button needs rest",
                waitMessage,
                ControlAppearance.Info,
                new SymbolIcon { Symbol = SymbolRegular.Clock24 },
                TimeSpan.FromSeconds(5)
            );

            return;
        }

        var resendConfirmationCodeResult = await _authService.ResendConfirmationCode(
            viewModelParams.Email,
            viewModelParams.CodeResendToken); 

        if (!resendConfirmationCodeResult.Succeeded)
        {
            _snackbarService.Error("Oops", resendConfirmationCodeResult.Error);
            return;
        }

        // The time is stamped only after a successful resend, so a failed attempt does not start
        // the cooldown.
        lastCodeResendTime = DateTime.UtcNow;

        _snackbarService.Success("Success", "We have successfully sent new confirmation code, please check your mailbox");
    }

    private bool CanResendCode(out TimeSpan remainingTime)
    {
        remainingTime = TimeSpan.Zero;

        if (lastCodeResendTime == null)
        {
            return true;
        }

        var elapsedTime = DateTime.UtcNow.Subtract(lastCodeResendTime!.Value);
        var minimalTimePeriod = TimeSpan.FromMinutes(5);

        if (elapsedTime >= minimalTimePeriod)
        {
            return true;
        }

        // For example, a resend 3:20 ago is below the 5:00 period, so remainingTime becomes 1:40
        // and the method returns false.
        remainingTime = minimalTimePeriod - elapsedTime;

        return false;
    }

    private static string FormatWaitMessage(TimeSpan remainingTime)
    {
        // The value is rounded up so a partial minute counts as a whole one. 1:40 remaining shows
        // "2 minutes", and 0:30 shows "1 minute" in the singular.
        var roundedMinutes = Math.Ceiling(remainingTime.TotalMinutes);
        var minutesText = roundedMinutes == 1 ? "minute" : "minutes";

        return $"You need to wait {roundedMinutes} {minutesText} before requesting a new code";
    }

    /// <summary>
    /// Null or any object other than Params throws ArgumentNullException.
    /// </summary>
    public void ReceiveParameter(object? parameter) 
        => viewModelParams = parameter as Params ?? throw new ArgumentNullException(nameof(parameter));

    public class Params
    {
        public required string Email { get; init; }
        public required string CodeResendToken { get; init; }
    }
}
