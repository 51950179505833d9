using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace NorbeTo.Views.Pages.History;

using NorbeTo.ViewModels.History;
using Wpf.Ui.Abstractions.Controls;

public partial class HistoryPage : INavigableView<HistoryViewModel>
{
    public HistoryPage(HistoryViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;

        InitializeComponent();

        Loaded += HistoryPage_Loaded;
        Unloaded += HistoryPage_Unloaded;
    }

    /// <summary>
    /// This runs on every Loaded event, so the view model decides whether the data is fetched
    /// again.
    /// </summary>
    private async void HistoryPage_Loaded(object sender, RoutedEventArgs e)
    {
        await ViewModel.LoadIfNeeded();
    }

    private void HistoryPage_Unloaded(object sender, RoutedEventArgs e)
    {
        // Unloaded can fire on navigation away, and Loaded fires again on return, so these two
        // calls may pair up many times.
        ViewModel.OnPageUnloaded();
    }

    public HistoryViewModel ViewModel { get; }

    private void ListBoxItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var listBoxItem = sender as ListBoxItem;

        DependencyObject originalSource = e.OriginalSource as DependencyObject;

        // Check if the original source is a button or part of a button
        for (DependencyObject current = originalSource; current != null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is Button)
            {
                // If it's a button, return without processing the event
                return;
            }
        }

        // The click was not on any button, so run the item command
        // when the ViewModel has one and listBoxItem has content
        if (ViewModel?.ItemClickCommand != null && listBoxItem?.Content != null)
        {
            // The item's Content is its bound data item, and that is what the command receives.
            ViewModel.ItemClickCommand.Execute(listBoxItem.Content);
        }
    }
}
