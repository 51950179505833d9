using System.Windows.Controls;
using NorbeTo.ViewModels;

namespace NorbeTo.Views.Pages.Login;

/// <summary>
/// The e-mail confirmation step; the page navigation hands the view model its Params through the
/// DataContext.
/// </summary>
public partial class ConfirmEmailPage : UserControl
{
    public ConfirmEmailPage(ConfirmEmailViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
    }

    public ConfirmEmailViewModel ViewModel { get; }
}
