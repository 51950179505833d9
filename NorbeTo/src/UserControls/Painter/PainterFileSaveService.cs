/*
 * Asks the user where to save through a dialog, then encodes a bitmap as PNG or JPEG on a
 * background thread and writes it to disk. Both public entry points show the dialog first. If the
 * user cancels, they return without invoking the callback or producing a bitmap. The bitmap is
 * frozen before work moves to the pool thread. JPEG output first flattens transparency onto white,
 * because the encoder receives a 24-bit image with no alpha.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace NorbeTo.UserControls.Painter;

internal sealed class PainterFileSaveService
{
    /// <summary>
    /// The caller decides at save time whether a fresh render is needed; otherwise the bitmap it
    /// already holds is used. A null result ends the save silently even though the dialog was
    /// accepted.
    /// </summary>
    public async Task SaveLatestBitmapWithDialogAsync(
        Func<Task<BitmapSource>> renderLatest,
        Func<BitmapSource?> currentBitmap,
        Func<bool> shouldRenderLatest,
        Action? saveAccepted = null)
    {
        var target = ShowSaveDrawingDialog();
        if (!target.HasValue)
            return;

        // Runs before any rendering, so the callback fires even when the bitmap later turns out
        // null and nothing is written.
        saveAccepted?.Invoke();

        // ConfigureAwait(true) resumes on the calling context, so currentBitmap and the freeze run
        // back on the thread that started the save.
        var bitmap = shouldRenderLatest()
            ? await renderLatest().ConfigureAwait(true)
            : currentBitmap();

        if (bitmap is null)
            return;

        await SaveBitmapToFileAsync(FreezeBitmapForBackgroundUse(bitmap), target.Value.FileName, target.Value.Format).ConfigureAwait(true);
    }

    public async Task SaveBitmapWithDialogAsync(BitmapSource bitmap, string? suggestedFileName = null, string dialogTitle = "Save drawing", Action? saveAccepted = null)
    {
        var target = ShowSaveDrawingDialog(dialogTitle, suggestedFileName);
        if (!target.HasValue)
            return;

        saveAccepted?.Invoke();
        await SaveBitmapToFileAsync(FreezeBitmapForBackgroundUse(bitmap), target.Value.FileName, target.Value.Format).ConfigureAwait(true);
    }

    /// <summary>
    /// Freezing lets SaveBitmapToFileAsync read the bitmap from a pool thread. A bitmap that cannot
    /// be frozen is passed through unchanged.
    /// </summary>
    private static BitmapSource FreezeBitmapForBackgroundUse(BitmapSource bitmap)
    {
        if (bitmap.CanFreeze && !bitmap.IsFrozen)
            bitmap.Freeze();

        return bitmap;
    }

    private static SaveDrawingTarget? ShowSaveDrawingDialog(string title = "Save drawing", string? suggestedFileName = null)
    {
        var dialog = new SaveFileDialog
        {
            Title = title,
            FileName = string.IsNullOrWhiteSpace(suggestedFileName)
                ? $"RalroVel_Drawing_{DateTime.Now:yyyyMMdd_HHmmss}.png"
                : suggestedFileName,
            DefaultExt = ".png",
            Filter = "PNG image (*.png)|*.png|JPEG image (*.jpg;*.jpeg)|*.jpg;*.jpeg",
            AddExtension = true,
            CheckPathExists = true,
            OverwritePrompt = true
        };

        if (dialog.ShowDialog() != true)
            return null;

        var selectedExtension = Path.GetExtension(dialog.FileName);
        // Either the JPEG filter or a .jpg/.jpeg name selects JPEG, and the extension is then
        // forced to match. For example, "a.png" saved under the JPEG filter becomes "a.jpg", and
        // "sketch.bmp" under the PNG filter becomes "sketch.png".
        var format = dialog.FilterIndex == 2 ||
                     selectedExtension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) ||
                     selectedExtension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)
            ? SaveDrawingFormat.Jpeg
            : SaveDrawingFormat.Png;
        var path = format == SaveDrawingFormat.Jpeg
            ? selectedExtension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) ||
              selectedExtension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)
                ? dialog.FileName
                : Path.ChangeExtension(dialog.FileName, ".jpg")
            : selectedExtension.Equals(".png", StringComparison.OrdinalIgnoreCase)
                ? dialog.FileName
                : Path.ChangeExtension(dialog.FileName, ".png");
        return new SaveDrawingTarget(path, format);
    }

    private static Task SaveBitmapToFileAsync(BitmapSource bitmap, string path, SaveDrawingFormat format)
    {
        return Task.Run(() =>
        {
            // Creates the folder if it is missing when the write starts; a bare file name yields
            // an empty directory and skips this step.
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            BitmapEncoder encoder = format switch
            {
                SaveDrawingFormat.Jpeg => new JpegBitmapEncoder { QualityLevel = 95 },
                _ => new PngBitmapEncoder()
            };
            encoder.Frames.Add(BitmapFrame.Create(format == SaveDrawingFormat.Jpeg ? CreateWhiteBackgroundBitmap(bitmap) : bitmap));

            // FileMode.Create truncates an existing file, which the dialog's overwrite prompt has
            // already let the user confirm.
            using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            encoder.Save(stream);
        });
    }

    private enum SaveDrawingFormat
    {
        Png,
        Jpeg
    }

    /// <summary>
    /// Pairs the final path, whose extension already matches the format, with that format.
    /// </summary>
    private readonly record struct SaveDrawingTarget(string FileName, SaveDrawingFormat Format);

    private static BitmapSource CreateWhiteBackgroundBitmap(BitmapSource source)
    {
        if (source.Format != System.Windows.Media.PixelFormats.Pbgra32)
        {
            source = new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Pbgra32, null, 0);
            source.Freeze();
        }

        // Pbgra32 stores four bytes per pixel and the copy uses a tightly packed stride, so row y
        // starts at y * width * 4.
        var stride = source.PixelWidth * 4;
        var pixels = new byte[source.PixelHeight * stride];
        source.CopyPixels(pixels, stride, 0);

        var rgbStride = source.PixelWidth * 3;
        var rgb = new byte[source.PixelHeight * rgbStride];
        for (var y = 0; y < source.PixelHeight; y++)
        {
            var sourceOffset = y * stride;
            var targetOffset = y * rgbStride;
            for (var x = 0; x < source.PixelWidth; x++)
            {
                // Channels are premultiplied, so adding 255 - alpha composites over white without
                // overflow. For example, blue 64 at alpha 128 gives 64 + 127 = 191, and a fully
                // transparent pixel becomes 255.
                var alpha = pixels[sourceOffset + 3];
                var background = 255 - alpha;
                // Bytes are read and written in blue, green, red order, which matches both Pbgra32
                // and Bgr24.
                rgb[targetOffset++] = (byte)(pixels[sourceOffset] + background);
                rgb[targetOffset++] = (byte)(pixels[sourceOffset + 1] + background);
                rgb[targetOffset++] = (byte)(pixels[sourceOffset + 2] + background);
                sourceOffset += 4;
            }
        }

        // Reuses the source DPI so the flattened image keeps the same resolution metadata as the
        // drawing.
        var result = BitmapSource.Create(source.PixelWidth, source.PixelHeight, source.DpiX, source.DpiY, System.Windows.Media.PixelFormats.Bgr24, null, rgb, rgbStride);
        result.Freeze();
        return result;
    }
}
