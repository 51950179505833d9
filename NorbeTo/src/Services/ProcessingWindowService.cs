using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Media;
using NorbeTo.Core.Services;
using NorbeTo.ViewModels;
using NorbeTo.Views.Windows;
using Wpf.Ui.Controls;

namespace NorbeTo.Services;

/// <summary>
/// Runs work behind the shared modal <see cref="ProcessingWindow"/>.
/// </summary>
public sealed class ProcessingWindowService : IProcessingWindowService
{
    private readonly IWindowService _windowService;
    /// <summary>
    /// Only one job runs at a time, because every call shares the one modal window.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ProcessingWindowService(IWindowService windowService)
    {
        _windowService = windowService;
    }

    /// <summary>
    /// Shows a <see cref="ProcessingWindow"/> parented to the window requesting the work, runs
    /// <paramref name="action"/> off the UI thread, and closes the window afterwards (also on
    /// failure, which is rethrown to the caller).
    /// </summary>
    /// <param name="options">Window content.</param>
    /// <param name="action">Work; receives the progress reporter (marshalled to the UI thread).</param>
    /// <param name="cancellationToken">
    /// Optional token; cancelling it aborts the action and closes the window. The window also
    /// exposes a Cancel button when <see cref="ProcessingWindowOptions.CanCancel"/> is true.
    /// </param>
    /// <returns><c>true</c> when the work completed; <c>false</c> when cancelled.</returns>
    /// <exception cref="Exception">Rethrows whatever the work threw (e.g. <see cref="IOException"/>).</exception>
    public async Task<bool> RunAsync(
        ProcessingWindowOptions options,
        Func<IProcessingProgressReporter, CancellationToken, Task> action,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(action);

        // Stays on the calling context so the gate is taken and released around the dispatcher
        // call.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(true);

        try
        {
            // ShowDialog must run on the UI thread; it blocks inside this delegate until the job
            // closes the window.
            return await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // A consumer that cancelled between acquiring the gate and running must not
                // open the shared window at all.
                cancellationToken.ThrowIfCancellationRequested();

                // Linked so both the caller's token and the window's Cancel button stop the
                // action; disposed once the dialog returns.
                var cancellation =
                    CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

                try
                {
                    var vm = new ProcessingWindowViewModel(options);
                    var window = new ProcessingWindow(vm, cancellation);

                    Window? owner = _windowService.CurrentWindow ?? Application.Current.MainWindow;
                    // A hidden owner would hide the dialog or fail to parent it, so the window is
                    // then left unowned.
                    if (owner?.IsVisible == true)
                    {
                        window.Owner = owner;
                    }

                    // Dim the workspace while the job runs; a modal dialog cannot cover its own
                    // Owner, so the main window is dimmed explicitly and the flag restored when
                    // the job ends.
                    MainWindow? mainWindow = owner as MainWindow;
                    // Saved so a nested job does not clear an overlay an outer job turned on.
                    bool wasOverlayVisible = mainWindow?.ViewModel.IsModalOverlayVisible == true;

                    Exception? failure = null;
                    bool completed = false;

                    // Posted asynchronously so background progress never blocks on the UI; updates
                    // arriving after finish or cancel are dropped.
                    var reporter = new Reporter(update => window.Dispatcher.BeginInvoke(() =>
                    {
                        if (!window.IsFinished && !cancellation.IsCancellationRequested)
                        {
                            update(vm);
                        }
                    }), options.Subtitle);

                    window.ContentRendered += async (_, _) =>
                    {
                        // ContentRendered can fire more than once; the flag keeps the action from
                        // starting twice.
                        if (window.HasStarted)
                        {
                            return;
                        }

                        window.HasStarted = true;

                        try
                        {
                            await Task.Run(() => action(reporter, cancellation.Token), cancellation.Token)
                                .ConfigureAwait(true);
                            // A job that returns normally after cancel was requested still counts
                            // as cancelled.
                            completed = !cancellation.IsCancellationRequested;
                        }
                        catch (OperationCanceledException)
                            when (cancellation.IsCancellationRequested)
                        {
                            completed = false;
                        }
                        catch (Exception ex)
                        {
                            failure = ex;
                        }
                        finally
                        {
                            // Set before Close so late queued progress updates are ignored.
                            window.IsFinished = true;
                            window.Close();
                        }
                    };

                    try
                    {
                        if (mainWindow is not null)
                        {
                            mainWindow.ViewModel.IsModalOverlayVisible = true;
                        }

                        window.ShowDialog();
                    }
                    finally
                    {
                        if (mainWindow is not null)
                        {
                            // Restored in finally so a failing ShowDialog does not leave the
                            // workspace dimmed.
                            mainWindow.ViewModel.IsModalOverlayVisible = wasOverlayVisible;
                        }
                    }

                    if (failure is not null)
                    {
                        // Rethrown after the dialog has closed, keeping the original stack trace.
                        ExceptionDispatchInfo.Capture(failure).Throw();
                    }

                    return completed;
                }
                finally
                {
                    cancellation.Dispose();
                }
            });
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Marshals progress updates to the processing window; applies them only while the window
    /// is still visible and its owner has not cancelled the operation.
    /// </summary>
    private sealed class Reporter : IProcessingProgressReporter
    {
        private readonly Action<Action<ProcessingWindowViewModel>> _post;
        private readonly string _subtitle;

