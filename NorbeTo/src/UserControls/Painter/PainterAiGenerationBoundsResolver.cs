using System;
using System.Windows;

namespace NorbeTo.UserControls.Painter;

/// <summary>
/// Keeps selected paint content visible for AI generation without using transparent whitespace as image input.
/// </summary>
internal static class PainterAiGenerationBoundsResolver
{
    public const double MaxAspectRatio = 8.0;

    /// <summary>
    /// Widens the thinner side so the region is never thinner than 1:8. Example: 800x20 content
    /// becomes 800x100.
    /// </summary>
    public static Rect Resolve(Int32Rect contentBounds, int bitmapWidth, int bitmapHeight)
    {
        // Empty content is returned unchanged.
        if (contentBounds.Width <= 0 || contentBounds.Height <= 0)
            return new Rect(contentBounds.X, contentBounds.Y, contentBounds.Width, contentBounds.Height);

        int visibleWidth = Math.Max(contentBounds.Width, (int)Math.Ceiling(contentBounds.Height / MaxAspectRatio));
        int visibleHeight = Math.Max(contentBounds.Height, (int)Math.Ceiling(contentBounds.Width / MaxAspectRatio));
        int visibleX = GetExpandedOrigin(contentBounds.X, contentBounds.Width, visibleWidth, bitmapWidth);
        int visibleY = GetExpandedOrigin(contentBounds.Y, contentBounds.Height, visibleHeight, bitmapHeight);
        return new Rect(visibleX, visibleY, visibleWidth, visibleHeight);
    }

    private static int GetExpandedOrigin(int origin, int length, int expandedLength, int bitmapLength)
    {
        // Preserve content whenever bitmap bounds are large enough for the repair ratio.
        int minimum = Math.Min(0, bitmapLength - expandedLength);
        int maximum = Math.Max(0, bitmapLength - expandedLength);
        // Grows the region evenly about the content centre, then shifts it back inside the bitmap
        // where it fits.
        return Math.Clamp(origin - (expandedLength - length) / 2, minimum, maximum);
    }
}
