/*
 * Pulse animations on UI elements, addressed either by a key registered to a FrameworkElement or
 * by the element itself. Each form offers a one-off pulse, a timed pulse, and start/stop.
 * PulseWhenAvailable works only by key.
 */
using System.Windows;

namespace NorbeTo.Services.Pulse;

public interface IUiPulseService
{
    void Register(object key, FrameworkElement element);

    void Unregister(object key, FrameworkElement element);

    void PulseWhenAvailable(object key, double? durationSeconds = null);

    void Pulse(object key);

    void Pulse(object key, double durationSeconds);

    void Start(object key);

    void Stop(object key);

    void Pulse(FrameworkElement element);

    void Pulse(FrameworkElement element, double durationSeconds);

    void Start(FrameworkElement element);

    void Stop(FrameworkElement element);
}
