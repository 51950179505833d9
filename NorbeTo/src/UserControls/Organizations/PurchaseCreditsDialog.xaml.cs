/*
 * Shows the credit-purchase dialog. It loads its view model asynchronously each time it opens, and
 * closes with the primary result as soon as the view model reports a pack selection.
 */
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace NorbeTo.UserControls.Organizations;

public partial class PurchaseCreditsDialog : ContentDialog
{
    public PurchaseCreditsDialog(PurchaseCreditsDialogViewModel viewModel, ContentPresenter contentDialogHost) : base(
        contentDialogHost)
    {
        ViewModel = viewModel;
        DataContext = ViewModel;

        InitializeComponent();

        Opened += OnOpened;

        ViewModel.OnPackSelected = () => { Hide(ContentDialogResult.Primary); };
    }

    /// <summary>
    /// Builds its own view model from a null argument and binds it; neither the open-time load nor
    /// the pack-selection callback is attached.
    /// </summary>
    public PurchaseCreditsDialog()
    {
        ViewModel = new PurchaseCreditsDialogViewModel(null);
        DataContext = ViewModel;
    }

    public PurchaseCreditsDialogViewModel ViewModel { get; }

    private async void OnOpened(ContentDialog sender, RoutedEventArgs args)
    {
        await ViewModel.Load();
    }
}
