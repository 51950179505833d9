/*
 * Builds derived preview files for clip media in the background, one at a time, and maps each
 * original path to its finished preview. Prepare queues media that the service says needs a
 * preview, at most once per path, and starts the drain loop if none is running. Suspend and
 * Dispose cancel the running loop.
 */
using NorbeTo.Core.Media.Video.Editing;

namespace NorbeTo.UserControls.VideoEditor;

internal sealed class VideoEditorPreviewCache : IDisposable
{
    private readonly IVideoEditorPreviewService _service;
    private readonly Dictionary<string, string> _ready = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _requested = new(StringComparer.OrdinalIgnoreCase);
    private readonly Queue<VideoEditorMedia> _queue = new();
    private CancellationTokenSource? _operation;
    private bool _disposed;

    public VideoEditorPreviewCache(IVideoEditorPreviewService service) => _service = service;

    public event EventHandler<string>? Ready;
    public event EventHandler<string>? StatusChanged;

    /// <summary>
    /// With no finished preview, the original file path is returned, so playback never waits on
    /// preparation.
    /// </summary>
    public string SourceFor(VideoEditorClip clip) => _ready.GetValueOrDefault(clip.Media.FilePath, clip.Media.FilePath);

    public void Prepare(IEnumerable<VideoEditorClip> clips)
    {
        if (_disposed) return;
        foreach (VideoEditorClip clip in clips)
            if (_service.RequiresPreview(clip.Media) && _requested.Add(clip.Media.FilePath))
                _queue.Enqueue(clip.Media);
        // A non-null _operation marks a running loop, so later calls only enqueue and the loop
        // picks the new items up.
        if (_operation is null && _queue.Count > 0) _ = DrainAsync();
    }

    private async Task DrainAsync()
    {
        using var operation = new CancellationTokenSource();
        _operation = operation;
        try
        {
            while (_queue.TryDequeue(out VideoEditorMedia? media))
            {
                operation.Token.ThrowIfCancellationRequested();
                StatusChanged?.Invoke(this, "Preparing smooth preview…");
                bool reporting = true;
                Progress<double> progress = new(value =>
                {
                    // The progress callback can still fire after this item ends or a newer loop
                    // starts, so stale reports are dropped here.
                    if (reporting && !_disposed && ReferenceEquals(_operation, operation) && !operation.IsCancellationRequested)
                        StatusChanged?.Invoke(this, $"Preparing smooth preview… {value:0}%");
                });
                try
                {
                    string preview = await _service.PreparePreviewAsync(media, progress, operation.Token);
                    // A preview that completes after cancellation or disposal is not recorded.
                    if (_disposed || operation.IsCancellationRequested) return;
                    _ready[media.FilePath] = preview;
                    Ready?.Invoke(this, media.FilePath);
                }
                catch (OperationCanceledException) when (operation.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception)
                {
                    // The editor remains usable with original media if a derived preview cannot be made.
                }
                finally
                {
                    reporting = false;
                }
            }
        }
        catch (OperationCanceledException) when (operation.IsCancellationRequested)
        {
        }
        finally
        {
            _operation = null;
            if (!_disposed)
            {
                StatusChanged?.Invoke(this, "");
                // Items queued by Prepare while a cancelled loop was still unwinding are handled
                // by starting a new loop.
                if (_queue.Count > 0) _ = DrainAsync();
            }
        }
    }

    public void Suspend()
    {
        _queue.Clear();
        _requested.Clear();
        // Finished paths stay marked as requested and are not rebuilt, while queued or in-flight
        // items can be requested again.
        foreach (string path in _ready.Keys) _requested.Add(path);
        _operation?.Cancel();
    }

    public void Dispose()
    {
        _disposed = true;
        _operation?.Cancel();
        _queue.Clear();
    }
}
