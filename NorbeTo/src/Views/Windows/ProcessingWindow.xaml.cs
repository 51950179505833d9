/*
 * Shows progress for a long-running operation and turns the Cancel button, or any attempt to close
 * the window, into one cancellation request on the shared token source. The window stays open
 * until the caller sets IsFinished.
 */
using System.Threading;
using System.Windows;
using NorbeTo.ViewModels;
using Wpf.Ui.Controls;

namespace NorbeTo.Views.Windows;

public partial class ProcessingWindow
{
    private readonly ProcessingWindowViewModel _viewModel;
    private readonly CancellationTokenSource _cancellation;

    internal bool IsFinished { get; set; }
    internal bool HasStarted { get; set; }

    public ProcessingWindow(ProcessingWindowViewModel viewModel, CancellationTokenSource cancellation)
    {
        _viewModel = viewModel;
        _cancellation = cancellation;
        DataContext = viewModel;

        InitializeComponent();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Until IsFinished is set, a close attempt is refused and becomes a cancel request
        // instead.
        if (!IsFinished)
        {
            e.Cancel = true;
            CancelProcessing();
        }

        base.OnClosing(e);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        CancelProcessing();
    }

    private void CancelProcessing()
    {
        // CanCancel works as a one-shot guard, so repeated clicks or close attempts cancel the
        // token only once.
        if (!_viewModel.CanCancel)
        {
            return;
        }

        _viewModel.CanCancel = false;
        _viewModel.Subtitle = "Cancelling…";
        _cancellation.Cancel();
    }
}
