/*
 * Shows a progress window while a caller's action runs on a thread-pool thread, then closes it.
 * The window and view model are created on the UI dispatcher, and a Reporter wrapping that view
 * model is given to the action with the view model's cancellation token. Cancellation ends the run
 * normally. Any other exception is held until the window has been closed and is then rethrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using NorbeTo.Core.Services;
using NorbeTo.ViewModels;
using NorbeTo.Views.Windows;

namespace NorbeTo.Services;

public sealed class ProgressWindowService : IProgressWindowService
{
    private readonly IWindowService _windowService;

    public ProgressWindowService(IWindowService windowService)
    {
        _windowService = windowService ?? throw new ArgumentNullException(nameof(windowService));
    }

    public async Task RunAsync(
        string? title,
        string? initialMessage,
        Func<IProgressReporter, CancellationToken, Task> action,
        bool canCancel = true)
    {
        if (action is null) throw new ArgumentNullException(nameof(action));

        // Both are assigned inside the dispatcher callback; null! silences nullable warnings until
        // then.
        ProgressWindow window = null!;
        ProgressWindowViewModel vm = null!;
        Window? owner = null;

        // Dispatcher.Invoke is synchronous, so window and vm are set before the reporter is built.
        Application.Current.Dispatcher.Invoke(() =>
        {
            owner = Application.Current.MainWindow ?? _windowService.CurrentWindow;

            window = _windowService.ShowSingleWindow<ProgressWindow>();
            vm = window.ViewModel;

            vm.Start(title, initialMessage, canCancel);

            // Attach to the owner window
            if (owner is not null && window.Owner is null)
                window.Owner = owner;
        });

        var reporter = new Reporter(vm);

        Exception? actionException = null;

        try
        {
            // A pool thread keeps a long action from freezing the UI. Its exceptions are captured
            // rather than thrown so the window can close first.
            await Task.Run(async () =>
            {
                try
                {
                    await action(reporter, vm.CancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // Treat cancel as normal flow
                }
                catch (Exception ex)
                {
                    actionException = ex;
                }
            });
        }
        finally
        {
            // Ensure window closes on UI thread
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    // The IsVisible check skips a window that has already been closed, for example
                    // by the Cancel command's fallback.
                    if (window is not null && window.IsVisible)
                        window.Close();
                }
                catch
                {
                    // ignore close issues
                }
            });
        }

        // Rethrow failure from the action
        if (actionException is not null)
            throw actionException;
    }

    /// <summary>
    /// Each report is forwarded synchronously to the UI thread, so the action's thread waits until
    /// the view model has been updated.
    /// </summary>
    private sealed class Reporter : IProgressReporter
    {
        private readonly ProgressWindowViewModel _vm;

        public Reporter(ProgressWindowViewModel vm)
        {
            _vm = vm ?? throw new ArgumentNullException(nameof(vm));
        }

        public void Message(string message)
        {
            Application.Current.Dispatcher.Invoke(() => _vm.ReportMessage(message));
        }

        public void Indeterminate()
        {
            Application.Current.Dispatcher.Invoke(() => _vm.ReportIndeterminate());
        }

        public void Progress(double value01)
        {
            Application.Current.Dispatcher.Invoke(() => _vm.ReportProgress(value01));
        }
    }
}
