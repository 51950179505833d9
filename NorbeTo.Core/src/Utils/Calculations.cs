/*
 * Scales a width and height so the longer side equals the bound while keeping the ratio; smaller
 * sizes are enlarged too, so 100×50 with bound 300 gives 300×150.
 */
using System;
using System.Linq;

namespace NorbeTo.Core.Utils
{
    public static class Calculations
    {
        public static (int width, int height) RecalculateDimensions(int width, int height, int maxDimension = 300)
        {
            if (maxDimension <= 0) throw new ArgumentOutOfRangeException(nameof(maxDimension), "maxDimension must be > 0.");
            // Missing or invalid sizes fall back to a square of the bound.
            if (width <= 0 || height <= 0) return (maxDimension, maxDimension);

            // Skalierungsfaktor so wählen, dass max(width,height) <= maxDimension
            var scale = maxDimension / (double)Math.Max(width, height);

            // Runden implizit auf ganze Zahlen (Bankers Rounding)
            var newW = (int)Math.Round(width * scale);
            var newH = (int)Math.Round(height * scale);

            // garantieren, dass 1 <= newW/newH <= maxDimension
            newW = Math.Clamp(newW, 1, maxDimension);
            // Clamping keeps thin shapes visible: 1000×1 scales to 0.3, rounds to 0, and becomes
            // 1.
            newH = Math.Clamp(newH, 1, maxDimension);

            return (newW, newH);
        }
    }
}
