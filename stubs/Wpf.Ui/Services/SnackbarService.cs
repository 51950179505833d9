// Stand-in for WPF-UI 4.x (not served here): the snackbar service, which shows a snackbar in the
// presenter it was given.
using Wpf.Ui.Controls;

namespace Wpf.Ui;

public interface ISnackbarService
{
    TimeSpan DefaultTimeOut { get; set; }

    void SetSnackbarPresenter(SnackbarPresenter contentPresenter);

    SnackbarPresenter? GetSnackbarPresenter();

    void Show(string title, string message, ControlAppearance appearance, IconElement? icon, TimeSpan timeout);
}

public class SnackbarService : ISnackbarService
{
    private SnackbarPresenter? _presenter;

    public TimeSpan DefaultTimeOut { get; set; } = TimeSpan.FromSeconds(5);

    public void SetSnackbarPresenter(SnackbarPresenter contentPresenter)
    {
        _presenter = contentPresenter ?? throw new ArgumentNullException(nameof(contentPresenter));
    }

    public SnackbarPresenter? GetSnackbarPresenter() => _presenter;

    /// <summary>Queues the notice in the presenter; a zero timeout means <see cref="DefaultTimeOut"/>.</summary>
    public void Show(string title, string message, ControlAppearance appearance, IconElement? icon, TimeSpan timeout)
    {
        var presenter = _presenter ?? throw new InvalidOperationException("The snackbar presenter is not set.");

        new Snackbar(presenter)
        {
            Title = title,
            Content = message,
            Appearance = appearance,
            Icon = icon,
            Timeout = timeout == TimeSpan.Zero ? DefaultTimeOut : timeout
        }.Show();
    }
}
