/*
 * Reads VideoMetadata for a file at the given input path.
 */
using System.Threading;
using System.Threading.Tasks;
using NorbeTo.Domain;

namespace NorbeTo.Core.Media.Video.Ffmpeg;

public interface IFfprobeMetadataReader
{
    Task<VideoMetadata> GetMetadataAsync(string inputPath, CancellationToken cancellationToken = default);
}
