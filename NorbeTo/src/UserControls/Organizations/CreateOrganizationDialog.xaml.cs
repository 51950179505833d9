/*
 * Wraps the create-organization form in a dialog bound to the no-organization view model, and
 * clears its create state each time the dialog opens.
 */
using System.Windows;
using System.Windows.Controls;
using NorbeTo.ViewModels.Organizations;
using Wpf.Ui.Controls;

namespace NorbeTo.UserControls.Organizations;

public partial class CreateOrganizationDialog : ContentDialog
{
    public CreateOrganizationDialog(NoOrganizationViewModel viewModel, ContentPresenter contentDialogHost) : base(
        contentDialogHost)
    {
        ViewModel = viewModel;
        DataContext = ViewModel;

        InitializeComponent();

        Opened += CreateOrganizationDialog_Opened;
    }

    public NoOrganizationViewModel ViewModel { get; }

    private void CreateOrganizationDialog_Opened(ContentDialog sender, RoutedEventArgs args)
    {
        ViewModel.ClearCreateOrganizationState();
    }

    protected override async void OnButtonClick(ContentDialogButton button)
    {
        if (button == ContentDialogButton.Close)
        {
            // Close button clicked - just close the dialog
            base.OnButtonClick(button);
            return;
        }

        // Because this handler is async void, the dialog stays open while creation is awaited. A
        // false result leaves it open with the entered data.
        if (await ViewModel.CreateOrganization()) base.OnButtonClick(button);
    }
}
