/*
 * Pixel routines for a brush painter working on a raw 4-byte-per-pixel layer buffer addressed by
 * stride. They build round soft-edged alpha masks, blend a color into single pixels, and copy
 * rectangles in and out of the buffer. A caller-owned set of row-major tile indices records which
 * fixed-size tiles may hold non-zero bytes: AddTilesForRect marks tiles cheaply,
 * UpdateTilesForRect rescans them, and CaptureTiles and TryRestoreLayerPixels use the set to
 * snapshot and restore only those tiles. Nothing here keeps state; buffers and tile sets belong to
 * the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NorbeTo.UserControls.Painter.Application;

internal static class SoftBrushEngine
{
    /// <summary>
    /// Spacing is a percent of brush size clamped to 10–100, then floored at minimumSpacing. Size
    /// 40 at 25% gives 10; at 5% the clamp to 10% gives 4.
    /// </summary>
    public static double ResolveSpacing(double size, double spacing, double minimumSpacing) =>
        Math.Max(minimumSpacing, size * Math.Clamp(spacing, 10, 100) / 100);

    public static SoftBrushMaskData GetMask(SoftBrushMaskData existing, double size, double hardnessPercent, byte alpha)
    {
        size = Math.Max(1, size);
        var radius = Math.Max(0.5, size / 2);
        var hardness = Math.Clamp(hardnessPercent / 100, 0, 1);
        // The cache is reused only when the normalized size matches within 0.001 and the raw
        // hardness percent and alpha match exactly.
        if (existing is not null &&
            Math.Abs(existing.Size - size) < 0.001 &&
            existing.Hardness == hardnessPercent &&
            existing.ColorAlpha == alpha)
        {
            return existing;
        }

        // The mask is square and odd-sized around the circle: size 10 gives radius 5, dimension 11
        // and center 5.5.
        var dimension = (int)Math.Ceiling(radius * 2) + 1;
        var width = dimension;
        var height = dimension;
        var center = dimension / 2.0;
        var hardRadius = radius * hardness;
        // Full hardness makes the feather zero, so a 0.001 floor avoids division by zero and
        // yields a hard edge.
        var feather = Math.Max(0.001, radius - hardRadius);
        var alphaMask = new byte[width * height];
        var nonZeroCount = 0;
        for (var y = 0; y < height; y++)
        {
            // Distances are measured from pixel centers, hence the half-pixel offset.
            var dy = y + 0.5 - center;
            var row = y * width;
            for (var x = 0; x < width; x++)
            {
                var dx = x + 0.5 - center;
                var distance = Math.Sqrt(dx * dx + dy * dy);
                if (distance > radius)
                {
                    continue;
                }

                // Coverage is 1 inside the hard core and falls linearly to 0 at the radius.
                // Smoothstep then softens the ramp. For size 10 at 50% hardness, distance 3.75
                // gives 0.5, and smoothstep keeps it at 0.5. With alpha 255 that rounds to a mask
                // value of 128.
                var coverage = distance <= hardRadius ? 1.0 : 1.0 - ((distance - hardRadius) / feather);
                coverage = coverage * coverage * (3.0 - (2.0 * coverage));
                var mask = (byte)Math.Clamp(Math.Round(coverage * alpha), 0, 255);
                // Bytes that round to zero stay zero and are left out of nonZeroCount, so the
                // count reflects only pixels that actually paint.
                if (mask == 0)
                {
                    continue;
                }

                alphaMask[row + x] = mask;
                nonZeroCount++;
            }
        }

        return new SoftBrushMaskData(size, hardnessPercent, alpha, radius, width, height, alphaMask, nonZeroCount);
    }

    /// <summary>
    /// Blends over the existing bytes in B, G, R, A order using color·a + dst·(255−a), rounded by
    /// the +127 before dividing by 255. The color's own alpha is ignored. With alpha 128, blue 255
    /// over 0 gives 128. The result alpha is a + dst·(1−a).
    /// </summary>
    public static void BlendPixel(byte[] pixels, int offset, Color color, byte alpha)
    {
        var inverseAlpha = 255 - alpha;
        pixels[offset] = (byte)((color.B * alpha + pixels[offset] * inverseAlpha + 127) / 255);
        pixels[offset + 1] = (byte)((color.G * alpha + pixels[offset + 1] * inverseAlpha + 127) / 255);
        pixels[offset + 2] = (byte)((color.R * alpha + pixels[offset + 2] * inverseAlpha + 127) / 255);
        pixels[offset + 3] = (byte)(alpha + ((pixels[offset + 3] * inverseAlpha + 127) / 255));
    }

    /// <summary>
    /// An empty side returns the other side unchanged. Otherwise the result is the smallest box
    /// covering both: (0,0,10,10) and (5,5,10,10) give (0,0,15,15).
    /// </summary>
    public static Int32Rect UnionDirtyRects(Int32Rect left, Int32Rect right)
    {
        if (left.IsEmpty)
        {
            return right;
        }

        if (right.IsEmpty)
        {
            return left;
        }

        var x = Math.Min(left.X, right.X);
        var y = Math.Min(left.Y, right.Y);
        var maxX = Math.Max(left.X + left.Width, right.X + right.Width);
        var maxY = Math.Max(left.Y + left.Height, right.Y + right.Height);
        return new Int32Rect(x, y, maxX - x, maxY - y);
    }

    /// <summary>
    /// Row-major indexing: with 8 tiles per row, tile (3,2) is index 19.
    /// </summary>
    public static int GetTileIndex(int tileX, int tileY, int tilesX) => tileY * tilesX + tileX;

    public static PainterLayerPixelTile[] CaptureTiles(
        byte[] layerPixels,
        int bitmapWidth,
        int bitmapHeight,
        int stride,
        int tileSize,
        int tilesX,
        IReadOnlyCollection<int> nonEmptyTiles)
    {
        if (layerPixels is null || nonEmptyTiles.Count == 0)
        {
            return Array.Empty<PainterLayerPixelTile>();
        }

        var snapshots = new List<PainterLayerPixelTile>(nonEmptyTiles.Count);
        // Sorting the indices makes snapshot order independent of the set's iteration order.
        foreach (var tileIndex in nonEmptyTiles.Order())
        {
            var tileX = tileIndex % tilesX;
            var tileY = tileIndex / tilesX;
            var x = tileX * tileSize;
            var y = tileY * tileSize;
            // Edge tiles are clipped to the bitmap: width 300 with tile size 128 gives the third
            // tile x = 256 and width 44. Tiles lying wholly outside are skipped.
            var width = Math.Min(tileSize, bitmapWidth - x);
            var height = Math.Min(tileSize, bitmapHeight - y);
            if (width <= 0 || height <= 0)
            {
                continue;
            }

            // Tile bytes are packed at width·4 per row, without the buffer's stride padding.
            var pixels = new byte[width * height * 4];
            for (var row = 0; row < height; row++)
            {
                var source = ((y + row) * stride) + (x * 4);
                var destination = row * width * 4;
                global::System.Buffer.BlockCopy(layerPixels, source, pixels, destination, width * 4);
            }

            snapshots.Add(new PainterLayerPixelTile(x, y, width, height, pixels));
        }

        return snapshots.ToArray();
    }

    public static PainterLayerPixels? CloneLayerPixels(PainterLayerPixels snapshot)
    {
        if (snapshot is null)
        {
            return null;
        }

        // The with-expression alone would keep referencing the old pixel arrays, so each tile's
        // bytes are copied to make the clone independent.
        var tiles = new PainterLayerPixelTile[snapshot.Tiles.Length];
        for (var i = 0; i < snapshot.Tiles.Length; i++)
        {
            var tile = snapshot.Tiles[i];
            var pixels = new byte[tile.Pixels.Length];
            global::System.Buffer.BlockCopy(tile.Pixels, 0, pixels, 0, pixels.Length);
            tiles[i] = tile with { Pixels = pixels };
        }

        return snapshot with { Tiles = tiles };
    }

    public static bool TryRestoreLayerPixels(
        PainterLayerPixels? snapshot,
        int bitmapWidth,
        int bitmapHeight,
        byte[]? layerPixels,
        int stride,
        HashSet<int> nonEmptyTiles,
        int tileSize,
        int tilesX,
        out bool hasPixels)
    {
        hasPixels = false;
        if (snapshot is null ||
            layerPixels is null ||
            snapshot.Width != bitmapWidth ||
            snapshot.Height != bitmapHeight)
        {
            // A null or size-mismatched snapshot returns false and leaves both the buffer and the
            // tile set untouched.
            return false;
        }

        // Clearing first means pixels outside the snapshot's tiles end up empty instead of keeping
        // their old content.
        Array.Clear(layerPixels);
        nonEmptyTiles.Clear();
        foreach (var tile in snapshot.Tiles)
        {
            for (var row = 0; row < tile.Height; row++)
            {
                var source = row * tile.Width * 4;
                var destination = ((tile.Y + row) * stride) + (tile.X * 4);
                global::System.Buffer.BlockCopy(tile.Pixels, source, layerPixels, destination, tile.Width * 4);
            }

            // The tile index is rebuilt from the tile's origin, so restoring only lines up when
            // the snapshot was taken with the same tileSize and tilesX.
            nonEmptyTiles.Add(GetTileIndex(tile.X / tileSize, tile.Y / tileSize, tilesX));
        }

        hasPixels = snapshot.HasPixels;
        return true;
    }

    public static byte[] CapturePixels(byte[] layerPixels, int stride, Int32Rect rect)
    {
        if (layerPixels is null || rect.IsEmpty)
        {
            return Array.Empty<byte>();
        }

        // The copy is packed at rect.Width·4 bytes per row, which is the layout WritePixels
        // expects back.
        var pixels = new byte[rect.Width * rect.Height * 4];
        for (var row = 0; row < rect.Height; row++)
        {
            var source = ((rect.Y + row) * stride) + (rect.X * 4);
            var destination = row * rect.Width * 4;
            global::System.Buffer.BlockCopy(layerPixels, source, pixels, destination, rect.Width * 4);
        }

        return pixels;
    }

    public static void WritePixels(byte[] layerPixels, int stride, Int32Rect rect, byte[] pixels)
    {
        if (rect.IsEmpty || pixels.Length == 0)
        {
            return;
        }

        // The input must hold rect.Width·rect.Height·4 packed bytes, as CapturePixels produces.
        for (var row = 0; row < rect.Height; row++)
        {
            var source = row * rect.Width * 4;
            var destination = ((rect.Y + row) * stride) + (rect.X * 4);
            global::System.Buffer.BlockCopy(pixels, source, layerPixels, destination, rect.Width * 4);
        }
    }

    /// <summary>
    /// Marks every tile the rectangle touches without reading any pixels, so the set can
    /// over-report after erasing. For example, X 100 and width 60 with tile size 64 covers tiles 1
    /// to 159/64 = 2.
    /// </summary>
    public static void AddTilesForRect(HashSet<int> nonEmptyTiles, Int32Rect rect, int tileSize, int tilesX)
    {
        if (rect.IsEmpty)
        {
            return;
        }

        var minTileX = rect.X / tileSize;
        var minTileY = rect.Y / tileSize;
        var maxTileX = (rect.X + rect.Width - 1) / tileSize;
        var maxTileY = (rect.Y + rect.Height - 1) / tileSize;
        for (var tileY = minTileY; tileY <= maxTileY; tileY++)
        {
            for (var tileX = minTileX; tileX <= maxTileX; tileX++)
            {
                nonEmptyTiles.Add(GetTileIndex(tileX, tileY, tilesX));
            }
        }
    }

    /// <summary>
    /// Unlike AddTilesForRect, this rescans each touched tile in full, so tiles that became empty
    /// are removed from the set.
    /// </summary>
    public static void UpdateTilesForRect(
        byte[] layerPixels,
        int bitmapWidth,
        int bitmapHeight,
        int stride,
        HashSet<int> nonEmptyTiles,
        Int32Rect rect,
        int tileSize,
        int tilesX)
    {
        if (layerPixels is null || rect.IsEmpty)
        {
            return;
        }

        var minTileX = rect.X / tileSize;
        var minTileY = rect.Y / tileSize;
        var maxTileX = (rect.X + rect.Width - 1) / tileSize;
        var maxTileY = (rect.Y + rect.Height - 1) / tileSize;
        for (var tileY = minTileY; tileY <= maxTileY; tileY++)
        {
            for (var tileX = minTileX; tileX <= maxTileX; tileX++)
            {
                var tileIndex = GetTileIndex(tileX, tileY, tilesX);
                if (TileHasPixels(layerPixels, bitmapWidth, bitmapHeight, stride, tileX, tileY, tileSize))
                {
                    nonEmptyTiles.Add(tileIndex);
                }
                else
                {
                    nonEmptyTiles.Remove(tileIndex);
                }
            }
        }
    }

    public static bool TileHasPixels(byte[] layerPixels, int bitmapWidth, int bitmapHeight, int stride, int tileX, int tileY, int tileSize)
    {
        if (layerPixels is null)
        {
            return false;
        }

        var x = tileX * tileSize;
        var y = tileY * tileSize;
        var width = Math.Min(tileSize, bitmapWidth - x);
        var height = Math.Min(tileSize, bitmapHeight - y);
        if (width <= 0 || height <= 0)
        {
            return false;
        }

        for (var row = 0; row < height; row++)
        {
            var start = ((y + row) * stride) + (x * 4);
            var end = start + (width * 4);
            for (var offset = start; offset < end; offset++)
            {
                // Any non-zero byte in any channel counts, and the scan stops at the first one it
                // finds.
                if (layerPixels[offset] != 0)
                {
                    return true;
                }
            }
        }

        return false;
    }

    public static BitmapSource? CloneBitmap(WriteableBitmap bitmap, byte[] pixels, int stride)
    {
        if (bitmap is null || pixels is null)
        {
            return null;
        }

        // The buffer is wrapped with the source bitmap's size and DPI as premultiplied BGRA. It
        // must hold at least stride·height bytes.
        var clone = BitmapSource.Create(
            bitmap.PixelWidth,
            bitmap.PixelHeight,
            bitmap.DpiX,
            bitmap.DpiY,
            PixelFormats.Pbgra32,
            null,
            pixels,
            stride);
        // Freezing makes the copy read-only, so it can be shared, including across threads.
        clone.Freeze();
        return clone;
    }

    public static bool TryCapturePixels(
        WriteableBitmap bitmap,
        byte[] sourcePixels,
        int sourceStride,
        out byte[] pixels,
        out int width,
        out int height,
        out int stride,
        out double dpiX,
        out double dpiY)
    {
        // On failure the out values are empty, with the DPI defaulting to 96.
        if (bitmap is null || sourcePixels is null)
        {
            pixels = Array.Empty<byte>();
            width = 0;
            height = 0;
            stride = 0;
            dpiX = 96;
            dpiY = 96;
            return false;
        }

        // A full copy of the buffer, so later painting does not alter the captured bytes.
        pixels = new byte[sourcePixels.Length];
        global::System.Buffer.BlockCopy(sourcePixels, 0, pixels, 0, pixels.Length);
        width = bitmap.PixelWidth;
        height = bitmap.PixelHeight;
        stride = sourceStride;
        dpiX = bitmap.DpiX;
        dpiY = bitmap.DpiY;
        return true;
    }

}
