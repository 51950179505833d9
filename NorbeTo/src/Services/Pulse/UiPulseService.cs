/*
 * Starts, stops or flashes a pulse effect on UI elements grouped under a shared key. Elements
 * register as weak references, so a registration does not keep a closed view alive, and dead
 * references are pruned whenever a list is touched. A pulse requested through PulseWhenAvailable
 * before any element has registered is parked and replayed by the next Register for that key.
 * Effect calls run on the WPF dispatcher thread.
 */
using NorbeTo.Attached;
using System.Collections.Concurrent;
using System.Windows;

namespace NorbeTo.Services.Pulse
{
    public sealed class UiPulseService : IUiPulseService
    {
        /// <summary>
        /// At most one parked pulse per key; a newer request replaces the older one's duration.
        /// </summary>
        private readonly ConcurrentDictionary<object, PendingPulse> _pending = new();
        private sealed record PendingPulse(double? DurationSeconds);

        // key -> список UI-элементов, которые хотим пульсировать этим ключом
        private readonly ConcurrentDictionary<object, List<WeakReference<FrameworkElement>>> _map = new();

        public void Register(object key, FrameworkElement element)
        {
            if (key is null || element is null) return;

            var list = _map.GetOrAdd(key, _ => new List<WeakReference<FrameworkElement>>());

            lock (list)
            {
                Cleanup_NoLock(list);

                // не дублируем
                if (!list.Any(wr => wr.TryGetTarget(out var x) && ReferenceEquals(x, element)))
                    list.Add(new WeakReference<FrameworkElement>(element));
            }

            // A pulse parked for this key is replayed now that an element can receive it.
            if (_pending.TryRemove(key, out var pending))
            {
                if (pending.DurationSeconds.HasValue)
                    Pulse(key, pending.DurationSeconds.Value);
                else
                    Pulse(key);
            }
        }

        public void Unregister(object key, FrameworkElement element)
        {
            if (key is null || element is null) return;

            if (!_map.TryGetValue(key, out var list)) return;

            lock (list)
            {
                // Also drops references whose element is gone; an emptied list removes the key, so
                // later pulses for it do nothing until something registers again.
                list.RemoveAll(wr => !wr.TryGetTarget(out var x) || ReferenceEquals(x, element));
                if (list.Count == 0)
                    _map.TryRemove(key, out _);
            }
        }
        public void PulseWhenAvailable(object key, double? durationSeconds = null)
        {
            if (key is null)
                return;

            // Parked first and cleared only when the key already has a list, so a key with no
            // elements yet keeps the request for Register to replay.
            _pending[key] = new PendingPulse(durationSeconds);

            if (_map.TryGetValue(key, out _))
            {
                if (durationSeconds.HasValue)
                    Pulse(key, durationSeconds.Value);
                else
                    Pulse(key);

                _pending.TryRemove(key, out _);
            }
        }


        public void Pulse(object key)
            => ForEach(key, fe => FlowPulseEffect.Pulse(fe));

        public void Pulse(object key, double durationSeconds)
            => ForEach(key, fe => FlowPulseEffect.Pulse(fe, durationSeconds));

        public void Start(object key)
            => ForEach(key, fe => FlowPulseEffect.Start(fe));

        public void Stop(object key)
            => ForEach(key, fe => FlowPulseEffect.Stop(fe));


        // Переиспользуешь тот же механизм без ключей
        public void Pulse(FrameworkElement element) => OnUi(() => FlowPulseEffect.Pulse(element));
        public void Pulse(FrameworkElement element, double durationSeconds) => OnUi(() => FlowPulseEffect.Pulse(element, durationSeconds));
        public void Start(FrameworkElement element) => OnUi(() => FlowPulseEffect.Start(element));
        public void Stop(FrameworkElement element) => OnUi(() => FlowPulseEffect.Stop(element));

        private void ForEach(object key, Action<FrameworkElement> action)
        {
            if (key is null) return;

            OnUi(() =>
            {
                if (!_map.TryGetValue(key, out var list)) return;

                List<FrameworkElement> items;
                lock (list)
                {
                    Cleanup_NoLock(list);
                    // Live elements are copied out under the lock and the action runs after
                    // release, so effect code never runs while the list is locked.
                    items = list
                        .Select(wr => wr.TryGetTarget(out var fe) ? fe : null)
                        .Where(fe => fe is not null)
                        .ToList()!;
                }

                foreach (var fe in items)
                    if (fe is not null)
                        action(fe);
            });
        }

        private static void Cleanup_NoLock(List<WeakReference<FrameworkElement>> list)
            => list.RemoveAll(wr => !wr.TryGetTarget(out _));

        /// <summary>
        /// Runs inline when there is no application dispatcher or the caller is already on its
        /// thread; otherwise Invoke blocks the caller until the action has run on the UI thread.
        /// </summary>
        private static void OnUi(Action a)
        {
            if (Application.Current?.Dispatcher is null)
            {
                a();
                return;
            }

            if (Application.Current.Dispatcher.CheckAccess())
                a();
            else
                Application.Current.Dispatcher.Invoke(a);
        }
    }
}
