using NorbeTo.Core.Services;
using NorbeTo.UserControls.VideoEditor;
using System;
using System.Threading;
using System.Threading.Tasks;
using Wpf.Ui.Controls;

namespace NorbeTo.Services.Video;

/// <summary>
/// Shows the render progress window and turns percent values from the export into its progress bar.
/// </summary>
public sealed class VideoEditorExportPresenter : IVideoEditorExportPresenter
{
    private readonly IProcessingWindowService _processing;

    public VideoEditorExportPresenter(IProcessingWindowService processing)
    {
        _processing = processing;
    }

    public Task<bool> RunAsync(
        Func<IProgress<double>, CancellationToken, Task> export,
        CancellationToken cancellationToken)
    {
        return _processing.RunAsync(
            new ProcessingWindowOptions
            {
                Title = "Rendering video",
                Subtitle = "Preparing video render…",
                InfoTitle = "Video editor",
                InfoDetails = "Render to node editor",
                Icon = SymbolRegular.Image20,
                InfoIcon = SymbolRegular.Video20,
                CanCancel = true,
            },
            async (reporter, token) =>
            {
                // Starts indeterminate until the export reports its first percentage.
                reporter.Indeterminate();
                await export(new ExportProgress(reporter), token);
            },
            cancellationToken);
    }

    private sealed class ExportProgress : IProgress<double>
    {
        private readonly IProcessingProgressReporter _reporter;

        public ExportProgress(IProcessingProgressReporter reporter)
        {
            _reporter = reporter;
        }

        public void Report(double value)
        {
            _reporter.Message($"Rendering video… {value:0}%");
            // Export reports 0–100; the reporter takes 0–1, so 45 becomes 0.45, and values outside
            // are clamped.
            _reporter.Progress(Math.Clamp(value / 100.0, 0.0, 1.0));
        }
    }
}
