/*
 * Uploads local videos and in-memory bitmaps to the server and returns the server's upload record,
 * or null when there is no bitmap or the upload does not succeed. A video is checked for size and
 * duration before any bytes are sent. When the server's reply lacks video metadata or a thumbnail,
 * the method waits for an update notification for that media and copies its dimensions, metadata
 * and thumbnail onto the record. An image is encoded to JPEG in memory first. Both methods log any
 * exception and then rethrow it.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Microsoft.Extensions.Logging;
using NorbeTo.Core.ExternalClients.Server;
using NorbeTo.Core.ImageGeneration.Dto;
using NorbeTo.Core.Media;
using NorbeTo.Core.Media.Video;
using NorbeTo.Core.Media.Video.Ffmpeg;
using NorbeTo.Core.Utils;
using NorbeTo.Domain;
using NorbeTo.Domain.Media;

namespace NorbeTo.Core.ImageGeneration;

public class MediaTransfer
{
    private readonly ServerHttpClient _httpClient;
    private readonly ILogger<MediaTransfer> _logger;
    private readonly IMediaUpdateWaiter _mediaUpdateWaiter;
    private readonly VideoOptions _videoOptions;
    private readonly IFfprobeMetadataReader _metadataReader;

    public MediaTransfer(
        ServerHttpClient httpClient,
        ILogger<MediaTransfer> logger,
        IMediaUpdateWaiter mediaUpdateWaiter,
        VideoOptions videoOptions,
        IFfprobeMetadataReader metadataReader)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _mediaUpdateWaiter = mediaUpdateWaiter ?? throw new ArgumentNullException(nameof(mediaUpdateWaiter));
        _videoOptions = videoOptions ?? throw new ArgumentNullException(nameof(videoOptions));
        _metadataReader = metadataReader ?? throw new ArgumentNullException(nameof(metadataReader));
    }

    public async Task<MediaUploadResponse?> SendVideoGetId(string filePath, bool privateMode, CancellationToken cancellationToken = default)
    {
        try
        {
            using var fileStream = File.OpenRead(filePath);
            // The size check uses the length of the already opened stream, and both checks run
            // before the upload starts.
            _videoOptions.ValidateConvertedSize(fileStream.Length);
            VideoMetadata metadata = await _metadataReader.GetMetadataAsync(filePath, cancellationToken);
            _videoOptions.ValidateDuration(metadata.DurationSeconds);
            // The content wraps the open file stream, so the file is read during the send rather
            // than loaded first; both are disposed when the method exits.
            using var stream = new StreamContent(fileStream);
            stream.Headers.ContentType = new MediaTypeHeaderValue("video/mp4");
            var result = await _httpClient.UploadVideo(
                stream,
                Path.GetFileName(filePath),
                privateMode,
                cancellationToken);

            // A failed result and a successful result with a null value both yield null.
            if (!result.Succeeded || result.Value is not { } upload)
                return null;

            // A reply without VideoMetadata or a thumbnail URL triggers a wait for this id's
            // update notification; a null notification leaves the reply as the server returned it.
            if (upload.Metadata is not VideoMetadata || string.IsNullOrWhiteSpace(upload.ThumbnailUrl))
            {
                MediaUpdatedNotification? updated = await _mediaUpdateWaiter.WaitAsync(upload.Id, cancellationToken);
                if (updated != null)
                {
                    upload.Width = updated.Width;
                    upload.Height = updated.Height;
                    upload.Metadata = updated.Metadata;
                    // A blank thumbnail in the notification keeps whatever URL the upload already
                    // had.
                    if (!string.IsNullOrWhiteSpace(updated.ThumbnailUrl))
                        upload.ThumbnailUrl = updated.ThumbnailUrl;
                }
            }

            return upload;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error sending video.");
            // The log entry is written and the caller still receives the original exception.
            throw;
        }
    }

    public async Task<MediaUploadResponse?> SendImageGetId(BitmapSource? bitmap, string name, bool privateMode)
    {
        if (bitmap == null)
            return null;

        try
        {
            // The bitmap is encoded to JPEG by ImageProcessing with argument 96, and the file name
            // gets a matching .jpg suffix.
            byte[] bytes = ImageProcessing.ConvertToJpegBytes(bitmap, 96);
            var fileName = name + ".jpg";
            using var memoryStream = new MemoryStream(bytes, writable: false);
            using var stream = new StreamContent(memoryStream);
            stream.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");

            var result = await _httpClient.UploadImage(
                stream,
                fileName,
                privateMode);

            // A successful result carrying a null value also returns null.
            return result.Succeeded ? result.Value : null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error sending image.");
            throw;
        }
    }
}
