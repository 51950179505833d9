/*
 * Backs a change password form. Each change to the current, new or confirmation field makes
 * ChangePasswordCommand re-check whether it may run. Running the command validates all properties
 * through their data annotation attributes: the new password goes to the injected password
 * validator, and the confirmation must equal it. Only then is the auth service called. A service
 * error is shown through PasswordChangeError, while success clears the form and shows a snackbar.
 */
using System.ComponentModel.DataAnnotations;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorbeTo.Core.Authentication.Abstractions;
using NorbeTo.Core.Extensions;
using Wpf.Ui;

namespace NorbeTo.ViewModels.Account;

public partial class SecurityViewModel : ObservableValidator
{
    private readonly IPasswordValidator _passwordValidator;
    private readonly IAuthService _authService;
    private readonly ISnackbarService _snackbarService;

    /// <summary>
    /// Initializes a new instance of the <see cref="SecurityViewModel"/> class.
    /// </summary>
    /// <param name="passwordValidator">The password validator.</param>
    /// <param name="authService">The authentication service.</param>
    /// <param name="snackbarService">The snackbar service.</param>
    /// <exception cref="ArgumentNullException">
    /// passwordValidator
    /// or
    /// authService
    /// or
    /// snackbarService
    /// </exception>
    public SecurityViewModel(IPasswordValidator passwordValidator, IAuthService authService, ISnackbarService snackbarService)
    {
        _passwordValidator = passwordValidator ?? throw new ArgumentNullException(nameof(passwordValidator));
        _authService = authService ?? throw new ArgumentNullException(nameof(authService));
        _snackbarService = snackbarService ?? throw new ArgumentNullException(nameof(snackbarService));
    }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ChangePasswordCommand))]
    private string? _currentPassword;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ChangePasswordCommand))]
    [CustomValidation(typeof(SecurityViewModel), nameof(ValidatePassword))]
    private string? _newPassword;

    private string? _confirmPassword;

    /// <summary>
    /// This property is written by hand but still refreshes the command's CanExecute. Its Compare
    /// rule is checked when ValidateAllProperties runs.
    /// </summary>
    [Compare(nameof(NewPassword), ErrorMessage = "Passwords do not match")]
    public string? PasswordConfirm
    {
        get => _confirmPassword;
        set
        {
            if (SetProperty(ref _confirmPassword, value))
            {
                ChangePasswordCommand.NotifyCanExecuteChanged();
            }
        }
    }

    [ObservableProperty]
    private string? _passwordChangeError;

    [RelayCommand(CanExecute = nameof(CanChangePassword))]
    public async Task ChangePassword()
    {
        // All rules are checked here together. A rule error stops the call to the auth service and
        // shows through the validator's error state, not through PasswordChangeError.
        ValidateAllProperties();
        if (HasErrors)
        {
            return;
        }

        var result = await _authService.ChangePassword(CurrentPassword!, NewPassword!, PasswordConfirm!);
        if (!result.Succeeded)
        {
            PasswordChangeError = result.Error!;
            return;
        }

        ClearChangePasswordFields();
        _snackbarService.Success("Success", "Your password has been changed successfully");
    }

    /// <summary>
    /// Only checks that all three fields are non-empty. Password strength and matching are left to
    /// validation inside ChangePassword.
    /// </summary>
    public bool CanChangePassword()
    {
        return !string.IsNullOrEmpty(CurrentPassword) &&
               !string.IsNullOrEmpty(NewPassword) &&
               !string.IsNullOrEmpty(PasswordConfirm);
    }

    public static ValidationResult? ValidatePassword(string? password, ValidationContext context)
    {
        // The validation attribute calls this static method, so the instance and its injected
        // validator are reached through the context's object instance.
        var model = (SecurityViewModel)context.ObjectInstance;
        var result = model._passwordValidator.Validate(password);

        return result.Succeeded
            ? ValidationResult.Success
            : new(result.Error!);
    }

    private void ClearChangePasswordFields()
    {
        // Setting the fields to null makes CanChangePassword false, so the command stays disabled
        // until the form is filled in again.
        CurrentPassword = null;
        NewPassword = null;
        PasswordConfirm = null;
        PasswordChangeError = null;
    }
}
