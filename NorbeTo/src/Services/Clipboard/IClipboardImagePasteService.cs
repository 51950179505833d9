/*
 * Clipboard image check and read, with PNG and JPEG as the listed formats.
 */
namespace NorbeTo.Services.Clipboard;

public enum ClipboardImageFormat
{
    Png,
    Jpeg
}

public interface IClipboardImagePasteService
{
    bool HasImageInClipboard();

    ClipboardImagePasteResult ReadSupportedImages();
}
