/*
 * Presentation on/off state with a change event, an async toggle, source stepping and stop.
 */
namespace NorbeTo.Services.Presentation;

public interface IPresentationModeService
{
    event Action<bool> IsActiveChanged;

    bool IsActive { get; }

    Task ToggleAsync(CancellationToken cancellationToken = default);

    void ShowSource();

    void ShowPreviousSource();

    void ShowNext();

    void HideCurrent();

    void Stop();
}
