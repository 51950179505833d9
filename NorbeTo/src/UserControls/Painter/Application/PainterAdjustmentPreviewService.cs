/*
 * Coalesces bursts of preview requests so that only the newest one's bitmap reaches the screen.
 * Schedule records the newest mode and reason and raises a version counter. It either starts the
 * render loop or, if a render is already running, cancels that render's token so the loop moves
 * on. Each pass of the loop snapshots the version, mode and reason, awaits the render delegate,
 * and applies the bitmap only if the version is unchanged and the preview is still enabled. Cancel
 * also raises the version, so any result still in flight is discarded as stale.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace NorbeTo.UserControls.Painter.Application
{
    internal sealed class PainterAdjustmentPreviewService
    {
        private readonly Func<bool> _isEnabled;
        private readonly Func<PainterAdjustmentPreviewMode, CancellationToken, Task<BitmapSource>> _renderAsync;
        private readonly Action<BitmapSource> _apply;
        private CancellationTokenSource _renderCancellation;
        private bool _isRendering;
        private bool _rerenderRequested;
        /// <summary>
        /// Raised by every Schedule and Cancel; a render whose captured copy differs from this when
        /// it finishes is treated as stale and is not applied.
        /// </summary>
        private int _version;
        private string _reason = "Unknown";
        private PainterAdjustmentPreviewMode _pendingMode = PainterAdjustmentPreviewMode.Final;

        public PainterAdjustmentPreviewService(
            Func<bool> isEnabled,
            Func<PainterAdjustmentPreviewMode, CancellationToken, Task<BitmapSource>> renderAsync,
            Action<BitmapSource> apply)
        {
            _isEnabled = isEnabled;
            _renderAsync = renderAsync;
            _apply = apply;
        }

        public void Schedule(string reason, PainterAdjustmentPreviewMode mode = PainterAdjustmentPreviewMode.Final)
        {
            // Blank or whitespace reasons are logged as "Unknown".
            _reason = string.IsNullOrWhiteSpace(reason) ? "Unknown" : reason;
            _pendingMode = mode;

            // When previews are disabled, the request becomes a cancel that also clears the shown
            // preview through _apply(null).
            if (!_isEnabled())
            {
                Cancel(clearPreview: true, reason);
                return;
            }

            _version++;
            _rerenderRequested = true;

            // The running loop sees _rerenderRequested after its current render ends or is
            // cancelled, so cancelling is enough; starting a second loop here would let two
            // renders race to apply.
            if (_isRendering)
            {
                _renderCancellation?.Cancel();
                return;
            }

            // Fire-and-forget; render failures are caught and logged inside RenderLatestAsync.
            _ = RenderLatestAsync();
        }

        public void Cancel(bool clearPreview, string reason)
        {
            // Raising the version makes an in-flight result stale even if the render delegate
            // ignores its token.
            _version++;
            _rerenderRequested = false;
            _renderCancellation?.Cancel();
            if (clearPreview)
            {
                _apply(null);
            }

            PainterDebug.Write($"[Painter][AdjustmentPreview] Cancel reason={reason} clear={clearPreview}");
        }

        private async Task RenderLatestAsync()
        {
            _isRendering = true;
            try
            {
                // Each pass renders only the newest pending mode, so three Schedule calls during
                // one render add 3 to _version but cause just one further pass.
                while (_rerenderRequested && _isEnabled())
                {
                    _rerenderRequested = false;
                    var renderVersion = _version;
                    var mode = _pendingMode;
                    var reason = _reason;
                    var started = Stopwatch.GetTimestamp();
                    using var cancellation = new CancellationTokenSource();
                    _renderCancellation = cancellation;
                    try
                    {
                        // ConfigureAwait(true) resumes on the captured synchronization context, so
                        // the version check and _apply run there.
                        var bitmap = await _renderAsync(mode, cancellation.Token).ConfigureAwait(true);
                        var stale = renderVersion != _version;
                        var applied = !stale && bitmap != null && _isEnabled();
                        if (applied)
                        {
                            _apply(bitmap);
                        }

                        PainterDebug.Write(
                            $"[Painter][AdjustmentPreview] Render mode={mode} reason={reason} stale={stale} applied={applied} " +
                            $"pending={_rerenderRequested} ms={ToMilliseconds(Stopwatch.GetTimestamp() - started):0.###} " +
                            $"bitmap={(bitmap == null ? "null" : $"{bitmap.PixelWidth}x{bitmap.PixelHeight}")}");
                    }
                    catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                    {
                        // Only cancellations of this pass's own token land here; any other
                        // OperationCanceledException falls through to the general handler below.
                        PainterDebug.Write(
                            $"[Painter][AdjustmentPreview] CancelledRender mode={mode} reason={reason} nextMode={_pendingMode} " +
                            $"ms={ToMilliseconds(Stopwatch.GetTimestamp() - started):0.###}");
                    }
                    catch (Exception exception)
                    {
                        PainterDebug.Write(
                            $"[Painter][AdjustmentPreview] Failed mode={mode} reason={reason} error={exception.GetType().Name}: {exception.Message}");
                    }
                    finally
                    {
                        // Clears the field only if it still holds this pass's source, so a newer
                        // source is not dropped.
                        if (ReferenceEquals(_renderCancellation, cancellation))
                        {
                            _renderCancellation = null;
                        }
                    }
                }
            }
            finally
            {
                _isRendering = false;
                _renderCancellation = null;
                // Restarts when a request is still pending after the loop ends; if previews were
                // disabled meanwhile, the shown preview is cleared instead.
                if (_rerenderRequested && _isEnabled())
                {
                    _ = RenderLatestAsync();
                }
                else if (!_isEnabled())
                {
                    _apply(null);
                }
            }
        }

        private static double ToMilliseconds(long ticks)
        {
            // Converts Stopwatch ticks to milliseconds; for example, 5,000,000 ticks at a
            // Frequency of 10,000,000 give 500 ms.
            return ticks * 1000.0 / Stopwatch.Frequency;
        }
    }
}
