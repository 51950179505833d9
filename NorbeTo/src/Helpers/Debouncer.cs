using System;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace NorbeTo.Helpers;

/// <summary>
/// Debouncer with DispatcherTimer; converts frequent events into one
/// call after the specified delay elapses.
/// </summary>
public sealed class Debouncer
{
    private readonly Dispatcher _dispatcher;
    private DispatcherTimer? _timer;
    private Func<Task>? _action;

    public Debouncer(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
    }

    /// <summary>
    /// 以防抖方式呼叫 Async 動作（最後一次為準）。
    /// Call Async action with debounce (last wins).
    /// </summary>
    public void Debounce(TimeSpan delay, Func<Task> action, DispatcherPriority priority = DispatcherPriority.Background)
    {
        if (action is null) throw new ArgumentNullException(nameof(action));
        // Only the latest action is kept, so earlier pending calls are dropped.
        _action = action;

        // The timer is created once; its priority is fixed by the first call and ignored on later
        // calls.
        if (_timer is null)
        {
            _timer = new DispatcherTimer(priority, _dispatcher);
            _timer.Tick += OnTick;
        }

        // Stopping before Start restarts the countdown, so each call pushes the run back by the
        // full delay.
        _timer.Stop();
        _timer.Interval = delay;
        _timer.Start();
    }

    private async void OnTick(object? sender, EventArgs e)
    {
        // Stop first so the action runs once per burst and not again on every interval.
        _timer?.Stop();

        // The action is taken and cleared before awaiting, so a Debounce call made during the run
        // queues a new action and does not rerun this one.
        var work = _action;
        _action = null;

        try
        {
            if (work is not null)
                await work();
        }
        catch (Exception)
        {
        }
    }
}
