using Wpf.Ui.Abstractions.Controls;

namespace NorbeTo.Views.Pages.Account;

using NorbeTo.ViewModels.Account;

public partial class SecurityPage : INavigableView<SecurityViewModel>
{
    public SecurityPage(SecurityViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;

        InitializeComponent();
    }

    public SecurityViewModel ViewModel { get; }
}
