/*
 * Hosts the registration form as a Fluent window, binding against itself and copying both password
 * boxes into the view model on every change, since WPF does not data-bind PasswordBox.Password.
 */
using NorbeTo.Core;
using NorbeTo.ViewModels;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace NorbeTo.Views.Windows;

public partial class RegisterWindow : FluentWindow, IAppWindow
{
    [ViewModel]
    public RegisterViewModel ViewModel { get; }
    public Microsoft.Extensions.DependencyInjection.IServiceScope ServiceScope { get; set; }

    public RegisterWindow(RegisterViewModel viewModel)
    {
        // Assigned before InitializeComponent so bindings through ViewModel find a value as the
        // XAML loads.
        ViewModel = viewModel;
        // Bindings here resolve against the window itself, so XAML paths go through ViewModel.
        DataContext = this;
        InitializeComponent();
    }

    /// <summary>
    /// The cast assumes the handler is only wired to a PasswordBox.
    /// </summary>
    private void Password_PasswordChanged(object sender, RoutedEventArgs e)
        => ViewModel.Password = ((PasswordBox)sender).Password;

    /// <summary>
    /// Kept separate from Password so the view model can compare the two.
    /// </summary>
    private void PasswordConfirm_PasswordChanged(object sender, RoutedEventArgs e)
        => ViewModel.PasswordConfirm = ((PasswordBox)sender).Password;
}
