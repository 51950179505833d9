using System.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace NorbeTo.Core.Services;

/// <summary>
/// The update at start with its splash window. Kept apart from ApplicationUpdateManager, so that
/// the manager itself needs no WPF.
/// </summary>
public static class ApplicationUpdateSplash
{
    /// <summary>
    /// The splash (TSplash, the app's splash window) becomes the current window through
    /// IWindowService; the next window shown replaces it.
    /// </summary>
    public static Task TryUpdateWithSplash<TSplash>(this ApplicationUpdateManager manager, CancellationToken cancellationToken)
        where TSplash : Window, IAppWindow
    {
        return manager.TryUpdateAtStartAsync(services =>
        {
            var windows = services.GetRequiredService<IWindowService>();
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null)
                windows.ReplaceWindow<TSplash>();
            else
                dispatcher.Invoke(() => windows.ReplaceWindow<TSplash>());
        }, cancellationToken);
    }
}
