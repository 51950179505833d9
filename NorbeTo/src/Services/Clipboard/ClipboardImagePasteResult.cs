/*
 * Immutable outcome of a clipboard image read, built only through the two factories. Success
 * carries the images and a null error; failure carries an error message and an empty image list,
 * so callers can loop over Images without a null check.
 */
using System.Collections.Generic;

namespace NorbeTo.Services.Clipboard;

public sealed class ClipboardImagePasteResult
{
    private ClipboardImagePasteResult(
        bool isSuccess,
        IReadOnlyList<ClipboardImageItem> images,
        string? errorMessage)
    {
        IsSuccess = isSuccess;
        Images = images;
        ErrorMessage = errorMessage;
    }

    public bool IsSuccess { get; }

    public IReadOnlyList<ClipboardImageItem> Images { get; }

    public string? ErrorMessage { get; }

    public static ClipboardImagePasteResult Success(
        IReadOnlyList<ClipboardImageItem> images)
        => new(true, images, null);

    public static ClipboardImagePasteResult Failure(string errorMessage)
        => new(false, [], errorMessage);
}
