/*
 * Bundles a StreamContent with a file name and media type, rejecting null content and blank
 * strings, then writes the media type onto the content's own Content-Type header.
 */
using System.Net.Http.Headers;

namespace NorbeTo.Core.ExternalClients.Multipart;

/// <summary>
/// Describes one multipart file part.
/// </summary>
public sealed class MultipartFilePart
{
    public StreamContent Content { get; }
    public string FileName { get; }
    public string ContentType { get; }

    public MultipartFilePart(StreamContent content, string fileName, string contentType)
    {
        Content = content ?? throw new ArgumentNullException(nameof(content));
        FileName = !string.IsNullOrWhiteSpace(fileName)
            ? fileName
            : throw new ArgumentException("File name is required.", nameof(fileName));
        ContentType = !string.IsNullOrWhiteSpace(contentType)
            ? contentType
            : throw new ArgumentException("Content type is required.", nameof(contentType));
        // This changes the headers of the caller's StreamContent itself, and a malformed media
        // type string makes the constructor throw here.
        Content.Headers.ContentType = new MediaTypeHeaderValue(ContentType);
    }
}
