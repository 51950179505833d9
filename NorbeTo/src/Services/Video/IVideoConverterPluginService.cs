/*
 * EnsureAvailableAsync returns whether the converter plugin is usable and takes an optional
 * download-start callback.
 */
namespace NorbeTo.Services.Video;

public interface IVideoConverterPluginService
{
    Task<bool> EnsureAvailableAsync(
        Action? onDownloadStarted = null,
        CancellationToken cancellationToken = default);
}
