/*
 * Loads images from local paths, file URIs and HTTP(S) URLs, and turns them into resized, blurred
 * or re-encoded results: frozen WPF bitmaps, Base64 JPEG text, or JPEG/PNG files on disk. Two
 * toolkits work side by side: ImageSharp decodes, resizes, blurs and encodes, and WPF imaging
 * builds BitmapSource/BitmapImage objects, renders visuals and encodes JPEG. Data crosses between
 * the two as packed Bgra32 pixel buffers (4 bytes per pixel, stride = width × 4). The static
 * constructor creates one shared HttpClient and a single-slot semaphore, and several callers use
 * them. Blurred thumbnails are cached under a SHA-1 name built from the source and the settings,
 * so a repeat request returns the existing file. Most methods catch their own errors and return
 * null.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Formats.Png;
using System.Runtime.ExceptionServices;
using Microsoft.Win32;
using BitmapPalette = System.Windows.Media.Imaging.BitmapPalette;
using Brushes = System.Windows.Media.Brushes;
using DrawingContext = System.Windows.Media.DrawingContext;
using DrawingVisual = System.Windows.Media.DrawingVisual;
using JpegBitmapEncoder = System.Windows.Media.Imaging.JpegBitmapEncoder;
using PixelFormats = System.Windows.Media.PixelFormats;
using RenderTargetBitmap = System.Windows.Media.Imaging.RenderTargetBitmap;
using ResizeMode = SixLabors.ImageSharp.Processing.ResizeMode;

namespace NorbeTo.Core.Utils;

public static class ImageProcessing
{
    /// <summary>
    /// Shared download client used by LoadBitmapFromUriAsync and CreateThumbnailToTempImageSharp.
    /// The static constructor sets it to decompress gzip/deflate and to time out after 15 s.
    /// LoadBitmapImage builds its own client instead of using this one.
    /// </summary>
    private static readonly HttpClient _thumbHttp;
    /// <summary>
    /// Starts with count 1 and allows at most 1, so only one LoadBitmapFromUriAsync call at a time
    /// reads and decodes; other callers wait their turn.
    /// </summary>
    private static readonly System.Threading.SemaphoreSlim _decodeGate;

    /// <summary>
    /// Returns the path of a cached, blurred JPEG of a local image scaled to targetWidth, or null.
    /// It returns null for a blank path, a width of 10 or less, a missing file, a path
    /// FileExtensions.IsImageFilePath rejects, cancellation, or any exception, including the
    /// OperationCanceledException thrown by the cancellable reads and save.
    /// </summary>
    public static async Task<string?> BlurImage(string filePath, int targetWidth, int blurRadius = 30, int jpegQuality = 70, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return null;

        if (targetWidth <= 10)
            return null;

        // Normalising to a full path makes a relative and an absolute spelling of the same file
        // share one cache key.
        string fullPath = Path.GetFullPath(filePath);
        if (!File.Exists(fullPath))
            return null;

        if (!FileExtensions.IsImageFilePath(fullPath))
            return null;

        string cacheDir = AppPaths.TempPathProcessedBlurredThumbnails;
        // Height is passed as 0 because it follows from the source aspect ratio. The key depends
        // only on the path and the settings, not on the file's content, and a cached file is
        // returned before the source is read.
        string key = $"{HashKey(fullPath, targetWidth, 0, blurRadius, jpegQuality)}.jpg";
        string outPath = Path.Combine(cacheDir, key);

        if (File.Exists(outPath))
            return outPath;

        Directory.CreateDirectory(cacheDir);

        try
        {
            if (ct.IsCancellationRequested)
                return null;

            byte[] data = await File.ReadAllBytesAsync(fullPath, ct).ConfigureAwait(false);
            if (data.Length == 0 || ct.IsCancellationRequested)
                return null;

            using Image<Rgba32> img = Image.Load<Rgba32>(data);

            if (img.Width <= 0 || img.Height <= 0)
                return null;

            // Example: a 4000×3000 source at targetWidth 400 gives scale 0.1 and height 300.
            // Math.Max keeps a very wide image from reaching 0, e.g. 5000×2 at width 100 rounds
            // 0.04 to 0 and becomes 1.
            double scale = (double)targetWidth / img.Width;
            int targetHeight = Math.Max(1, (int)Math.Round(img.Height * scale));

            img.Mutate(ctx =>
            {
                // ResizeMode.Max keeps the aspect ratio inside the box; the box already has the
                // source's aspect, so the result is the computed size.
                ctx.Resize(new ResizeOptions
                {
                    Mode = ResizeMode.Max,
                    Size = new SixLabors.ImageSharp.Size(targetWidth, targetHeight)
                });

                if (blurRadius > 0)
                {
                    // The blur is capped from the shorter side read here. For example, a shorter
                    // side of 61 gives maxSigma 10, so a blurRadius of 30 is applied as sigma 10.
                    // Sides of 1 or less skip the blur.
                    int minSide = Math.Min(img.Width, img.Height);
                    if (minSide > 1)
                    {
                        float maxSigma = (minSide - 1) / 6.0f;
                        // blurRadius is clamped to 0–100 before the size cap, and sigmas of 0.01
                        // or less skip the blur step.
                        float sigma = Math.Clamp((float)blurRadius, 0f, 100f);
                        sigma = Math.Min(sigma, maxSigma);

                        if (sigma > 0.01f)
                            ctx.GaussianBlur(sigma);
                    }
                }
            });

            // Encoding goes to a ".part" file that is then moved into place, so the File.Exists
            // cache check never finds a half-written JPEG. The finally block removes a leftover
            // ".part" after a failure or cancellation.
            string tempPath = outPath + ".part";

            try
            {
                // No metadata is written: ImageSharp 2.1 encodes what the image carries, so the
                // profiles are dropped first.
                img.Metadata.ExifProfile = null;
                img.Metadata.IccProfile = null;
                img.Metadata.IptcProfile = null;
                img.Metadata.XmpProfile = null;
                // The quality is clamped to 1–100, so 0 is written as 1 and 150 as 100.
                JpegEncoder encoder = new JpegEncoder
                {
                    Quality = Math.Clamp(jpegQuality, 1, 100)
                };

                await using FileStream fs = new FileStream(
                    tempPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 1 << 16,
                    options: FileOptions.Asynchronous | FileOptions.SequentialScan);

                await img.SaveAsync(fs, encoder, ct).ConfigureAwait(false);
                await fs.FlushAsync(ct).ConfigureAwait(false);
                // The stream is disposed before File.Move so the handle on the temp file is
                // closed; the second dispose at the end of the await using scope does nothing
                // more.
                await fs.DisposeAsync().ConfigureAwait(false);

                // overwrite: true lets a concurrent call that produced the same key replace the
                // file instead of failing.
                File.Move(tempPath, outPath, overwrite: true);
            }
            finally
            {
                if (File.Exists(tempPath))
                {
                    try { File.Delete(tempPath); } catch { }
                }
            }

            return outPath;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads bytes from a file URI or over HTTP(S) through the shared client, then decodes them
    /// with DecodeBitmap. It returns null for a null URI, a missing file, cancellation, an empty
    /// download or any error, and never throws.
    /// </summary>
    public static async Task<BitmapSource> LoadBitmapFromUriAsync(Uri uri, int? decodePixelWidth = null, int? decodePixelHeight = null, CancellationToken ct = default)
    {
        if (uri is null)
            return null;

        // acquired makes the finally block release the gate only after WaitAsync has succeeded.
        // WaitAsync gets no token, so waiting itself cannot be cancelled; ct is checked once the
        // slot is held.
        bool acquired = false;
        try
        {
            await _decodeGate.WaitAsync().ConfigureAwait(false);
            acquired = true;

            if (ct.IsCancellationRequested)
                return null;

            byte[] bytes;

            if (uri.IsFile)
            {
                string p = uri.LocalPath;
                if (!File.Exists(p))
                    return null;

                await using FileStream fs = new FileStream(
                    p,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    bufferSize: 1 << 16,
                    options: FileOptions.SequentialScan | FileOptions.Asynchronous);

                // The file is copied into memory, and the file stream is disposed at the end of
                // this block, so the file is closed before decoding starts.
                await using MemoryStream ms = new MemoryStream();
                await fs.CopyToAsync(ms, ct).ConfigureAwait(false);
                bytes = ms.ToArray();
            }
            else
            {
                bytes = await _thumbHttp.GetByteArrayAsync(uri, ct).ConfigureAwait(false);
            }

            if (ct.IsCancellationRequested || bytes.Length == 0)
                return null;

            // Decoding also runs while the gate is held, so both downloads and decodes are
            // serialised.
            return DecodeBitmap(bytes, decodePixelWidth, decodePixelHeight);
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            if (acquired)
                _decodeGate.Release();
        }
    }

    /// <summary>
    /// Decodes with ImageSharp as Bgra32, optionally rescales, and wraps the pixels in a 96-DPI
    /// Bgra32 BitmapSource. The bitmap is frozen so other threads, such as the UI thread, can use
    /// it. Decode exceptions propagate to the caller.
    /// </summary>
    private static BitmapSource DecodeBitmap(byte[] bytes, int? decodePixelWidth, int? decodePixelHeight)
    {
        using Image<Bgra32> src = Image.Load<Bgra32>(bytes);

        if (src.Width <= 0 || src.Height <= 0)
            return null;

        // Width wins when both hints are set, and the other side keeps the aspect ratio. Example:
        // 1920×1080 with width 480 gives scale 0.25 and height 270. No resize happens when the
        // width already matches.
        if (decodePixelWidth is > 0)
        {
            int targetW = decodePixelWidth.Value;
            double scale = (double)targetW / src.Width;
            int targetH = Math.Max(1, (int)Math.Round(src.Height * scale));

            if (targetW != src.Width)
                src.Mutate(x => x.Resize(targetW, targetH));
        }
        else if (decodePixelHeight is > 0)
        {
            int targetH = decodePixelHeight.Value;
            double scale = (double)targetH / src.Height;
            int targetW = Math.Max(1, (int)Math.Round(src.Width * scale));

            if (targetH != src.Height)
                src.Mutate(x => x.Resize(targetW, targetH));
        }

        int w = src.Width;
        int h = src.Height;
        // Bgra32 uses 4 bytes per pixel with rows packed, so the buffer is exactly width × height
        // × 4 bytes. Both CopyPixelDataTo and BitmapSource.Create rely on that layout.
        int stride = w * 4;
        byte[] pixels = new byte[stride * h];
        src.CopyPixelDataTo(pixels);

        BitmapSource bmp = BitmapSource.Create(
            pixelWidth: w,
            pixelHeight: h,
            dpiX: 96d,
            dpiY: 96d,
            pixelFormat: PixelFormats.Bgra32,
            palette: null,
            pixels: pixels,
            stride: stride);

        bmp.Freeze();
        return bmp;
    }

    /// <summary>
    /// Returns Base64 JPEG text at quality 80. An image that HasAlpha reports as transparent is
    /// first drawn over opaque white, because JPEG has no alpha and transparent areas would
    /// otherwise not come out as white.
    /// </summary>
    public static string BitmapToFlattenJpgBase64(BitmapSource bmp)
    {
        bool alpha = HasAlpha(bmp);

        BitmapSource flatten = bmp;

        if (alpha)
        {
            DrawingVisual dv = new DrawingVisual();

            using (DrawingContext dc = dv.RenderOpen())
            {
                dc.DrawRectangle(
                    brush: Brushes.White,
                    pen: null,
                    rectangle: new Rect(0, 0, bmp.Width, bmp.Height));

                // The drawing uses device-independent sizes and the render target uses the source
                // DPI, so for any DPI the image fills the target exactly.
                dc.DrawImage(
                    imageSource: bmp,
                    rectangle: new Rect(0, 0, bmp.Width, bmp.Height));
            }

            // Pixel size and DPI come from the source, so the render keeps the original pixel
            // dimensions. Pbgra32 is the pixel format RenderTargetBitmap supports.
            RenderTargetBitmap rtb = new RenderTargetBitmap(
                bmp.PixelWidth,
                bmp.PixelHeight,
                bmp.DpiX,
                bmp.DpiY,
                PixelFormats.Pbgra32);

            rtb.Render(dv);
            rtb.Freeze();
            flatten = rtb;
        }

        using MemoryStream ms = new MemoryStream();

        JpegBitmapEncoder jpeg = new JpegBitmapEncoder { QualityLevel = 80 };
        jpeg.Frames.Add(BitmapFrame.Create(flatten));
        jpeg.Save(ms);

        return Convert.ToBase64String(ms.ToArray());
    }

    /// <summary>
    /// Only Bgra32, Pbgra32, or a palette with a colour whose A is below 255 counts as transparent.
    /// Every other format reports false, so such images are encoded without the white backdrop.
    /// </summary>
    private static bool HasAlpha(BitmapSource bmp)
    {
        PixelFormat fmt = bmp.Format;

        if (fmt == PixelFormats.Bgra32 || fmt == PixelFormats.Pbgra32)
            return true;

        if (bmp.Palette?.Colors != null)
        {
            if (bmp.Palette.Colors.Any(c => c.A < 255))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Decodes the stream, scales and centre-crops it to exactly width×height, and writes a JPEG.
    /// Setting Position to 0 requires a seekable stream. Example: 2000×1000 to 1024×1024 scales to
    /// 2048×1024 and trims 512 px from each side. A null input or a blank path throws
    /// ArgumentNullException.
    /// </summary>
    public static void SaveJpegFromStream(
        Stream input,
        string outputPath,
        int width = 1024,
        int height = 1024,
        int jpegQuality = 95)
    {
        if (input == null) throw new ArgumentNullException(nameof(input));
        if (string.IsNullOrWhiteSpace(outputPath)) throw new ArgumentNullException(nameof(outputPath));

        Directory.CreateDirectory(Path.GetDirectoryName(outputPath!)!);

        input.Position = 0;
        using var img = Image.Load<Rgba32>(input);

        img.Mutate(ctx => ctx.Resize(new ResizeOptions
        {
            Size = new SixLabors.ImageSharp.Size(width, height),
            Mode = ResizeMode.Crop,
            Position = AnchorPositionMode.Center
        }));

        // The white canvas, of the resized image's size, flattens any alpha before JPEG encoding.
        // A new canvas carries no metadata, so none is written.
        using var canvas = new Image<Rgba32>(width, height, SixLabors.ImageSharp.Color.White);
        canvas.Mutate(c => c.DrawImage(img, 1f));
        JpegEncoder jpegEncoder = new JpegEncoder { Quality = Math.Clamp(jpegQuality, 1, 100) };
        canvas.Save(outputPath, jpegEncoder);
    }

    /// <summary>
    /// Saves a bitmap as PNG or JPEG, chosen by the file extension, and returns the path written.
    /// With no outputPath it asks through a save dialog, with the owner window if one is given.
    /// Every error, including an unsupported extension and an existing file when overwrite is false
    /// (CreateNew), is caught and returns null.
    /// </summary>
    public static string? SaveBitmapImageOnDiskInDialogWindow(
    BitmapSource bitmap,
    string? outputPath = null,
    int jpegQuality = 100,
    Window? owner = null,
    string suggestedFileName = "image",
    bool overwrite = true)
    {
        try
        {
            if (bitmap is null || bitmap.PixelWidth <= 0 || bitmap.PixelHeight <= 0)
                return null;

            string? finalPath = outputPath;

            if (string.IsNullOrWhiteSpace(finalPath))
            {
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Zapisz obraz",
                    AddExtension = true,
                    FileName = string.IsNullOrWhiteSpace(suggestedFileName) ? "image" : suggestedFileName,
                    DefaultExt = ".png",
                    Filter = "PNG Image (*.png)|*.png|JPEG Image (*.jpg;*.jpeg)|*.jpg;*.jpeg",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                    OverwritePrompt = overwrite,
                    ValidateNames = true
                };

                // ShowDialog returns false or null when the user cancels or closes the dialog, and
                // both lead to null here.
                bool? ok = owner is null ? dlg.ShowDialog() : dlg.ShowDialog(owner);
                if (ok != true)
                    return null;

                finalPath = dlg.FileName;
            }

            // For a bare file name the directory part is empty, and passing it to CreateDirectory
            // would throw, hence the check.
            string dir = Path.GetDirectoryName(finalPath!)!;
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            string ext = Path.GetExtension(finalPath)?.ToLowerInvariant();
            if (string.IsNullOrEmpty(ext))
                throw new ArgumentException("Brak rozszerzenia pliku. Użyj .png lub .jpg/.jpeg.", nameof(outputPath));

            // JPEG quality is capped at 95 here, so the default of 100 is written as 95. PNG
            // output has no compression (see ConvertToPngBytes).
            byte[] data = ext switch
            {
                ".png" => ConvertToPngBytes(bitmap),
                ".jpg" or ".jpeg" => ConvertToJpegBytes(bitmap, quality: Math.Clamp(jpegQuality, 1, 95)),
                _ => throw new NotSupportedException($"Nieobsługiwany format '{ext}'. Użyj .png lub .jpg/.jpeg.")
            };

            FileMode mode = overwrite ? FileMode.Create : FileMode.CreateNew;

            using var fs = new FileStream(
                finalPath!,
                mode,
                FileAccess.Write,
                FileShare.Read);

            fs.Write(data, 0, data.Length);
            // flushToDisk asks the OS to write its buffers to the device before the path is
            // returned.
            fs.Flush(flushToDisk: true);

            return finalPath;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Runs FilePathToBitmapImage on the thread pool. The blank-path check throws at once rather
    /// than returning a faulted task. ct is checked only before and after the decode, so a decode
    /// already running is not interrupted. The result is frozen and can be used on any thread.
    /// </summary>
    public static Task<BitmapImage> FilePathToBitmapImageAsync(string filePath, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentNullException(nameof(filePath));

        return Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            var img = FilePathToBitmapImage(filePath);
            ct.ThrowIfCancellationRequested();
            return img;
        }, ct);
    }

    /// <summary>
    /// Loads a file as a frozen BitmapImage turned upright. The first pass reads only the EXIF
    /// orientation, and any failure there leaves no rotation. The second pass decodes the pixels
    /// with that rotation. If the second pass fails, the original error is replaced by a generic
    /// Exception.
    /// </summary>
    public static BitmapImage FilePathToBitmapImage(this string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentNullException(nameof(filePath));

        Rotation rotation = Rotation.Rotate0;

        try
        {
            using (var stream = File.OpenRead(filePath))
            {
                BitmapDecoder decoder = BitmapDecoder.Create(
                    stream,
                    BitmapCreateOptions.PreservePixelFormat,
                    BitmapCacheOption.OnLoad);

                BitmapMetadata? metadata = decoder.Frames[0].Metadata as BitmapMetadata;
                if (metadata is not null)
                {
                    object? orientationValue = null;

                    // Tries WIC's policy name first, then the raw EXIF path where tag 274 is
                    // Orientation.
                    if (metadata.ContainsQuery("System.Photo.Orientation"))
                        orientationValue = metadata.GetQuery("System.Photo.Orientation");
                    else if (metadata.ContainsQuery("/app1/ifd/{ushort=274}"))
                        orientationValue = metadata.GetQuery("/app1/ifd/{ushort=274}");

                    // WIC may return the tag as ushort or int. Anything else, including a missing
                    // tag, is treated as 1 (upright).
                    int orientation =
                        orientationValue is ushort us ? us :
                        orientationValue is int i ? i :
                        1;

                    // Only the pure rotations are applied. Mirrored orientations (2, 4, 5, 7) and
                    // unknown values load with no rotation.
                    rotation = orientation switch
                    {
                        3 => Rotation.Rotate180,
                        6 => Rotation.Rotate90,
                        8 => Rotation.Rotate270,
                        _ => Rotation.Rotate0
                    };
                }
            }
        }
        catch
        {
        }

        try
        {
            using var fs = File.OpenRead(filePath);

            var img = new BitmapImage();
            img.BeginInit();
            // OnLoad reads the whole stream during EndInit, so disposing fs when the method
            // returns is allowed, and Freeze then succeeds.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
            img.StreamSource = fs;
            img.Rotation = rotation;
            img.UriSource = null;
            img.EndInit();
            img.Freeze();
            return img;
        }
        catch
        {
            throw new Exception("Cannot process this image");
        }
    }

    /// <summary>
    /// Copies any BitmapSource into a frozen BitmapImage by encoding it to PNG in memory and
    /// decoding it again. With OnLoad the pixels are read before the MemoryStream is disposed.
    /// </summary>
    public static BitmapImage BitmapSourceToBitmapImage(BitmapSource src)
    {
        using var ms = new MemoryStream();
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(src));
        enc.Save(ms);
        ms.Position = 0;

        var bi = new BitmapImage();
        bi.BeginInit();
        bi.CacheOption = BitmapCacheOption.OnLoad;
        bi.StreamSource = ms;
        bi.EndInit();
        bi.Freeze();
        return bi;
    }

    /// <summary>
    /// BitmapImage detects the format from the stream's content, so any format WPF can decode loads
    /// here, not only PNG.
    /// </summary>
    public static BitmapImage PngBytesToBitmapImage(this byte[] pngBytes)
    {
        using var ms = new MemoryStream(pngBytes);
        var bi = new BitmapImage();
        bi.BeginInit();
        bi.CacheOption = BitmapCacheOption.OnLoad;
        bi.StreamSource = ms;
        bi.EndInit();
        bi.Freeze();
        return bi;
    }

    /// <summary>
    /// IgnoreImageCache makes WPF re-read the URI rather than reuse a cached image, so a changed
    /// file at the same path loads fresh. The bitmap is not frozen, so it stays tied to the thread
    /// that created it.
    /// </summary>
    public static BitmapImage LoadBitmapFromUri(Uri uri)
    {
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.UriSource = uri;
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
        bmp.EndInit();
        return bmp;
    }

    /// <summary>
    /// Produces JPEG bytes through ImageSharp. The source is converted to Bgra32 when needed, its
    /// pixels are copied out and then cloned to Rgba32 for encoding. Alpha is not flattened onto a
    /// background here; the quality is clamped to 1–100.
    /// </summary>
    public static byte[] ConvertToJpegBytes(BitmapSource source, int quality = 96)
    {
        if (source is null) throw new ArgumentNullException(nameof(source));

        BitmapSource converted = source;
        // FormatConvertedBitmap guarantees the 4-byte Bgra32 layout that the stride and
        // Image.LoadPixelData<Bgra32> below assume.
        if (converted.Format != PixelFormats.Bgra32)
        {
            FormatConvertedBitmap fcb = new FormatConvertedBitmap();
            fcb.BeginInit();
            fcb.Source = converted;
            fcb.DestinationFormat = PixelFormats.Bgra32;
            fcb.EndInit();
            fcb.Freeze();
            converted = fcb;
        }

        int w = converted.PixelWidth;
        int h = converted.PixelHeight;
        int stride = w * 4;
        byte[] pixels = new byte[stride * h];
        converted.CopyPixels(pixels, stride, 0);

        using var img = Image.LoadPixelData<Bgra32>(pixels, width: w, height: h);
        using var rgba = img.CloneAs<Rgba32>();

        // Pixels loaded from a buffer carry no metadata; ImageSharp 2.1 writes baseline JPEG
        // interleaved.
        var jpegEncoder = new JpegEncoder
        {
            Quality = Math.Clamp(quality, 1, 100)
        };

        using var ms = new MemoryStream();
        rgba.Save(ms, jpegEncoder);
        return ms.ToArray();
    }

    /// <summary>
    /// Produces PNG bytes with alpha through the same Bgra32 pixel copy as ConvertToJpegBytes.
    /// NoCompression gives larger files but fast encoding; SaveBitmapToTemp and the save dialog use
    /// this output.
    /// </summary>
    public static byte[] ConvertToPngBytes(BitmapSource source)
    {
        if (source is null) throw new ArgumentNullException(nameof(source));

        BitmapSource converted = source;
        if (converted.Format != PixelFormats.Bgra32)
        {
            FormatConvertedBitmap fcb = new FormatConvertedBitmap();
            fcb.BeginInit();
            fcb.Source = converted;
            fcb.DestinationFormat = PixelFormats.Bgra32;
            fcb.EndInit();
            fcb.Freeze();
            converted = fcb;
        }

        int w = converted.PixelWidth;
        int h = converted.PixelHeight;
        int stride = w * 4;
        byte[] pixels = new byte[stride * h];
        converted.CopyPixels(pixels, stride, 0);

        using var img = Image.LoadPixelData<Bgra32>(pixels, width: w, height: h);

        var pngEncoder = new PngEncoder
        {
            ColorType = PngColorType.RgbWithAlpha, CompressionLevel = PngCompressionLevel.NoCompression
        };
        using var ms = new MemoryStream();
        img.Save(ms, pngEncoder);
        return ms.ToArray();
    }

    /// <summary>
    /// Builds a blurred JPEG with WPF and returns its file URI string, or null on any failure. The
    /// source is decoded at a reduced size, fitted inside targetWidth×targetHeight with its aspect
    /// kept, blurred with BlurEffect, and written to the blurred-thumbnail cache. WPF controls must
    /// be created on an STA thread; elsewhere the constructor throws and the method returns null.
    /// </summary>
    public static string CreateBlurredThumbnailToTemp(
        string thumbnailUrl, 
        int targetWidth, 
        int targetHeight, 
        int blurRadius = 30,    
        int jpegQuality = 70)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(thumbnailUrl))
                return null!;

            BitmapImage src = null!;

            int wHint = targetWidth > 0 ? targetWidth : 0;
            int hHint = targetHeight > 0 ? targetHeight : 0;

            // Each fallback runs only if the previous attempt returned null: decode by width, then
            // by height, then at full size.
            if (wHint > 0)
                src = LoadBitmapImage(thumbnailUrl, decodePixelWidth: wHint);

            if (src == null && hHint > 0)
                src = LoadBitmapImage(thumbnailUrl, decodePixelHeight: hHint);

            if (src == null)
                src = LoadBitmapImage(thumbnailUrl);

            if (src is null || src.PixelWidth == 0 || src.PixelHeight == 0)
                return null!;

            // With any non-positive target the output is half the decoded size, e.g. 800×600
            // becomes 400×300.
            if (targetWidth <= 0 || targetHeight <= 0)
            {
                targetWidth = Math.Max(1, src.PixelWidth / 2);
                targetHeight = Math.Max(1, src.PixelHeight / 2);
            }

            // The smaller ratio keeps the image inside the box. Example: a decoded 800×600 source
            // with a 400×400 target gives min(0.5, 0.667) = 0.5, so 400×300.
            double scale = Math.Min(
                (double)targetWidth / src.PixelWidth,
                (double)targetHeight / src.PixelHeight);

            int w = Math.Max(1, (int)Math.Round(src.PixelWidth * scale));
            int h = Math.Max(1, (int)Math.Round(src.PixelHeight * scale));

            string dir = AppPaths.TempPathProcessedBlurredThumbnails;
            // The key uses the computed w and h, so the same URL at another size or blur gets its
            // own cached file.
            string key = $"{HashKey(thumbnailUrl, w, h, blurRadius, jpegQuality)}.jpg";
            string outPath = Path.Combine(dir, key);

            if (File.Exists(outPath))
                return new Uri(outPath).AbsoluteUri;

            Directory.CreateDirectory(dir);

            // Width and Height already match the image's aspect ratio, so UniformToFill fills the
            // box without cropping much. The blur radius is clamped to 0–100.
            System.Windows.Controls.Image img = new System.Windows.Controls.Image
            {
                Source = src,
                Stretch = Stretch.UniformToFill,
                Width = w,
                Height = h,
                Effect = new BlurEffect { Radius = Math.Max(0, Math.Min(blurRadius, 100)) }
            };

            // The control is not part of a window, so layout has to run by hand; without Measure
            // and Arrange it would render at zero size.
            img.Measure(new System.Windows.Size(w, h));
            img.Arrange(new Rect(0, 0, w, h));

            // At 96 DPI, one device-independent unit equals one pixel, so the w×h layout matches
            // the w×h bitmap.
            RenderTargetBitmap rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(img);

            rtb.Freeze();

            using (var fs = new FileStream(outPath, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                JpegBitmapEncoder enc = new JpegBitmapEncoder
                {
                    QualityLevel = Math.Max(1, Math.Min(jpegQuality, 100))
                };
                enc.Frames.Add(BitmapFrame.Create(rtb));
                enc.Save(fs);
            }

            return new Uri(outPath).AbsoluteUri;
        }
        catch
        {
            return null!;
        }
    }

    public static string? CreateThumbnailToTempImageSharp(string thumbnailUrl, int? targetWidth = null, int? targetHeight = null, int blurRadius = 0, int jpegQuality = 85)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(thumbnailUrl))
                return null;

            var wIn = targetWidth.HasValue && targetWidth.Value > 0;
            var hIn = targetHeight.HasValue && targetHeight.Value > 0;

            if (!wIn && !hIn)
                throw new ArgumentException("At least targetWidth or targetHeight must be provided and > 0.");

            byte[] data;

            if (thumbnailUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                thumbnailUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // Blocks the calling thread on the shared client until the download ends or the 15
                // s timeout passes.
                data = _thumbHttp.GetByteArrayAsync(thumbnailUrl).GetAwaiter().GetResult();
                if (data is null || data.Length == 0) return null!;
            }
            else
            {
                string? path;

                if (thumbnailUrl.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                    path = new Uri(thumbnailUrl, UriKind.Absolute).LocalPath;
                else
                    path = Path.IsPathRooted(thumbnailUrl) ? thumbnailUrl : Path.GetFullPath(thumbnailUrl);

                if (!File.Exists(path)) return null!;
                data = File.ReadAllBytes(path);
            }

            using var img = Image.Load(data);

            if (img.Width <= 0 || img.Height <= 0) return null;

            int renderW, renderH;

            // Both sizes: the image fits inside the box, e.g. 1000×500 with 300×300 gives scale
            // 0.3, so 300×150. One size: that side is used exactly and the other side follows the
            // aspect ratio.
            if (wIn && hIn)
            {
                double scale = Math.Min((double)targetWidth!.Value / img.Width, (double)targetHeight!.Value / img.Height);
                renderW = Math.Max(1, (int)Math.Round(img.Width * scale));
                renderH = Math.Max(1, (int)Math.Round(img.Height * scale));
            }
            else if (wIn)
            {
                double scale = (double)targetWidth!.Value / img.Width;
                renderW = Math.Max(1, targetWidth.Value);
                renderH = Math.Max(1, (int)Math.Round(img.Height * scale));
            }
            else
            {
                double scale = (double)targetHeight!.Value / img.Height;
                renderH = Math.Max(1, targetHeight.Value);
                renderW = Math.Max(1, (int)Math.Round(img.Width * scale));
            }

            img.Mutate(ctx =>
            {
                ctx.Resize(new ResizeOptions
                {
                    Mode = ResizeMode.Max,
                    Size = new SixLabors.ImageSharp.Size(renderW, renderH)
                });

                // The radius is passed straight to GaussianBlur as sigma (clamped to 0–100),
                // without the size-based cap that BlurImage applies.
                if (blurRadius > 0)
                    ctx.GaussianBlur((float)Math.Clamp(blurRadius, 0, 100));
            });

            // Written under the system temp folder, not under the AppPaths cache folders.
            var dir = Path.Combine(Path.GetTempPath(), "RalroVel", "thumbs");
            Directory.CreateDirectory(dir);

            var key = $"{Guid.NewGuid():N}.jpg";
            var outPath = Path.Combine(dir, key);

            var enc = new JpegEncoder { Quality = Math.Clamp(jpegQuality, 1, 100) };
            img.Save(outPath, enc);

            return new Uri(outPath).AbsoluteUri;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Builds a 40-character lowercase hex SHA-1 of "url|wxh|bN|qN" for use as a cache file name.
    /// Example: ("a.jpg", 400, 0, 30, 70) hashes "a.jpg|400x0|b30|q70". Changing any one argument
    /// changes the name.
    /// </summary>
    private static string HashKey(string url, int w, int h, int blur, int q)
    {
        using var sha1 = SHA1.Create();
        var bytes = System.Text.Encoding.UTF8.GetBytes($"{url}|{w}x{h}|b{blur}|q{q}");
        var hash = sha1.ComputeHash(bytes);
        return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
    }

    private static BitmapImage LoadBitmapImage(
        String urlOrPath,
        int? decodePixelWidth = null,
        int? decodePixelHeight = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(urlOrPath))
                return null!;

            bool isHttp = urlOrPath.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                       || urlOrPath.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

            bool isExplicitFileUri = urlOrPath.StartsWith("file://", StringComparison.OrdinalIgnoreCase);

            if (isHttp)
            {
                using var http = new HttpClient(new HttpClientHandler
                {
                    AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
                })
                {
                    Timeout = TimeSpan.FromSeconds(15)
                };

                // Blocks the caller until the download finishes or the 15 s timeout passes.
                byte[] data = http.GetByteArrayAsync(urlOrPath).GetAwaiter().GetResult();
                if (data == null || data.Length == 0)
                    return null!;

                using var ms = new MemoryStream(data);
                var bi = new BitmapImage();
                bi.BeginInit();
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;

                // With a width hint WPF decodes at that width and keeps the aspect ratio; the
                // height hint is used only when no width hint is given.
                if (decodePixelWidth.HasValue && decodePixelWidth.Value > 0)
                    bi.DecodePixelWidth = decodePixelWidth.Value;
                else if (decodePixelHeight.HasValue && decodePixelHeight.Value > 0)
                    bi.DecodePixelHeight = decodePixelHeight.Value;

                bi.StreamSource = ms;
                bi.EndInit();
                bi.Freeze();
                return bi;
            }
            else
            {
                Uri uri;

                if (isExplicitFileUri)
                    uri = new Uri(urlOrPath, UriKind.Absolute);
                else if (Path.IsPathRooted(urlOrPath))
                    uri = new Uri(urlOrPath, UriKind.Absolute);
                else
                    uri = new Uri(Path.GetFullPath(urlOrPath), UriKind.Absolute);

                if (!isExplicitFileUri && uri.IsFile && !File.Exists(uri.LocalPath))
                    return null!;

                var bi = new BitmapImage();
                bi.BeginInit();
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;

                if (decodePixelWidth.HasValue && decodePixelWidth.Value > 0)
                    bi.DecodePixelWidth = decodePixelWidth.Value;
                else if (decodePixelHeight.HasValue && decodePixelHeight.Value > 0)
                    bi.DecodePixelHeight = decodePixelHeight.Value;

                bi.UriSource = uri;
                bi.EndInit();
                bi.Freeze();
                return bi;
            }
        }
        catch
        {
            return null!;
        }
    }

    /// <summary>
    /// Writes the bitmap as PNG to a new GUID-named file in the processed-bitmaps folder and
    /// returns the path, or null on any error. Like BlurImage, it writes to a ".part" file and then
    /// moves it into place.
    /// </summary>
    public static string? SaveBitmapToTemp(BitmapSource bitmap)
    {
        try
        {
            if (bitmap is null || bitmap.PixelWidth <= 0 || bitmap.PixelHeight <= 0)
                return null;

            string dir = AppPaths.TempPathProcessedBitmaps;
            Directory.CreateDirectory(dir);

            string fileName = $"{Guid.NewGuid():N}.png";
            string path = Path.Combine(dir, fileName);

            byte[] data = ConvertToPngBytes(bitmap);

            string tempPath = path + ".part";

            try
            {
                using (var fs = new FileStream(
                    tempPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None))
                {
                    fs.Write(data, 0, data.Length);
                    fs.Flush(flushToDisk: true);
                }

                File.Move(tempPath, path, overwrite: true);
            }
            finally
            {
                if (File.Exists(tempPath))
                {
                    try { File.Delete(tempPath); } catch { }
                }
            }

            return path;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Runs once, before the class is first used, so both shared fields exist before any method
    /// reads them.
    /// </summary>
    static ImageProcessing()
    {
        _thumbHttp = new HttpClient(new HttpClientHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
        })
        {
            Timeout = TimeSpan.FromSeconds(15)
        };

        _decodeGate = new(initialCount: 1, maxCount: 1);
    }
}
