/*
 * Extends the WPF UI snackbar service with a snackbar that carries action text, an async callback
 * and a timeout.
 */
using System.Threading.Tasks;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace NorbeTo.Services.Ui;

public interface IActionSnackbarService : ISnackbarService
{
    void ShowWithAction(
        string title,
        string message,
        ControlAppearance appearance,
        IconElement icon,
        TimeSpan timeout,
        string actionText,
        Func<Task> action);
}
