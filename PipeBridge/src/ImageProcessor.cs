using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace PipeBridge
{
    /// <summary>
    /// Lightweight image-processing helpers.
    /// The class only accepts/returns in-memory PNG bytes.
    /// </summary>
    public static class ImageProcessor
    {
        /// <summary>
        /// Center-crops a PNG to the requested width/height ratio before encoding the result
        /// back to PNG bytes.
        /// </summary>
        public static byte[] CropPngToAspectRatio(byte[] pngBytes, int targetWidth, int targetHeight, int borderCropPx)
        {
            if (pngBytes == null || pngBytes.Length == 0)
                throw new ArgumentException("pngBytes is null/empty.", nameof(pngBytes));

            // A non-positive target ratio is treated as "no cropping requested" so the caller can
            // safely flow through projects that do not specify a custom frame size.
            if (targetWidth <= 0 || targetHeight <= 0)
                return pngBytes;

            // A negative border is treated as 0, so the whole image is available for the aspect
            // crop.
            if (borderCropPx < 0)
                borderCropPx = 0;

            using (var ms = new MemoryStream(pngBytes))
            using (var sourceImage = Image.FromStream(ms))
            using (var source = new Bitmap(sourceImage))
            {
                Rectangle cropAreaRectangle = CalculateBorderCropRectangle(source.Width, source.Height, borderCropPx);

                // When the border removes almost everything, the original bytes come back
                // unchanged instead of a 1-pixel image.
                if (cropAreaRectangle.Width <= 1 || cropAreaRectangle.Height <= 1)
                    return pngBytes;

                Rectangle localRectangle = CalculateCenterCropRectangle(cropAreaRectangle.Width, cropAreaRectangle.Height, targetWidth, targetHeight);
                Rectangle crop = new Rectangle(
                    cropAreaRectangle.X + localRectangle.X,
                    cropAreaRectangle.Y + localRectangle.Y,
                    localRectangle.Width,
                    localRectangle.Height);

                // Returns the input bytes themselves, not a new encoding, when neither the border
                // nor the ratio removes anything.
                if (crop.Width == source.Width && crop.Height == source.Height)
                    return pngBytes;

                using (var cropped = new Bitmap(crop.Width, crop.Height, PixelFormat.Format32bppArgb))
                {
                    cropped.SetResolution(sourceImage.HorizontalResolution, sourceImage.VerticalResolution);
                    using (var graphics = Graphics.FromImage(cropped))
                    {
                        // SourceCopy keeps the alpha values exactly as they are, with no blending
                        // onto the transparent canvas; since source and destination sizes are
                        // equal, this is a 1:1 copy.
                        graphics.CompositingMode = CompositingMode.SourceCopy;
                        graphics.CompositingQuality = CompositingQuality.HighQuality;
                        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        graphics.SmoothingMode = SmoothingMode.HighQuality;
                        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;

                        graphics.DrawImage(
                            source,
                            new Rectangle(0, 0, cropped.Width, cropped.Height),
                            crop,
                            GraphicsUnit.Pixel);
                    }

                    return EncodePng(cropped);
                }
            }
        }

        /// <summary>
        /// Builds the source-space crop area after the requested uniform border crop is applied.
        /// When <paramref name="borderCropPx"/> is not positive, the full source rectangle stays available for aspect crop.
        /// </summary>
        private static Rectangle CalculateBorderCropRectangle(int sourceWidth, int sourceHeight, int borderCropPx)
        {
            // Not reachable from CropPngToAspectRatio, which has already turned negative values
            // into 0.
            if (borderCropPx <= 0)
                return new Rectangle(0, 0, sourceWidth, sourceHeight);

            int x = borderCropPx;
            int y = borderCropPx;
            int width = sourceWidth - (borderCropPx * 2);
            int height = sourceHeight - (borderCropPx * 2);

            // A border that is too large leaves at least a 1×1 area; the caller then treats a
            // width or height of 1 as "do not crop".
            if (width < 1)
                width = 1;

            if (height < 1)
                height = 1;

            // Shifts the area back inside the image. Example: source 10, border 6 gives width 1
            // and x 6, which fits; with border 20, width is 1 and x is pulled back to 9.
            if (x + width > sourceWidth)
                x = Math.Max(0, sourceWidth - width);

            if (y + height > sourceHeight)
                y = Math.Max(0, sourceHeight - height);

            return new Rectangle(x, y, width, height);
        }

        /// <summary>
        /// Computes the largest centered rectangle in source-space that matches the target ratio.
        /// </summary>
        private static Rectangle CalculateCenterCropRectangle(int sourceWidth, int sourceHeight, int targetWidth, int targetHeight)
        {
            double sourceRatio = sourceWidth / (double)sourceHeight;
            double targetRatio = targetWidth / (double)targetHeight;

            // The tolerance keeps floating-point rounding from turning nearly equal ratios into a
            // 1-pixel crop.
            if (Math.Abs(sourceRatio - targetRatio) < 0.00001)
                return new Rectangle(0, 0, sourceWidth, sourceHeight);

            if (sourceRatio > targetRatio)
            {
                // When the source is wider than the target, the height is kept and the width
                // trimmed. Example: 1920×1080 to 4:3 gives width 1440 and x 240.
                int cropWidth = (int)Math.Round(sourceHeight * targetRatio);
                cropWidth = Clamp(cropWidth, 1, sourceWidth);
                return new Rectangle((sourceWidth - cropWidth) / 2, 0, cropWidth, sourceHeight);
            }

            // When the source is taller, the width is kept. Example: 1080×1920 to 16:9 gives
            // height 608 and y 656.
            int cropHeight = (int)Math.Round(sourceWidth / targetRatio);
            cropHeight = Clamp(cropHeight, 1, sourceHeight);
            int offsetY = (sourceHeight - cropHeight) / 2;
            return new Rectangle(0, offsetY, sourceWidth, cropHeight);
        }

        /// <summary>
        /// Produces fresh PNG bytes so downstream code always receives a standard in-memory image.
        /// </summary>
        private static byte[] EncodePng(Bitmap bitmap)
        {
            using (var ms = new MemoryStream())
            {
                // The output is always 32bpp ARGB PNG, whatever format the input was.
                bitmap.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Small clamp helper to keep cropping math readable and stable.
        /// </summary>
        private static int Clamp(int value, int min, int max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }
    }
}
