using NorbeTo.ViewModels.Contact;
using Wpf.Ui.Abstractions.Controls;

namespace NorbeTo.Views.Pages;

/// <summary>
/// Contact: the support ticket form, e-mail addresses, community and help center.
/// </summary>
public partial class ContactPage : INavigableView<ContactViewModel>
{
    public ContactPage(ContactViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
    }

    public ContactViewModel ViewModel { get; }
}
