/*
 * Exposes the injected login and confirm-email page view models as observable properties, so one
 * window can bind each page to its own view model.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace NorbeTo.ViewModels.Login
{
    public partial class LoginWindowViewModel: ObservableObject
    {
        [ObservableProperty] private LoginViewModel _loginPageViewModel; 
        [ObservableProperty] private ConfirmEmailViewModel _confirmEmailPageViewModel;

        public LoginWindowViewModel(ConfirmEmailViewModel confirmEmailPageViewModel, LoginViewModel loginPageViewModel)
        {
            _confirmEmailPageViewModel = confirmEmailPageViewModel;
            _loginPageViewModel = loginPageViewModel;
        }
    }
}
