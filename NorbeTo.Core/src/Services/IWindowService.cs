/*
 * Window navigation: replacing the current window or showing a single window of a type, optionally
 * as a dialog and with a view-model parameter. It also redirects to email confirmation, login or
 * the main window.
 */
using System.Windows;

namespace NorbeTo.Core.Services;

public interface IWindowService
{
    Window? CurrentWindow { get; }

    T ReplaceWindow<T>(object? viewModelParameter = null, bool showAsDialog = false) where T : Window, IAppWindow;

    void RedirectToEmailConfirmation(string email, string codeResendToken);

    void RedirectToLogin();

    void RedirectToMain(System.Type pageType);

    void RedirectToMain();

    T ShowSingleWindow<T>(bool showAsDialog = false) where T : Window, IAppWindow;

    T ShowSingleWindow<T>(object viewModelParameter, bool showAsDialog = false) where T : Window, IAppWindow;
}
