/*
 * Holds a bitmap's pixels as a packed byte array at four bytes per pixel and cuts rectangular
 * regions out of it. FromBitmap fills the array with a stride of width×4, and Copy reads rows back
 * at that stride.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;

namespace NorbeTo.UserControls.Painter;

internal sealed class BitmapPixelBuffer
{
    public BitmapPixelBuffer(int width, int height, int stride, byte[] pixels)
    {
        Width = width;
        Height = height;
        Stride = stride;
        Pixels = pixels;
    }

    public int Width { get; }
    public int Height { get; }
    public int Stride { get; }
    public byte[] Pixels { get; }

    /// <summary>
    /// Returns the region as rows of rect.Width×4 bytes with no padding, for example 24 bytes for a
    /// 2×3 rect; an empty rect gives an empty array.
    /// </summary>
    public byte[] Copy(Int32Rect rect)
    {
        if (rect.IsEmpty)
            return [];

        var rowBytes = rect.Width * 4;
        var result = new byte[rowBytes * rect.Height];
        for (var row = 0; row < rect.Height; row++)
        {
            var sourceOffset = (rect.Y + row) * Stride + rect.X * 4;
            var targetOffset = row * rowBytes;
            Buffer.BlockCopy(Pixels, sourceOffset, result, targetOffset, rowBytes);
        }

        return result;
    }

    public static BitmapPixelBuffer FromBitmap(BitmapSource bitmap)
    {
        // Computing the stride as width×4 with no padding means Copy can find any row by
        // multiplying its index by Stride.
        var stride = bitmap.PixelWidth * 4;
        var pixels = new byte[bitmap.PixelHeight * stride];
        bitmap.CopyPixels(pixels, stride, 0);
        return new BitmapPixelBuffer(bitmap.PixelWidth, bitmap.PixelHeight, stride, pixels);
    }
}
