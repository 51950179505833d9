/*
 * RunAsync drives an export delegate, passing a double progress reporter and token, and returns
 * success.
 */
namespace NorbeTo.UserControls.VideoEditor;

public interface IVideoEditorExportPresenter
{
    Task<bool> RunAsync(
        Func<IProgress<double>, CancellationToken, Task> export,
        CancellationToken cancellationToken);
}
