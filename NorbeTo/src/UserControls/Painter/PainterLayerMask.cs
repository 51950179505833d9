using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NorbeTo.UserControls.Painter;

/// <summary>
/// A layer mask: one alpha byte per pixel (stride = Width), 255 = visible, 0 = hidden.
/// The bytes are the truth; Bitmap (white with the mask as alpha, used as an opacity mask),
/// DisplayBitmap (grey view) and Preview (layer-list thumbnail) are built from them on demand.
/// </summary>
internal sealed class PainterLayerMask
{
    private const int PreviewMaxSize = 64;
    private static int s_lastVersion;
    private readonly byte[] _alpha;
    private WriteableBitmap? _bitmap;
    private WriteableBitmap? _displayBitmap;
    private BitmapSource? _preview;
    private bool? _isFullyVisible;

    public PainterLayerMask(int width, int height, double dpiX, double dpiY)
        : this(width, height, dpiX, dpiY, CreateFilled(width * height, 255))
    {
        Version = Interlocked.Increment(ref s_lastVersion);
    }

    private PainterLayerMask(int width, int height, double dpiX, double dpiY, byte[] alpha)
    {
        Width = width;
        Height = height;
        DpiX = dpiX;
        DpiY = dpiY;
        _alpha = alpha;
    }

    public int Width { get; }
    public int Height { get; }
    public double DpiX { get; }
    public double DpiY { get; }

    /// <summary>
    /// Changes with every pixel change, unique across masks, so a cache built from other pixels
    /// is never taken for current (a clone keeps the version of the pixels it copied).
    /// </summary>
    public int Version { get; private set; }

    public bool IsFullyVisible => _isFullyVisible ??= _alpha.AsSpan().IndexOfAnyExcept((byte)255) < 0;

    public BitmapSource Bitmap
    {
        get
        {
            if (_bitmap is null)
            {
                _bitmap = new WriteableBitmap(Math.Max(1, Width), Math.Max(1, Height), DpiX, DpiY, PixelFormats.Pbgra32, null);
                WriteBitmaps(new Int32Rect(0, 0, Width, Height), display: false);
            }

            return _bitmap;
        }
    }

    public ImageSource DisplayBitmap
    {
        get
        {
            if (_displayBitmap is null)
            {
                _displayBitmap = new WriteableBitmap(Math.Max(1, Width), Math.Max(1, Height), DpiX, DpiY, PixelFormats.Gray8, null);
                WriteBitmaps(new Int32Rect(0, 0, Width, Height), display: true);
            }

            return _displayBitmap;
        }
    }

    public BitmapSource? Preview => _preview ??= CreatePreview();

    public void RefreshPreview() => _preview = CreatePreview();

    public byte[] GetAlphaBufferForReadOnly() => _alpha;

    public byte GetAlpha(int x, int y) => _alpha[y * Width + x];

    public byte[] CopyPixels() => (byte[])_alpha.Clone();

    public byte[] CopyPixels(Int32Rect rect)
    {
        var result = new byte[rect.Width * rect.Height];
        for (var y = 0; y < rect.Height; y++)
        {
            Buffer.BlockCopy(_alpha, (rect.Y + y) * Width + rect.X, result, y * rect.Width, rect.Width);
        }

        return result;
    }

    /// <summary>
    /// Writes a row-major rect of bytes; refresh=false leaves the preview to a later RefreshPreview
    /// when several rects are written in a row.
    /// </summary>
    public void WritePixels(Int32Rect rect, byte[] pixels, bool refresh)
    {
        if (rect.IsEmpty)
        {
            return;
        }

        for (var y = 0; y < rect.Height; y++)
        {
            Buffer.BlockCopy(pixels, y * rect.Width, _alpha, (rect.Y + y) * Width + rect.X, rect.Width);
        }

        MarkChanged();
        FlushOrDefer(rect, refresh);
    }

    public void ReplacePixels(byte[] pixels, bool refresh)
    {
        Buffer.BlockCopy(pixels, 0, _alpha, 0, Math.Min(pixels.Length, _alpha.Length));
        MarkChanged();
        FlushOrDefer(new Int32Rect(0, 0, Width, Height), refresh);
    }

    /// <summary>Bounds of a dab placed at center, clipped to the mask; Empty when it lies outside.</summary>
    public Int32Rect GetStampBounds(Point center, SoftBrushMaskData brush)
    {
        var maskLeft = (int)Math.Floor(center.X - brush.Radius);
        var maskTop = (int)Math.Floor(center.Y - brush.Radius);
        var left = Math.Max(0, maskLeft);
        var top = Math.Max(0, maskTop);
        var right = Math.Min(Width - 1, maskLeft + brush.Width - 1);
        var bottom = Math.Min(Height - 1, maskTop + brush.Height - 1);
        return left > right || top > bottom
            ? Int32Rect.Empty
            : new Int32Rect(left, top, right - left + 1, bottom - top + 1);
    }

