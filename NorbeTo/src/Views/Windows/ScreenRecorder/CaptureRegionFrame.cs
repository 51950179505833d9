using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using NorbeTo.Core.Models.ScreenRecorder;
using NorbeTo.Infrastructure.Windows.Interop;

namespace NorbeTo.Views.Windows.ScreenRecorder;

/// <summary>
/// A frame the user moves and resizes over a display to pick the area to record, before recording
/// starts. Its region stays inside one display, at least the minimum size and, unless the aspect
/// ratio is Custom, in that ratio; each change of the region is reported.
/// </summary>
public sealed class CaptureRegionFrame : IDisposable
{
    private readonly Window _window;
    private readonly int _minimumDimension;
    private readonly IReadOnlyList<CaptureDisplay> _displays;
    private readonly ScreenCaptureAspectRatio _aspectRatio;
    private ScreenCaptureRegion _region;

    public CaptureRegionFrame(
        ScreenCaptureRegion region,
        int minimumDimension,
        IReadOnlyList<CaptureDisplay> displays,
        ScreenCaptureAspectRatio aspectRatio)
    {
        _region = region;
        _minimumDimension = minimumDimension;
        _displays = displays;
        _aspectRatio = aspectRatio;

        _window = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            // Nearly transparent rather than transparent, so the inside can be grabbed to move it.
            Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)),
            ResizeMode = ResizeMode.CanResizeWithGrip,
            ShowInTaskbar = false,
            Topmost = true,
            Content = new Border { BorderBrush = Brushes.Red, BorderThickness = new Thickness(3) }
        };
        _window.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                _window.DragMove();
        };
        _window.LocationChanged += (_, _) => OnMoved();
        _window.SizeChanged += (_, _) => OnMoved();
    }

    public event EventHandler<ScreenCaptureRegion>? CaptureRegionChanged;

    public bool Visible => _window.IsVisible;

    public void ShowFrame()
    {
        _ = new WindowInteropHelper(_window).EnsureHandle();
        CaptureWindowInterop.CoverBounds(_window, ScreenBounds(_region));
        _window.Show();
    }

    public ScreenCaptureRegion GetCaptureRegion()
    {
        if (_window.IsVisible)
            _region = RegionFor(WindowPixels());
        return _region;
    }

    public void Dispose() => _window.Close();

    private void OnMoved()
    {
        if (!_window.IsVisible)
            return;

        var region = RegionFor(WindowPixels());
        if (region == _region)
            return;

        _region = region;
        CaptureRegionChanged?.Invoke(this, region);
    }

    /// <summary>
    /// The region for a frame at these screen pixels: on the display holding the frame's centre,
    /// cut to that display, in the aspect ratio and no smaller than the minimum.
    /// </summary>
    private ScreenCaptureRegion RegionFor(Rect pixels)
    {
        var centre = new Point(pixels.Left + pixels.Width / 2, pixels.Top + pixels.Height / 2);
        var display = _displays.FirstOrDefault(d =>
                          centre.X >= d.Left && centre.X < d.Left + d.Width &&
                          centre.Y >= d.Top && centre.Y < d.Top + d.Height)
                      ?? _region.Display;

        var width = (int)Math.Clamp(Math.Round(pixels.Width), _minimumDimension, display.Width);
        var height = (int)Math.Clamp(Math.Round(pixels.Height), _minimumDimension, display.Height);
        if (!_aspectRatio.IsCustom)
        {
            height = (int)Math.Round(width * (double)_aspectRatio.Height / _aspectRatio.Width);
            if (height > display.Height)
            {
                height = display.Height;
                width = (int)Math.Round(height * (double)_aspectRatio.Width / _aspectRatio.Height);
            }
        }

        var x = (int)Math.Clamp(Math.Round(pixels.Left) - display.Left, 0, display.Width - width);
        var y = (int)Math.Clamp(Math.Round(pixels.Top) - display.Top, 0, display.Height - height);
        return new ScreenCaptureRegion(display, x, y, width, height);
    }

    private static Rect ScreenBounds(ScreenCaptureRegion region) => new(
        region.Display.Left + region.X,
        region.Display.Top + region.Y,
        region.Width,
        region.Height);

    private Rect WindowPixels()
    {
        var handle = new WindowInteropHelper(_window).Handle;
        return NativeMethods.GetWindowRect(handle, out var rect)
            ? new Rect(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top)
            : ScreenBounds(_region);
    }
}
