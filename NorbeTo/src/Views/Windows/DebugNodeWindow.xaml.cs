/*
 * Shows a node's debug view model in its own window. The buttons forward to that model: save asks
 * it to apply the edits, and copy puts its debug text on the clipboard.
 */
using NodeEditor.Wpf.Debugging;
using System.Windows;
using Wpf.Ui.Controls;

namespace NorbeTo.Views.Windows;


/// <summary>
/// Interaction logic for DebugNodeWindow.xaml
/// </summary>
public partial class DebugNodeWindow
{
    public NodeDebugViewModel ViewModel { get; }

    public DebugNodeWindow(NodeDebugViewModel viewModel)
    {
        // A null model is rejected here, before it becomes the DataContext.
        ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));

        DataContext = ViewModel;
        InitializeComponent();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.TryApply();
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(ViewModel.DebugInfo);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
