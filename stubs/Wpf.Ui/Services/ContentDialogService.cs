// Stand-in for WPF-UI 4.x (not served here): the content dialog service, which shows dialogs in the
// host presenter of the main window and returns the button pressed.
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace Wpf.Ui;

public interface IContentDialogService
{
    void SetDialogHost(ContentPresenter contentPresenter);

    ContentPresenter? GetDialogHost();

    Task<ContentDialogResult> ShowAsync(ContentDialog dialog, CancellationToken cancellationToken);
}

public class ContentDialogService : IContentDialogService
{
    private ContentPresenter? _dialogHost;

    public void SetDialogHost(ContentPresenter contentPresenter)
    {
        _dialogHost = contentPresenter ?? throw new ArgumentNullException(nameof(contentPresenter));
    }

    public ContentPresenter? GetDialogHost() => _dialogHost;

    /// <summary>Shows the dialog in its own host, or in this service's host when it has none.</summary>
    public Task<ContentDialogResult> ShowAsync(ContentDialog dialog, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(dialog);
        dialog.DialogHost ??= _dialogHost ?? throw new InvalidOperationException("The dialog host is not set.");
        return dialog.ShowAsync(cancellationToken);
    }
}
