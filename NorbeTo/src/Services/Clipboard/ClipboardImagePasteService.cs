/*
 * Detects and reads images from the WPF clipboard and returns frozen bitmaps wrapped in a
 * ClipboardImagePasteResult. Reading tries sources in a fixed order: file drop list, PNG data, WPF
 * image, DIB, then bitmap. The first format present decides the result, even when reading it
 * fails. File drops load only png, jpg and jpeg, and other known image types give a failure that
 * names them. Raw DIB data becomes an in-memory BMP file by adding a 14-byte file header in front,
 * and any exception in either public method becomes false or a general failure.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace NorbeTo.Services.Clipboard;

public sealed class ClipboardImagePasteService : IClipboardImagePasteService
{
    private const string PngClipboardFormat = "PNG";

    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png",
        ".jpg",
        ".jpeg"
    };

    /// <summary>
    /// Known but unsupported extensions let the file-drop path report an image it cannot load,
    /// instead of ignoring it like a non-image file.
    /// </summary>
    private static readonly HashSet<string> KnownImageExtensions =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ".png",
            ".jpg",
            ".jpeg",
            ".bmp",
            ".gif",
            ".tif",
            ".tiff",
            ".webp"
        };

    public bool HasImageInClipboard()
    {
        try
        {
            // This check uses a different order than ReadSupportedImages and accepts any known
            // image file, such as .gif, so a true result can still be followed by a failed read.
            if (System.Windows.Clipboard.ContainsImage())
            {
                return true;
            }

            if (System.Windows.Clipboard.ContainsData(PngClipboardFormat))
            {
                return true;
            }

            if (System.Windows.Clipboard.ContainsData(DataFormats.Bitmap))
            {
                return true;
            }

            if (System.Windows.Clipboard.ContainsData(DataFormats.Dib))
            {
                return true;
            }

            if (!System.Windows.Clipboard.ContainsFileDropList())
            {
                return false;
            }

            var files = System.Windows.Clipboard.GetFileDropList();

            foreach (string file in files)
            {
                if (IsKnownImageFile(file))
                {
                    return true;
                }
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    public ClipboardImagePasteResult ReadSupportedImages()
    {
        try
        {
            // A file drop wins over image data placed beside it; a drop with no usable files
            // returns a failure without trying the other formats.
            if (System.Windows.Clipboard.ContainsFileDropList())
            {
                return ReadImagesFromFileDrop();
            }

            if (System.Windows.Clipboard.ContainsData(PngClipboardFormat))
            {
                return ReadPngImage();
            }

            if (System.Windows.Clipboard.ContainsImage())
            {
                return ReadBitmapSourceImage();
            }

            if (System.Windows.Clipboard.ContainsData(DataFormats.Dib))
            {
                return ReadDibImage();
            }

            if (System.Windows.Clipboard.ContainsData(DataFormats.Bitmap))
            {
                return ReadWinBitmapImage();
            }

            return ClipboardImagePasteResult.Failure(
                "Clipboard does not contain an image.");
        }
        catch
        {
            return ClipboardImagePasteResult.Failure(
                "Cannot read image from clipboard.");
        }
    }

    private ClipboardImagePasteResult ReadImagesFromFileDrop()
    {
        var files = System.Windows.Clipboard.GetFileDropList();

        var images = new List<ClipboardImageItem>();
        var unsupportedExtensions = new List<string>();

        foreach (string file in files)
        {
            // Missing paths and files without a known image extension are skipped without a
            // message.
            if (!File.Exists(file))
            {
                continue;
            }

            string extension = Path.GetExtension(file);

            if (!KnownImageExtensions.Contains(extension))
            {
                continue;
            }

            if (!SupportedExtensions.Contains(extension))
            {
                unsupportedExtensions.Add(extension);
                continue;
            }

            // The file is decoded here, so a corrupt file throws, and the outer catch turns the
            // whole paste into the general failure.
            var bitmap = CreateBitmapFromFile(file);
            var format = MapExtensionToFormat(extension);

            images.Add(new ClipboardImageItem(bitmap, format, file));
        }

        // Any loaded image means success, and unsupported files in the same drop are then dropped
        // silently; for example, a.png plus b.gif gives one image.
        if (images.Count > 0)
        {
            return ClipboardImagePasteResult.Success(images);
        }

        if (unsupportedExtensions.Count > 0)
        {
            // Duplicates are removed ignoring case and the rest sorted; for example, .GIF, .gif
            // and .bmp become ".bmp, .GIF".
            string extensions = string.Join(
                ", ",
                unsupportedExtensions
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x));

            return ClipboardImagePasteResult.Failure(
                $"Unsupported image format in clipboard: {extensions}. Supported formats: .png, .jpg, .jpeg.");
        }

        return ClipboardImagePasteResult.Failure(
            "Clipboard does not contain a supported image.");
    }

    private ClipboardImagePasteResult ReadPngImage()
    {
        if (System.Windows.Clipboard.GetData(PngClipboardFormat) is not MemoryStream stream)
        {
            return ClipboardImagePasteResult.Failure(
                "Cannot read PNG image from clipboard.");
        }

        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad decodes the whole stream during EndInit, so the image no longer needs the
        // clipboard stream, and Freeze lets it cross threads.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();

        return ClipboardImagePasteResult.Success([
            new ClipboardImageItem(
                bitmap,
                ClipboardImageFormat.Png)
        ]);
    }

    /// <summary>
    /// Each non-file source tags its pixels as Png, whatever form the clipboard held them in.
    /// </summary>
    private ClipboardImagePasteResult ReadBitmapSourceImage()
    {
        BitmapSource? source = System.Windows.Clipboard.GetImage();

        if (source is null)
        {
            return ClipboardImagePasteResult.Failure(
                "Cannot read image from clipboard.");
        }

        source.Freeze();

        return ClipboardImagePasteResult.Success([
            new ClipboardImageItem(
                source,
                ClipboardImageFormat.Png)
        ]);
    }

    private ClipboardImagePasteResult ReadDibImage()
    {
        if (System.Windows.Clipboard.GetData(DataFormats.Dib) is not MemoryStream dibStream)
        {
            return ClipboardImagePasteResult.Failure(
                "Cannot read DIB image from clipboard.");
        }

        var bitmap = ConvertDibToBitmapSource(dibStream);

        if (bitmap is null)
        {
            return ClipboardImagePasteResult.Failure(
                "Clipboard image format is not supported.");
        }

        bitmap.Freeze();

        return ClipboardImagePasteResult.Success([
            new ClipboardImageItem(
                bitmap,
                ClipboardImageFormat.Png)
        ]);
    }

    private ClipboardImagePasteResult ReadWinBitmapImage()
    {
        if (System.Windows.Clipboard.GetData(DataFormats.Bitmap) is not Bitmap bitmap)
        {
            return ClipboardImagePasteResult.Failure(
                "Cannot read bitmap image from clipboard.");
        }

        var source = Imaging.CreateBitmapSourceFromHBitmap(
            bitmap.GetHbitmap(),
            IntPtr.Zero,
            Int32Rect.Empty,
            BitmapSizeOptions.FromEmptyOptions());

        source.Freeze();

        return ClipboardImagePasteResult.Success([
            new ClipboardImageItem(
                source,
                ClipboardImageFormat.Png)
        ]);
    }

    private static BitmapImage CreateBitmapFromFile(string filePath)
    {
        var bitmap = new BitmapImage();

        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.UriSource = new Uri(filePath, UriKind.Absolute);
        bitmap.EndInit();
        bitmap.Freeze();

        return bitmap;
    }

    private static bool IsKnownImageFile(string filePath)
    {
        string extension = Path.GetExtension(filePath);

        return KnownImageExtensions.Contains(extension);
    }

    /// <summary>
    /// Callers pass only extensions already checked against SupportedExtensions, so the throwing
    /// arm is reached only if the two lists disagree.
    /// </summary>
    private static ClipboardImageFormat MapExtensionToFormat(string extension)
    {
        return extension.ToLowerInvariant() switch
        {
            ".png" => ClipboardImageFormat.Png,
            ".jpg" => ClipboardImageFormat.Jpeg,
            ".jpeg" => ClipboardImageFormat.Jpeg,
            _ => throw new InvalidOperationException($"Unsupported extension: {extension}")
        };
    }

    private static BitmapSource? ConvertDibToBitmapSource(Stream dibStream)
    {
        using var dibMemoryStream = new MemoryStream();

        dibStream.CopyTo(dibMemoryStream);

        byte[] dibData = dibMemoryStream.ToArray();

        // 40 bytes is the size of a BITMAPINFOHEADER, the smallest header accepted here.
        if (dibData.Length < 40)
        {
            return null;
        }

        // The header's first four bytes hold its own size, and at least one byte must follow it.
        int headerSize = BitConverter.ToInt32(dibData, 0);

        if (headerSize < 40 || dibData.Length <= headerSize)
        {
            return null;
        }

        // Offset 16 is the compression field; only uncompressed data (0) is accepted, so
        // compressed or bit-field DIBs give null.
        int compression = BitConverter.ToInt32(dibData, 16);

        if (compression != 0)
        {
            return null;
        }

        int paletteSize = 0;
        // Offset 14 is the bit count; images of 8 bits or fewer are assumed to have a full palette
        // of 4-byte entries, e.g. 8 bits gives 256 × 4 = 1024 bytes, while 24 bits gives none.
        short bitCount = BitConverter.ToInt16(dibData, 14);

        if (bitCount <= 8)
        {
            paletteSize = (1 << bitCount) * 4;
        }

        // Pixel data must follow the header and palette, so at least one byte must remain after
        // both.
        if (headerSize + paletteSize >= dibData.Length)
        {
            return null;
        }

        using var bitmapFile = new MemoryStream();

        // Writes the 'B','M' signature that starts a BMP file header.
        bitmapFile.WriteByte(0x42);
        bitmapFile.WriteByte(0x4D);

        // The file size counts the 14-byte file header plus the DIB; e.g. a 40-byte header, a
        // 1024-byte palette and 10000 pixel bytes give 11078, with pixels at offset 14 + 40 + 1024
        // = 1078.
        int fileSize = 14 + dibData.Length;

        bitmapFile.Write(BitConverter.GetBytes(fileSize), 0, 4);
        // Four reserved bytes, left as zero.
        bitmapFile.Write(new byte[4], 0, 4);

        int pixelDataOffset = 14 + headerSize + paletteSize;

        bitmapFile.Write(BitConverter.GetBytes(pixelDataOffset), 0, 4);
        bitmapFile.Write(dibData, 0, dibData.Length);

        // Rewinds so the decoder reads from the signature; OnLoad decodes during EndInit, so
        // disposing this stream on return does not affect the bitmap.
        bitmapFile.Position = 0;

        var bitmap = new BitmapImage();

        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = bitmapFile;
        bitmap.EndInit();
        bitmap.Freeze();

        return bitmap;
    }
}
