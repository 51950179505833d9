/*
 * Describes a display output by adapter and output index, desktop position and size. It also
 * describes a rectangle on that display whose X and Y are relative to the display's top-left
 * corner. Validate rejects rectangles smaller than the minimum or reaching past the display's
 * edges.
 */
namespace NorbeTo.Core.Models.ScreenRecorder;

public sealed record CaptureDisplay(
    int AdapterIndex,
    int OutputIndex,
    string DeviceName,
    int Left,
    int Top,
    int Width,
    int Height)
{
    public nint MonitorHandle { get; init; }
    /// <summary>
    /// Strips the "\\.\" device prefix for display, so "\\.\DISPLAY1" shows as "DISPLAY1".
    /// </summary>
    public string DisplayName => DeviceName.StartsWith(@"\\.\", StringComparison.Ordinal)
        ? DeviceName[4..]
        : DeviceName;
    public string Description => $"{DisplayName} — {Width} × {Height}";
}

public sealed record ScreenCaptureRegion(CaptureDisplay Display, int X, int Y, int Width, int Height)
{
    public void Validate(int minimumDimension)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(minimumDimension, 2);

        if (Display.AdapterIndex < 0 ||
            Display.OutputIndex < 0 ||
            X < 0 ||
            Y < 0 ||
            Width < minimumDimension ||
            Height < minimumDimension ||
            (long)X + Width > Display.Width ||
            (long)Y + Height > Display.Height)
        {
            throw new ArgumentException(
                $"Select an area of at least {minimumDimension} × {minimumDimension} pixels inside a single display.");
        }
    }
}
