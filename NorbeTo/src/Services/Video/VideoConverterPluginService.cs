using NorbeTo.Core.Media.Video.Ffmpeg.Installation;
using NorbeTo.Core.Services;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace NorbeTo.Services.Video;

/// <summary>
/// Checks for the converter tools and, with the user's consent, downloads them behind a progress
/// window.
/// </summary>
public sealed class VideoConverterPluginService : IVideoConverterPluginService
{
    private readonly IFfmpegToolsProvider _toolsProvider;
    private readonly IContentDialogManager _dialogManager;
    private readonly IProcessingWindowService _processingWindowService;
    /// <summary>
    /// Serialises callers so two concurrent requests cannot both prompt and download; the second
    /// sees the finished install.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public VideoConverterPluginService(
        IFfmpegToolsProvider toolsProvider,
        IContentDialogManager dialogManager,
        IProcessingWindowService processingWindowService)
    {
        _toolsProvider = toolsProvider;
        _dialogManager = dialogManager;
        _processingWindowService = processingWindowService;
    }

    public async Task<bool> EnsureAvailableAsync(
        Action? onDownloadStarted = null,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Returns early without asking when the plugin is already installed.
            if (await _toolsProvider.IsAvailableAsync(cancellationToken))
                return true;

            // Anything but the primary button, including closing the dialog, counts as declining.
            if (await _dialogManager.ShowAsync(
                    DialogKey.ConfirmationWithIcon,
                    new ContentDialogManager.ConfirmationWithIconData(
                        "Video converter plugin",
                        "Video processing requires the Video Converter plugin. Download it now?",
                        Wpf.Ui.Controls.SymbolRegular.ArrowDownload24,
                        "Yes",
                        "No",
                        Wpf.Ui.Controls.ContentDialogButton.Close),
                    cancellationToken) != Wpf.Ui.Controls.ContentDialogResult.Primary)
                return false;

            cancellationToken.ThrowIfCancellationRequested();

            // The callback fires only once the user agrees and just before the download begins.
            onDownloadStarted?.Invoke();
            return await _processingWindowService.RunAsync(
                new ProcessingWindowOptions
                {
                    Title = "Video converter plugin",
                    Subtitle = "Downloading video converter…",
                    Icon = Wpf.Ui.Controls.SymbolRegular.Folder24,
                    ImageUri = "pack://application:,,,/NorbeTo;component/resource/images/downloading-banner.jpg",
                    InfoTitle = "Video converter package",
                    InfoDetails = "RalroVel • Windows x64",
                    CanCancel = false,
                },
                async (progress, ct) =>
                {
                    try
                    {
                        await _toolsProvider.DownloadAsync(progress, ct);
                        // Re-checks after download so a download that finished without producing
                        // usable tools is reported as a failure.
                        if (!await _toolsProvider.IsAvailableAsync(ct))
                            throw new InvalidOperationException("The Video Converter plugin could not be installed. Please try again.");
                    }
                    catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
                    {
                        throw new TimeoutException("Downloading the video converter timed out. Please try again.", ex);
                    }
                },
                cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

}
