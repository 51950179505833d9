/*
 * Runs one FFmpeg screen-capture process and exposes its outcome as a Task yielding the final file
 * path. The constructor starts the process and CompleteAsync, which reads stdout progress and
 * stderr together, waits for exit, validates the result and renames the partial file. Progress
 * lines drive the started signal and recorded duration. StopAsync writes q to stdin, then kills
 * the process tree if it has not ended within 15 seconds.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace NorbeTo.Core.Services.ScreenRecorder;

public sealed class ScreenRecordingSession
{
    private readonly Queue<string> _errors = new();
    private readonly object _stopLock = new();
    /// <summary>
    /// Becomes true on the first usable progress sample, or false when the process ends first;
    /// asynchronous continuations keep waiters off the stdout reader thread.
    /// </summary>
    private readonly TaskCompletionSource<bool> _started = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly bool _completeOnSourceEnd;
    private readonly ILogger _logger;
    private readonly Process _process;
    private readonly string _command;
    private readonly string _diagnostics;
    private Task<string>? _stopTask;
    private volatile bool _stopRequested;
    private bool _hasFrames;
    private bool _hasCapturedFrames;
    private bool _desktopDuplicationUnsupported;
    /// <summary>
    /// Held as ticks in a long so Interlocked reads and writes keep RecordedDuration consistent
    /// across threads.
    /// </summary>
    private long _recordedDurationTicks;

    public string FilePath { get; }
    public string PartialFilePath { get; }
    public Task<string> Completion { get; }
    public TimeSpan RecordedDuration => TimeSpan.FromTicks(Interlocked.Read(ref _recordedDurationTicks));
    /// <summary>
    /// True only after a failed run that captured no frames while the desktop duplication filter
    /// reported its output unsupported.
    /// </summary>
    internal bool CanRetryWithGraphicsCapture => Completion.IsFaulted && !_hasCapturedFrames && _desktopDuplicationUnsupported;

    internal ScreenRecordingSession(ProcessStartInfo start, string filePath, string partialFilePath, ILogger logger, string diagnostics, bool completeOnSourceEnd = false)
    {
        FilePath = filePath;
        PartialFilePath = partialFilePath;
        _completeOnSourceEnd = completeOnSourceEnd;
        _logger = logger;
        _command = start.FileName + " " + string.Join(" ", start.ArgumentList);
        _diagnostics = diagnostics;

        _process = new Process { StartInfo = start };

        try
        {
            if (!_process.Start())
                throw new InvalidOperationException("Could not start screen recording.");
        }
        catch
        {
            _process.Dispose();
            throw;
        }
        // Started only once the process is running, so the readers attach to live streams.
        Completion = CompleteAsync();
    }

    internal async Task WaitUntilStartedAsync(CancellationToken cancellationToken)
    {
        bool started;
        try
        {
            started = await _started.Task.WaitAsync(TimeSpan.FromSeconds(15), cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            started = false;
        }
        // If no start signal came within 15 seconds, this waits for the process to end so its
        // failure, if any, propagates.
        if (!started)
            await Completion.ConfigureAwait(false);
        // Even after a successful start, a process that has already ended is awaited so an early
        // failure surfaces here.
        if (Completion.IsCompleted)
            await Completion.ConfigureAwait(false);
    }

    public Task<string> StopAsync()
    {
        lock (_stopLock)
            return _stopTask ??= StopCoreAsync();
    }

    private async Task<string> StopCoreAsync()
    {
        // Set first so CompleteAsync treats the coming exit as requested rather than unexpected.
        _stopRequested = true;

        if (!Completion.IsCompleted)
        {
            try
            {
                // q on stdin is FFmpeg's quit command, letting it finish writing the file instead
                // of being killed.
                await _process.StandardInput.WriteLineAsync("q").ConfigureAwait(false);
                await _process.StandardInput.FlushAsync().ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or InvalidOperationException)
            {
                // FFmpeg may finish between the completion check and input write.
            }

            try
            {
                await Completion.WaitAsync(TimeSpan.FromSeconds(15)).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                _logger.LogError(
                    "FFmpeg did not stop within 15 seconds. PartialFile={PartialFile}; Command={Command}.",
                    PartialFilePath,
                    _command);

                try
                {
                    if (!_process.HasExited)
                        _process.Kill(entireProcessTree: true);
                }
                catch (InvalidOperationException)
                {
                    // The process exited between the timeout and kill.
                }

                try
                {
                    // Lets CompleteAsync log and dispose after the kill before the timeout is
                    // thrown.
                    await Completion.ConfigureAwait(false);
                }
                catch
                {
                    // The timeout below is the primary stop result; preserve it.
                }

                throw new TimeoutException("FFmpeg did not finish in time. The partial recording remains at " + PartialFilePath);
            }
        }

        return await Completion.ConfigureAwait(false);
    }

    private async Task<string> CompleteAsync()
    {
        var progressTask = ReadProgressAsync();
        var errorsTask = ReadErrorsAsync();

        try
        {
            await _process.WaitForExitAsync().ConfigureAwait(false);
            await Task.WhenAll(progressTask, errorsTask).ConfigureAwait(false);
            // Success needs exit code 0, at least one frame, and a requested stop or permission to
            // end on its own; a clean exit without a stop fails unless completeOnSourceEnd was
            // set.
            if (_process.ExitCode != 0 || !_hasFrames || (!_stopRequested && !_completeOnSourceEnd))
                throw new InvalidOperationException(
                    $"Screen recording stopped unexpectedly (FFmpeg exit code {_process.ExitCode}). " +
                    $"Any partial recording remains at {PartialFilePath}.{Environment.NewLine}" +
                    string.Join(Environment.NewLine, _errors));

            if (!File.Exists(PartialFilePath) || new FileInfo(PartialFilePath).Length == 0)
                throw new InvalidOperationException("FFmpeg did not produce a recording file.");

            // Renamed only after validation, so a failed run leaves its output at PartialFilePath.
            File.Move(PartialFilePath, FilePath);
            return FilePath;
        }
        catch (Exception exception)
        {
            _logger.LogError(
                exception,
                "Screen recording process failed. {Diagnostics}; Command={Command}; Duration={Duration}; StopRequested={StopRequested}.",
                _diagnostics,
                _command,
                RecordedDuration,
                _stopRequested);
            throw;
        }
        finally
        {
            // Releases any waiter with false when the process ends without progress; an earlier
            // true result is kept.
            _started.TrySetResult(false);
            _process.Dispose();
        }
    }

    private async Task ReadProgressAsync()
    {
        while (await _process.StandardOutput.ReadLineAsync().ConfigureAwait(false) is { } line)
        {
            // Seconds outside TimeSpan's range are skipped so the tick conversion cannot overflow;
            // for example 2.5 becomes 25,000,000 ticks.
            if (line.StartsWith("capture_time=", StringComparison.Ordinal) &&
                decimal.TryParse(line.AsSpan(13), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var seconds) &&
                seconds >= 0 && seconds <= (decimal)TimeSpan.MaxValue.Ticks / TimeSpan.TicksPerSecond)
            {
                _hasCapturedFrames = true;
                UpdateRecordedDuration((long)(seconds * TimeSpan.TicksPerSecond));
                _started.TrySetResult(true);
            }

            // A frame count above zero is the only way _hasFrames becomes true, which success
            // requires.
            if (line.StartsWith("frame=", StringComparison.Ordinal) &&
                long.TryParse(line.AsSpan(6), out var frameCount) && frameCount > 0)
            {
                _hasFrames = true;
                _hasCapturedFrames = true;
            }

            if (line.StartsWith("out_time_us=", StringComparison.Ordinal) &&
                long.TryParse(line.AsSpan(12), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var microseconds) &&
                microseconds >= 0 && microseconds <= TimeSpan.MaxValue.Ticks / 10)
            {
                // One microsecond is ten ticks: 1,500,000 µs gives 15,000,000 ticks, or 1.5
                // seconds.
                UpdateRecordedDuration(microseconds * 10);
            }

            // Without capture_time lines, the progress line after the first nonzero frame count
            // signals start.
            if (_hasFrames && line.StartsWith("progress=", StringComparison.Ordinal))
                _started.TrySetResult(true);
        }
    }

    private void UpdateRecordedDuration(long ticks)
    {
        // The duration only grows, so a smaller value from the other progress field cannot move it
        // back.
        if (ticks > Interlocked.Read(ref _recordedDurationTicks))
            Interlocked.Exchange(ref _recordedDurationTicks, ticks);
    }

    private async Task ReadErrorsAsync()
    {
        while (await _process.StandardError.ReadLineAsync().ConfigureAwait(false) is { } line)
        {
            if (line.StartsWith("[Parsed_ddagrab_", StringComparison.Ordinal) &&
                line.Contains("Selected output not supported", StringComparison.Ordinal))
            {
                // Sets the flag that CanRetryWithGraphicsCapture checks after a failure.
                _desktopDuplicationUnsupported = true;
            }

            // Keeps only the last 30 stderr lines, each cut to 1,000 characters, for the failure
            // message.
            if (_errors.Count == 30) _errors.Dequeue();
            _errors.Enqueue(line.Length > 1000 ? line[..1000] : line);
        }
    }
}
