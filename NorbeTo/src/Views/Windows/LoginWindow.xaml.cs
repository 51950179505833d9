/*
 * Hosts the login and email-confirmation pages in one content area. The page navigation service
 * switches between them. The window is its own data context, so the XAML binds through its login
 * model, confirmation model and sign-out notice. The constructor hands the window's snackbar
 * presenter and content area to the shared services, so the navigation methods work only after
 * construction.
 */
using Microsoft.Extensions.DependencyInjection;
using NorbeTo.Core;
using NorbeTo.Services;
using NorbeTo.Services.SignOut;
using NorbeTo.ViewModels;
using NorbeTo.Views.Pages.Login;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace NorbeTo.Views.Windows;


public partial class LoginWindow : FluentWindow, IAppWindow
{
    private readonly ICustomPageNavigation _pageNavigation;

    public LoginViewModel LoginViewModel { get; }

    public SignOutNotice SignOutNotice { get; }

    public ConfirmEmailViewModel ConfirmEmailViewModel { get; }

    public IServiceScope? ServiceScope { get; set; }

    public LoginWindow(
       LoginViewModel loginViewModel,
       ConfirmEmailViewModel confirmEmailViewModel,
       ISnackbarService snackbarService,
       ICustomPageNavigation pageNavigation,
       SignOutNotice signOutNotice)
    {
        _pageNavigation = pageNavigation;
        SignOutNotice = signOutNotice;
        LoginViewModel = loginViewModel;
        ConfirmEmailViewModel = confirmEmailViewModel;

        // Binding to the window, not to one view model, lets both pages and the notice share a
        // single context.
        DataContext = this;

        InitializeComponent();

        // These named elements exist only after InitializeComponent, so the services are wired up
        // after it.
        snackbarService.SetSnackbarPresenter(SnackbarPresenter);
        _pageNavigation.SetContentArea(ContentArea);
    }

    public void NavigateToLogin()
    {
        // Pages are shown inside the content area registered in the constructor.
        _pageNavigation.Navigate(typeof(LoginPage));
    }

    public void NavigateToEmailConfirmation()
    {
        _pageNavigation.Navigate(typeof(ConfirmEmailPage));
    }

    public void ShowWindow()
    {
        Show();
    }

    public void CloseWindow()
    {
        Close();
    }
}
