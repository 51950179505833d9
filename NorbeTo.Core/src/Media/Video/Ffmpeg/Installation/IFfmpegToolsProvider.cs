/*
 * Checks for, downloads and locates the ffmpeg and ffprobe executables. One download overload
 * takes an optional DownloadProgress reporter and the other takes none; the path getters return
 * strings asynchronously.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorbeTo.Core.Services;

namespace NorbeTo.Core.Media.Video.Ffmpeg.Installation;

public interface IFfmpegToolsProvider
{
    Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default);
    Task DownloadAsync(CancellationToken cancellationToken = default);
    Task DownloadAsync(IProgress<DownloadProgress>? progress, CancellationToken cancellationToken = default);
    Task<string> GetFfmpegPathAsync(CancellationToken cancellationToken = default);
    Task<string> GetFfprobePathAsync(CancellationToken cancellationToken = default);
}
