/*
 * Holds one clipboard image as an immutable value: the bitmap, its format and, when the image came
 * from a file, that file's path, all set once in the constructor.
 */
using Microsoft.Win32;
using Serilog.Events;
using System.Text.Json;
using System.Windows.Media.Imaging;

namespace NorbeTo.Services.Clipboard
{
    public sealed class ClipboardImageItem
    {
        public ClipboardImageItem(
            BitmapSource bitmap,
            ClipboardImageFormat format,
            string? sourceFilePath = null)
        {
            Bitmap = bitmap;
            Format = format;
            SourceFilePath = sourceFilePath;
        }

        public BitmapSource Bitmap { get; }
        public ClipboardImageFormat Format { get; }
        public string? SourceFilePath { get; }
    }
}
