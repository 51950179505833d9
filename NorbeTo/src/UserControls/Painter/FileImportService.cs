using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace NorbeTo.UserControls.Painter;

/// <summary>
/// File dialogs and loaders of the painter: images to add to the canvas, and grey images loaded
/// as a layer mask.
/// </summary>
internal sealed class FileImportService
{
    private const string ImageFilter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff|All files|*.*";
    private const string MaskFilter = "PNG or JPG|*.png;*.jpg;*.jpeg";

    /// <summary>Lets the user pick images and loads them; null when the dialog is cancelled.</summary>
    public IReadOnlyCollection<ImageSource>? ShowImageOpenDialog()
    {
        var dialog = new OpenFileDialog { Filter = ImageFilter, Multiselect = true };
        if (dialog.ShowDialog() != true)
        {
            return null;
        }

        return dialog.FileNames.Select(LoadImage).ToArray();
    }

    public string? ShowMaskOpenDialog()
    {
        var dialog = new OpenFileDialog { Filter = MaskFilter, Multiselect = false };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Loads an image scaled to width x height as one mask byte per pixel: the grey level
    /// (white = visible), times the image's own alpha.
    /// </summary>
    public byte[] LoadMaskPixels(string path, int width, int height)
    {
        BitmapSource image = LoadImage(path);
        BitmapSource scaled = new TransformedBitmap(
            image,
            new ScaleTransform((double)width / image.PixelWidth, (double)height / image.PixelHeight));
        var bgra = new FormatConvertedBitmap(scaled, PixelFormats.Bgra32, null, 0);
        var sourceWidth = Math.Min(width, bgra.PixelWidth);
        var sourceHeight = Math.Min(height, bgra.PixelHeight);
        var pixels = new byte[bgra.PixelWidth * bgra.PixelHeight * 4];
        bgra.CopyPixels(pixels, bgra.PixelWidth * 4, 0);

        var mask = new byte[width * height];
        for (var y = 0; y < height; y++)
        {
            var sourceY = Math.Min(sourceHeight - 1, y);
            for (var x = 0; x < width; x++)
            {
                var offset = (sourceY * bgra.PixelWidth + Math.Min(sourceWidth - 1, x)) * 4;
                var grey = (pixels[offset] * 114 + pixels[offset + 1] * 587 + pixels[offset + 2] * 299) / 1000;
                mask[y * width + x] = (byte)(grey * pixels[offset + 3] / 255);
            }
        }

        return mask;
    }

    /// <summary>Loads fully into memory, so the file is not held open.</summary>
    public BitmapImage LoadImage(string path)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.UriSource = new Uri(path, UriKind.Absolute);
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }
}
