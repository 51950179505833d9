/*
 * Backing state for the progress window: title, message, progress display and a cancel command
 * tied to a CancellationTokenSource. Start creates a fresh token and resets the display. The
 * Report methods update the bound properties, and Cancel signals the token without closing the
 * window.
 */
using System.Threading;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace NorbeTo.ViewModels;

public partial class ProgressWindowViewModel : ObservableObject
{
    [ObservableProperty] private string _titleText = "Working...";
    [ObservableProperty] private string _messageText = "Please wait...";

    [ObservableProperty] private bool _isIndeterminate = true;
    [ObservableProperty] private double _progressValue = 0.0; // 0..100

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CancelCommand))]
    private bool _canCancel = true;

    private CancellationTokenSource? _cts;

    /// <summary>
    /// Before Start has run, this returns CancellationToken.None, which is never cancelled.
    /// </summary>
    public CancellationToken CancellationToken => _cts?.Token ?? CancellationToken.None;

    public void Start(string? title, string? message, bool canCancel)
    {
        // Disposing the previous source lets the same instance be started again.
        _cts?.Dispose();
        _cts = new CancellationTokenSource();

        TitleText = string.IsNullOrWhiteSpace(title) ? "Working..." : title!;
        MessageText = string.IsNullOrWhiteSpace(message) ? "Please wait..." : message!;
        CanCancel = canCancel;

        IsIndeterminate = true;
        ProgressValue = 0.0;
    }

    public void ReportMessage(string message)
    {
        if (!string.IsNullOrWhiteSpace(message))
            MessageText = message;
    }

    public void ReportIndeterminate()
    {
        IsIndeterminate = true;
    }

    /// <summary>
    /// value01: 0.0..1.0
    /// </summary>
    public void ReportProgress(double value01)
    {
        IsIndeterminate = false;
        // For example, 1.4 is clamped to 1 and shown as 100, while 0.25 is shown as 25.
        if (value01 < 0) value01 = 0;
        if (value01 > 1) value01 = 1;
        ProgressValue = value01 * 100.0;
    }

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void Cancel(Window window)
    {
        if (_cts is null)
        {
            // Fallback: close window if something is off
            window.Close();
            return;
        }

        if (_cts.IsCancellationRequested) return;

        // Clearing CanCancel also disables CancelCommand through NotifyCanExecuteChangedFor, so
        // repeat clicks do nothing.
        CanCancel = false;
        MessageText = "Cancelling...";

        _cts.Cancel();
        // Do NOT close here; service will close when action finishes.
    }
}
