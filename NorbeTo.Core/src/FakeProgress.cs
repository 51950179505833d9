/*
 * Simulates progress for a task of unknown length. Run reports 0 and then starts a background loop
 * that adds a fixed step each second, up to a cap. Once the awaited task ends, the loop is
 * cancelled and 100 is reported.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace NorbeTo.Core;

/// <summary>
/// Упрощенный аналог ProgressViewModel без тяжелых привязок.
/// Только прогресс в Action&lt;int&gt;
/// </summary>
public class FakeProgress
{
    private readonly int _maxSeconds;
    private readonly int _limitPercentage;
    private readonly Action<int> _progress;
    private readonly double _updateStep;

    public FakeProgress(int maxSeconds, Action<int> progress)
        : this(70, maxSeconds, progress)
    {
    }

    public FakeProgress(int limitPercentage, int maxSeconds, Action<int> progress)
    {
        _limitPercentage = limitPercentage;
        _maxSeconds = maxSeconds;
        _progress = progress;
        // Percent added per one-second tick. For example, 70 over 35 seconds gives 2, so the cap
        // is reached after 35 ticks.
        _updateStep = (double)_limitPercentage / _maxSeconds;
    }

    public async Task<T> Run<T>(Task<T> task, CancellationToken cancellationToken)
    {
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        var current = 0.0;

        _progress.Invoke(0);

        if (await Task.WhenAny(Task.Run(async () =>
        {
            try
            {
                while (current < _limitPercentage && !linkedCts.IsCancellationRequested)
                {
                    await Task.Delay(1000, linkedCts.Token);
                    current += _updateStep;
                    _progress.Invoke((int)Math.Min(_limitPercentage, Math.Round(current)));
                }
            }
            catch (OperationCanceledException) { }
        }, linkedCts.Token), task) == task)
        {
            // Stops the ticker, which would otherwise keep running after the task has finished.
            linkedCts.Cancel();
            var result = await task;
            _progress.Invoke(100);
            return result;
        }
        else
        {
            // The ticker ended first, because the cap was reached or the caller's token was
            // cancelled. That token never cancels the task itself, so this still waits for it.
            var result = await task;
            _progress.Invoke(100);
            return result;
        }
    }
}