        public Reporter(Action<Action<ProcessingWindowViewModel>> post, string subtitle)
        {
            _post = post;
            _subtitle = subtitle;
        }

        public void Report(ProcessingProgress value)
        {
            _post(vm => vm.Report(value));
        }

        public void Message(string message)
        {
            _post(vm => vm.Subtitle = message);
        }
        
        public void Details(string details)
        {
            _post(vm => vm.DetailsText = details ?? string.Empty);
        }

        public void Indeterminate()
        {
            _post(vm => vm.SetPercentage(null));
        }

        public void Progress(double value01)
        {
            _post(vm => vm.SetPercentage(value01 * 100d));
        }

        public void Report(DownloadProgress value)
        {
            // While processing no byte footer is shown; with an unknown or zero total only the
            // received amount is shown, e.g. 1536 bytes as "1.5 KB downloaded".
            string? footer = value.IsProcessing
                ? null
                : value.TotalBytes is { } total and > 0
                    ? $"{FormatBytes(value.BytesReceived)} / {FormatBytes(total)}"
                    : $"{FormatBytes(value.BytesReceived)} downloaded";

            Report(new ProcessingProgress(
                value.Percentage,
                value.Status ?? _subtitle,
                footer));
        }

        private static string FormatBytes(long bytes)
        {
            const double oneGb = 1024d * 1024d * 1024d;
            const double oneMb = 1024d * 1024d;
            const double oneKb = 1024d;

            // Binary units, e.g. 5,242,880 bytes gives "5.0 MB".
            return bytes switch
            {
                >= (long)oneGb => $"{bytes / oneGb:0.0} GB",
                >= (long)oneMb => $"{bytes / oneMb:0.0} MB",
                >= (long)oneKb => $"{bytes / oneKb:0.0} KB",
                _ => $"{bytes} B",
            };
        }
    }
}

/// <summary>
/// Content of the shared modal <see cref="ProcessingWindow"/>.
/// </summary>
/// <param name="Title">Headline, e.g. "Installing Ollama".</param>
/// <param name="Subtitle">What is happening; the progress label.</param>
/// <param name="Image">Optional owner logo/artwork (vector or raster); shown instead of <see cref="Icon"/>.</param>
/// <param name="ImageUri">Optional pack URI of the artwork.</param>
/// <param name="ImageStretch">How <see cref="Image"/> fills its header slot.</param>
/// <param name="Icon">Fallback header mark when no <see cref="Image"/> is supplied.</param>
/// <param name="InfoIcon">Supporting-points icon.</param>
/// <param name="InfoTitle">Supporting-points heading.</param>
/// <param name="InfoDetails">Supporting-points body (multi-line).</param>
public sealed record ProcessingWindowOptions
{
    public string Title { get; init; } = "Processing";

    public string Subtitle { get; init; } = "Please wait…";

    /// <summary>Optional owner logo/artwork; showcased in the header instead of <see cref="Icon"/>.</summary>
    public ImageSource? Image { get; init; }

    public string? ImageUri { get; init; }

    /// <summary>How <see cref="Image"/> fills its header slot; defaults to uniform.</summary>
    public Stretch ImageStretch { get; init; } = Stretch.Uniform;

    public SymbolRegular Icon { get; init; } = SymbolRegular.ArrowDownloadMultiple24;

    public SymbolRegular InfoIcon { get; init; } = SymbolRegular.Info24;

    public string InfoTitle { get; init; } = "Operation";

    public string? InfoDetails { get; init; }

    /// <summary>
    /// Whether the window shows a Cancel button; defaults to <c>true</c>.
    /// </summary>
    public bool CanCancel { get; init; } = true;
}