    /// <summary>
    /// Applies one dab: reveal moves each byte towards 255 by the dab's coverage, hide towards 0.
    /// Returns the clipped dab rect. The bitmaps are updated by a later Flush.
    /// </summary>
    public Int32Rect Stamp(Point center, SoftBrushMaskData brush, bool reveal)
    {
        var rect = GetStampBounds(center, brush);
        if (rect.IsEmpty)
        {
            return rect;
        }

        var offsetX = rect.X - (int)Math.Floor(center.X - brush.Radius);
        var offsetY = rect.Y - (int)Math.Floor(center.Y - brush.Radius);
        for (var y = 0; y < rect.Height; y++)
        {
            var brushRow = (offsetY + y) * brush.Width + offsetX;
            var row = (rect.Y + y) * Width + rect.X;
            for (var x = 0; x < rect.Width; x++)
            {
                int coverage = brush.Alpha[brushRow + x];
                if (coverage == 0)
                {
                    continue;
                }

                int value = _alpha[row + x];
                var target = reveal ? 255 : 0;
                _alpha[row + x] = (byte)(value + ((target - value) * coverage + (target > value ? 127 : -127)) / 255);
            }
        }

        // Revealing cannot hide a pixel, so a fully visible mask stays so without a rescan.
        var wasFullyVisible = _isFullyVisible == true;
        MarkChanged();
        if (reveal && wasFullyVisible)
        {
            _isFullyVisible = true;
        }

        return rect;
    }

    public void Flush(Int32Rect dirtyRect)
    {
        if (dirtyRect.IsEmpty)
        {
            return;
        }

        if (_bitmap is not null)
        {
            WriteBitmaps(dirtyRect, display: false);
        }

        if (_displayBitmap is not null)
        {
            WriteBitmaps(dirtyRect, display: true);
        }
    }

    public string DescribePixels(Int32Rect rect)
    {
        if (rect.IsEmpty)
        {
            return "alpha=empty";
        }

        int min = 255, max = 0, hidden = 0, visible = 0;
        long sum = 0;
        for (var y = rect.Y; y < rect.Y + rect.Height; y++)
        {
            for (var x = rect.X; x < rect.X + rect.Width; x++)
            {
                int a = _alpha[y * Width + x];
                min = Math.Min(min, a);
                max = Math.Max(max, a);
                sum += a;
                if (a == 0) hidden++;
                if (a == 255) visible++;
            }
        }

        var count = rect.Width * rect.Height;
        return $"alphaMin={min} alphaMax={max} alphaAvg={(double)sum / count:0.#} hidden={hidden} visible={visible} pixels={count}";
    }

    public PainterLayerMask Clone() => new(Width, Height, DpiX, DpiY, CopyPixels()) { Version = Version };

    private void MarkChanged()
    {
        Version = Interlocked.Increment(ref s_lastVersion);
        _isFullyVisible = null;
    }

    private void FlushOrDefer(Int32Rect rect, bool refresh)
    {
        // The bitmaps always follow the bytes; the preview is rebuilt here only on refresh, else
        // by the caller's RefreshPreview after its last write.
        Flush(rect);
        if (refresh)
        {
            RefreshPreview();
        }
    }

    private void WriteBitmaps(Int32Rect rect, bool display)
    {
        var source = CopyPixels(rect);
        if (display)
        {
            _displayBitmap!.WritePixels(rect, source, rect.Width, 0);
            return;
        }

        // White premultiplied by the mask value, so an ImageBrush of it carries the mask in alpha.
        var pixels = new byte[source.Length * 4];
        for (var i = 0; i < source.Length; i++)
        {
            var a = source[i];
            pixels[i * 4] = a;
            pixels[i * 4 + 1] = a;
            pixels[i * 4 + 2] = a;
            pixels[i * 4 + 3] = a;
        }

        _bitmap!.WritePixels(rect, pixels, rect.Width * 4, 0);
    }

    private BitmapSource? CreatePreview()
    {
        if (Width <= 0 || Height <= 0)
        {
            return null;
        }

        var scale = Math.Min(1.0, (double)PreviewMaxSize / Math.Max(Width, Height));
        var width = Math.Max(1, (int)Math.Round(Width * scale));
        var height = Math.Max(1, (int)Math.Round(Height * scale));
        var pixels = new byte[width * height];
        for (var y = 0; y < height; y++)
        {
            var sourceY = Math.Min(Height - 1, (int)(y / scale));
            for (var x = 0; x < width; x++)
            {
                pixels[y * width + x] = _alpha[sourceY * Width + Math.Min(Width - 1, (int)(x / scale))];
            }
        }

        var preview = BitmapSource.Create(width, height, 96, 96, PixelFormats.Gray8, null, pixels, width);
        preview.Freeze();
        return preview;
    }

    private static byte[] CreateFilled(int length, byte value)
    {
        var buffer = new byte[Math.Max(0, length)];
        Array.Fill(buffer, value);
        return buffer;
    }
}
