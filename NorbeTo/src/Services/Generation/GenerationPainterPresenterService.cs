/*
 * Routes generation results to painter layers, which register their callbacks by layer id. A
 * result that arrives before its layer registers, or that the layer's callback rejects, is kept as
 * pending and replayed when the layer registers. For a success, the output file is resolved and
 * loaded as a bitmap on a background task, then handed to the layer on the UI dispatcher. Any
 * problem along the way becomes an error, delivered the same way. The last error per layer is kept
 * separately for lookup.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Media.Imaging;
using NorbeTo.Core.ImageGeneration.Dto;
using NorbeTo.Core.Services.Abstractions;
using NorbeTo.Core.Utils;
using NorbeTo.Domain;

namespace NorbeTo.Services.Generation;

public sealed class GenerationPainterPresenterService(IFileResolver fileResolver) : IGenerationPainterPresenterService
{
    private readonly IFileResolver _fileResolver = fileResolver ?? throw new ArgumentNullException(nameof(fileResolver));
    /// <summary>
    /// Re-registering a layer replaces its callbacks, and UnregisterLayer drops them.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, PainterLayerCallbacks> _layerCallbacks = new();
    /// <summary>
    /// Holds at most one undelivered result per layer, so a newer result overwrites an older one.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, PendingPainterLayerResult> _pendingResults = new();
    /// <summary>
    /// Last error per layer. SetSucceeded clears it, but UnregisterLayer does not.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, string> _failedResults = new();

    public void RegisterLayer(Guid layerId, Func<BitmapSource, Task<bool>> setImage, Func<string, bool> setError)
    {
        _layerCallbacks[layerId] = new PainterLayerCallbacks(setImage, setError);

        // The pending result is removed before it is delivered, so it is replayed once; if the
        // callback rejects it again, the delivery path stores it again.
        if (!_pendingResults.TryRemove(layerId, out var pendingResult))
            return;

        if (pendingResult.SucceededMessage != null)
            SetSucceeded(pendingResult.SucceededMessage, layerId);
        else
            SetFailedInternal(layerId, pendingResult.Error);
    }

    public void UnregisterLayer(Guid layerId)
    {
        _layerCallbacks.TryRemove(layerId, out _);
    }

    public void SetSucceeded(InferenceWorkflowItem message, Guid layerId)
    {
        // The old error is cleared at once, so TryGetFailed reports nothing while this success is
        // processed unless a later step fails and records a new error.
        _failedResults.TryRemove(layerId, out _);

        if (!_layerCallbacks.TryGetValue(layerId, out var callbacks))
        {
            var pending = PendingPainterLayerResult.Success(message);
            _pendingResults[layerId] = pending;

            // A layer that registered meanwhile may have looked before the result was stored, so
            // the stored result is taken back and delivered here once the callbacks are present.
            if (!_layerCallbacks.TryGetValue(layerId, out callbacks)
                || !_pendingResults.TryRemove(new KeyValuePair<Guid, PendingPainterLayerResult>(layerId, pending)))
                return;
        }

        // Not awaited, so the caller returns at once; exceptions inside are turned into layer
        // errors rather than thrown.
        _ = Task.Run(async () =>
        {
            try
            {
                if (message.MediaKind != MediaKind.Image || string.IsNullOrWhiteSpace(message.OutputFileUrl))
                {
                    SetFailedInternal(layerId, "Generated image is not available");
                    return;
                }

                var file = await _fileResolver.ResolveAsync(
                    message.OutputFileUrl,
                    MediaKind.Image);

                if (file == null)
                {
                    SetFailedInternal(layerId, "Generated image file is not available");
                    return;
                }

                var bitmap = ImageProcessing.FilePathToBitmapImage(file.LocalPath);
                if (bitmap == null)
                {
                    SetFailedInternal(layerId, "Generated image cannot be loaded");
                    return;
                }

                // InvokeAsync yields a task wrapping the callback's task: the outer await runs
                // SetImage on the UI thread, and the inner await waits for its result.
                var isSucceeded = await (await Application.Current.Dispatcher.InvokeAsync(() => callbacks.SetImage(bitmap)))
                    .ConfigureAwait(false);

                // A false result keeps the success pending, so the next RegisterLayer for this id
                // loads the image again.
                if (!isSucceeded)
                    _pendingResults[layerId] = PendingPainterLayerResult.Success(message);
            }
            catch (Exception exception)
            {
                SetFailedInternal(layerId, exception.Message);
            }
        });
    }

    public void SetFailed(InferenceWorkflowItem message, Guid layerId)
    {
        SetFailedInternal(layerId, message.Error);
    }

    public void SetFailedInternal(Guid layerId, string error)
    {
        // Recorded before delivery is tried, so TryGetFailed sees the error even while delivery is
        // deferred.
        _failedResults[layerId] = error;

        if (!_layerCallbacks.TryGetValue(layerId, out var callbacks))
        {
            var pending = PendingPainterLayerResult.Failure(error);
            _pendingResults[layerId] = pending;

            // As for a success, a layer that registered meanwhile gets the stored failure here.
            if (!_layerCallbacks.TryGetValue(layerId, out callbacks)
                || !_pendingResults.TryRemove(new KeyValuePair<Guid, PendingPainterLayerResult>(layerId, pending)))
                return;
        }


        // Not awaited: the error reaches the layer on the UI thread after this method returns.
        _ = Application.Current.Dispatcher.InvokeAsync(() =>
        {
            if (!callbacks.SetError(error))
                _pendingResults[layerId] = PendingPainterLayerResult.Failure(error);
        });
    }


    public bool TryGetFailed(Guid layerId, out string? error)
    {
        return _failedResults.TryGetValue(layerId, out error);
    }

    private sealed record PainterLayerCallbacks(
        Func<BitmapSource, Task<bool>> SetImage,
        Func<string, bool> SetError);

    /// <summary>
    /// The factories set exactly one of the two values, and RegisterLayer uses a non-null
    /// SucceededMessage to choose the success path.
    /// </summary>
    private sealed record PendingPainterLayerResult(
        InferenceWorkflowItem? SucceededMessage,
        string? Error)
    {
        public static PendingPainterLayerResult Success(InferenceWorkflowItem message) => new(
            message,
            null);

        public static PendingPainterLayerResult Failure(string error) => new(
            null,
            error);
    }
}
