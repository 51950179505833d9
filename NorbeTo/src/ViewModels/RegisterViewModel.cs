/*
 * Runs a registration form whose email, password and confirmation setters refresh whether the
 * register command can run. Running the command clears any earlier error, validates all three
 * fields, then asks the auth service to register. Success navigates to email confirmation with the
 * returned resend token; failure shows the service's error message.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorbeTo.Core;
using NorbeTo.Core.Authentication.Abstractions;
using NorbeTo.Core.Authentication.Models;
using NorbeTo.Core.Services;
using System.ComponentModel.DataAnnotations;

namespace NorbeTo.ViewModels;

public partial class RegisterViewModel : ObservableValidator
{
	private bool _isInitialized;
	private readonly IAuthService _authService;
	private readonly IPasswordValidator _passwordValidator;
	private readonly IWindowService _windowService;

	[ObservableProperty, NotifyCanExecuteChangedFor(nameof(RegisterCommand)), EmailAddress(ErrorMessage = "Invalid email address")] string _email;
	[ObservableProperty, NotifyCanExecuteChangedFor(nameof(RegisterCommand)), CustomValidation(typeof(RegisterViewModel), nameof(ValidatePassword))] string _password;
	string _passwordConfirm;
	[ObservableProperty] string _error;
	[ObservableProperty] bool _isRegistrationFailed;

	public RegisterViewModel(IAuthService authService, IPasswordValidator passwordValidator, IWindowService windowService)
	{
		_authService = authService ?? throw new ArgumentNullException(nameof(authService));
		_passwordValidator = passwordValidator ?? throw new ArgumentNullException(nameof(passwordValidator));
		_windowService = windowService ?? throw new ArgumentNullException(nameof(windowService));
	}

	[Compare(nameof(Password), ErrorMessage = "Passwords do not match")]
	public string PasswordConfirm
	{
		get => _passwordConfirm;
		// Refreshes the command only when the value actually changed; this setter does not
		// validate, so the match is checked in Register.
		set { if (SetProperty(ref _passwordConfirm, value)) { RegisterCommand.NotifyCanExecuteChanged(); } }
	}

	[RelayCommand(CanExecute = nameof(CanRegisterExecute))]
	public async Task Register()
	{
		// Clears the previous attempt's failure so an old message does not stay on screen.
		ClearError();

		ValidateAllProperties();
		// Any error from the email, password or confirmation check stops the attempt before the
		// service call.
		if (HasErrors)
		{
			return;
		}

		var result = await _authService.Register(Email, Password, PasswordConfirm);
		if (!result.Succeeded)
		{
			IsRegistrationFailed = true;
			Error = result.Error;
			return;
		}

		_windowService.RedirectToEmailConfirmation(Email, result.Value.CodeResendToken);
	}

	/// <summary>
	/// Only checks that the fields are filled; format and password rules are enforced inside
	/// Register.
	/// </summary>
	public bool CanRegisterExecute() => !string.IsNullOrEmpty(Email) && !string.IsNullOrEmpty(Password) && !string.IsNullOrEmpty(PasswordConfirm);

	[RelayCommand]
	public void OpenLoginWindow() => _windowService.RedirectToLogin();

	private void ClearError()
	{
		IsRegistrationFailed = false;
		Error = string.Empty;
	}

	public static ValidationResult? ValidatePassword(string password, ValidationContext context)
	{
		// Static validators get no instance, so the view model is taken from the context to reach
		// its injected password validator.
		var viewModel = (RegisterViewModel)context.ObjectInstance;

		var passwordValidationResult = viewModel._passwordValidator.Validate(password);
		if (!passwordValidationResult.Succeeded)
		{
			return new(passwordValidationResult.Error);
		}

		return ValidationResult.Success;
	}
}
