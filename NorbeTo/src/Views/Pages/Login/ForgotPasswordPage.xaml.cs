/*
 * Hosts the forgot-password form as a user control whose bindings resolve against the injected
 * view model.
 */
using System.Windows.Controls;
using NorbeTo.ViewModels.Login;

namespace NorbeTo.Views.Pages.Login;

public partial class ForgotPasswordPage : UserControl
{
    public ForgotPasswordPage(ForgotPasswordViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
    }

    public ForgotPasswordViewModel ViewModel { get; }
}
