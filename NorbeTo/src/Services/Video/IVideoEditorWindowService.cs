/*
 * Opens the video editor on a source or adds a file to it; adding returns a bool and can allow
 * discarding.
 */
namespace NorbeTo.Services.Video;

public interface IVideoEditorWindowService
{
    Task ShowAsync(
        string source,
        CancellationToken cancellationToken = default);

    Task<bool> AddFileAsync(
        string source,
        CancellationToken cancellationToken = default,
        bool allowDiscard = false);
}
