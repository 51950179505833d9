/*
 * Hosts the credit adjustment dialog over its view model and resets that view model on every open.
 * The primary button defers to the view model's confirm callback and closes only when the callback
 * returns true. The amount box filters keystrokes so that only digit input keeping the value at or
 * below 100,000 gets through.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Wpf.Ui.Controls;

namespace NorbeTo.UserControls.Organizations;

public partial class ManageCreditsDialog : ContentDialog
{
    public ManageCreditsDialog(ManageCreditsDialogViewModel viewModel, ContentPresenter contentDialogHost) : base(contentDialogHost)
    {
        ViewModel = viewModel;
        DataContext = ViewModel;

        InitializeComponent();

        Opened += OnOpened;
    }

    public ManageCreditsDialogViewModel ViewModel { get; }

    private void OnOpened(ContentDialog sender, RoutedEventArgs args)
    {
        ViewModel.ClearState();
    }

    protected override async void OnButtonClick(ContentDialogButton button)
    {
        if (button == ContentDialogButton.Close)
        {
            // Close button clicked - just close the dialog
            base.OnButtonClick(button);
            return;
        }

        // Primary button clicked - try to execute the confirm action
        if (ViewModel.CanConfirm && ViewModel.OnConfirm != null)
            if (await ViewModel.OnConfirm(ViewModel))
                base.OnButtonClick(button);
    }
    
    private void AmountTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Allow only digits (0-9)
        if (!Regex.IsMatch(e.Text, @"^\d+$"))
        {
            e.Handled = true;
            return;
        }

        // Check if current text + new input would exceed 100,000
        var textBox = sender as System.Windows.Controls.TextBox;
        if (textBox != null)
        {
            // The candidate text inserts the keystroke at the caret, e.g. "1000" with the caret
            // after "1" plus "5" gives "15000". Anything over 100,000, such as "10000" followed by
            // "1", is rejected by marking the event handled.
            var newText = textBox.Text.Insert(textBox.CaretIndex, e.Text);
            if (decimal.TryParse(newText, out decimal value) && value > 100000)
            {
                e.Handled = true;
                return;
            }
        }
    }
}
