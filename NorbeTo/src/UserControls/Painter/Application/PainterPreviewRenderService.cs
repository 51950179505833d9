/*
 * Debounces preview render requests on a dispatcher timer and applies only the newest result.
 * Schedule restarts a one-second timer at Background priority, so a burst of calls yields a single
 * render after the last one. When the timer fires, OnDebounceElapsed bumps a version counter,
 * awaits the render delegate and passes the bitmap to the apply delegate only if no later tick or
 * Cancel has bumped the version meanwhile. Cancel bumps the version and stops the timer, so
 * in-flight renders are dropped, and it can clear the shown preview by applying null.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace NorbeTo.UserControls.Painter.Application
{
    internal sealed class PainterPreviewRenderService
    {
        private static readonly TimeSpan DefaultDebounce = TimeSpan.FromSeconds(1);

        private readonly DispatcherTimer debounceTimer;
        private readonly Func<bool> isEnabled;
        private readonly Func<int> maxPixelSize;
        private readonly Func<Task<BitmapSource?>> renderAsync;
        private readonly Action<BitmapSource?> applyPreview;

        /// <summary>
        /// Generation counter: each render captures a value and its result is applied only while
        /// that value is still current, and Cancel also increments it.
        /// </summary>
        private int version;
        /// <summary>
        /// Holds the reason from the latest Schedule call; earlier reasons in the same debounce
        /// window are overwritten, and only this one is logged with the render.
        /// </summary>
        private string pendingReason = "Unknown";

        public PainterPreviewRenderService(
            Dispatcher dispatcher,
            Func<bool> isEnabled,
            Func<int> maxPixelSize,
            Func<Task<BitmapSource?>> renderAsync,
            Action<BitmapSource?> applyPreview)
        {
            this.isEnabled = isEnabled;
            this.maxPixelSize = maxPixelSize;
            this.renderAsync = renderAsync;
            this.applyPreview = applyPreview;

            debounceTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
            {
                Interval = DefaultDebounce
            };
            // The timer belongs to the given dispatcher, so the tick handler and its awaited
            // continuation run on that dispatcher's thread.
            debounceTimer.Tick += OnDebounceElapsed;
        }

        public void Schedule(string reason)
        {
            if (!isEnabled())
            {
                return;
            }

            pendingReason = string.IsNullOrWhiteSpace(reason) ? "Unknown" : reason;
            // Stop then Start restarts the full interval, so calls at 0 ms and 600 ms lead to one
            // render at about 1600 ms.
            debounceTimer.Stop();
            debounceTimer.Start();
            PainterDebug.Write($"[Painter][Preview] Scheduled reason={pendingReason} debounceMs={debounceTimer.Interval.TotalMilliseconds:0} maxPixel={NormalizeMaxPixelSize(maxPixelSize())}");
        }

        public void Cancel(bool clearPreview, string reason)
        {
            // Any render still awaiting now sees a mismatched version and skips applying its
            // result.
            version++;
            debounceTimer.Stop();
            if (clearPreview)
            {
                applyPreview(null);
            }

            PainterDebug.Write($"[Painter][Preview] Cancelled reason={reason} clear={clearPreview}");
        }

        /// <summary>
        /// The method is async void, so render exceptions are caught below and do not escape to the
        /// dispatcher.
        /// </summary>
        private async void OnDebounceElapsed(object? sender, EventArgs e)
        {
            // Stopping first makes the timer fire once per burst of Schedule calls instead of
            // repeating every second.
            debounceTimer.Stop();
            if (!isEnabled())
            {
                return;
            }

            int renderVersion = ++version;
            string reason = pendingReason;
            // The normalized size is only written to the log, because renderAsync takes no
            // arguments.
            int maxPixel = NormalizeMaxPixelSize(maxPixelSize());
            long start = System.Diagnostics.Stopwatch.GetTimestamp();
            PainterDebug.Write($"[Painter][Preview] Start version={renderVersion} reason={reason} maxPixel={maxPixel}");

            try
            {
                // ConfigureAwait(true) resumes on the dispatcher thread, so the version check and
                // applyPreview run there.
                BitmapSource? preview = await renderAsync().ConfigureAwait(true);
                // A newer tick or a Cancel during the await makes this result stale, so it is
                // dropped without being applied.
                if (renderVersion != version)
                {
                    PainterDebug.Write($"[Painter][Preview] Stale version={renderVersion} current={version} elapsedMs={TicksToMilliseconds(System.Diagnostics.Stopwatch.GetTimestamp() - start):0.###}");
                    return;
                }

                applyPreview(preview);
                PainterDebug.Write($"[Painter][Preview] Done version={renderVersion} elapsedMs={TicksToMilliseconds(System.Diagnostics.Stopwatch.GetTimestamp() - start):0.###} bitmap={(preview is null ? "null" : $"{preview.PixelWidth}x{preview.PixelHeight}")}");
            }
            catch (Exception ex)
            {
                // Failures of superseded renders are not logged, and in both cases the current
                // preview is left as it was.
                if (renderVersion != version)
                {
                    return;
                }

                PainterDebug.Write($"[Painter][Preview] Failed version={renderVersion} elapsedMs={TicksToMilliseconds(System.Diagnostics.Stopwatch.GetTimestamp() - start):0.###} error={ex.GetType().Name}: {ex.Message}");
            }
        }

        private static int NormalizeMaxPixelSize(int value)
        {
            // Clamps zero or negative sizes, so that -5 and 0 both become 1.
            return Math.Max(1, value);
        }

        private static double TicksToMilliseconds(long ticks)
        {
            // With a Stopwatch frequency of 10,000,000 Hz, 25,000 ticks gives 25,000 * 1000 /
            // 10,000,000 = 2.5 ms.
            return ticks * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        }
    }
}
