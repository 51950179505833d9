using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NorbeTo.UserControls.Painter;

/// <summary>
/// Reads the images a drag-and-drop data object carries: image files, PNG data or a bitmap.
/// </summary>
internal sealed class DataObjectImageImportService(FileImportService fileImportService)
{
    private const string PngFormat = "PNG";

    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff"
    };

    public bool HasImageData(IDataObject data)
    {
        if (data.GetDataPresent(DataFormats.FileDrop))
        {
            return GetImageFiles(data).Any();
        }

        return data.GetDataPresent(PngFormat) || data.GetDataPresent(DataFormats.Bitmap);
    }

    /// <summary>Images that fail to load are skipped.</summary>
    public IReadOnlyCollection<ImageSource> ReadImages(IDataObject data)
    {
        var images = new List<ImageSource>();
        if (data.GetDataPresent(DataFormats.FileDrop))
        {
            foreach (var file in GetImageFiles(data))
            {
                try
                {
                    images.Add(fileImportService.LoadImage(file));
                }
                catch (Exception ex) when (ex is IOException or NotSupportedException or UnauthorizedAccessException or ArgumentException)
                {
                    PainterDebug.Write($"[Painter][Drop][FileSkipped] file={file} error={ex.Message}");
                }
            }

            return images;
        }

        if (data.GetDataPresent(PngFormat) && data.GetData(PngFormat) is Stream png)
        {
            var decoder = new PngBitmapDecoder(png, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            var frame = decoder.Frames[0];
            frame.Freeze();
            images.Add(frame);
        }
        else if (data.GetDataPresent(DataFormats.Bitmap) && data.GetData(DataFormats.Bitmap) is BitmapSource bitmap)
        {
            images.Add(bitmap);
        }

        return images;
    }

    private static IEnumerable<string> GetImageFiles(IDataObject data)
        => (data.GetData(DataFormats.FileDrop) as string[] ?? [])
            .Where(file => File.Exists(file) && ImageExtensions.Contains(Path.GetExtension(file)));
}
