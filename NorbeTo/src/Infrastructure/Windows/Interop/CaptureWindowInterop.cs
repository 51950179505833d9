using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using NorbeTo.Core.Models.ScreenRecorder;
using static NorbeTo.Infrastructure.Windows.Interop.NativeMethods;

namespace NorbeTo.Infrastructure.Windows.Interop;

/// <summary>
/// Window placement in physical pixels for the screen-recording overlays: the bounds of a
/// captured window and its display, and overlays that cover given bounds without taking input.
/// </summary>
public static class CaptureWindowInterop
{
    /// <summary>
    /// Until disposed, windows created and placed on this thread use physical pixels (per-monitor
    /// DPI awareness), so capture regions map one to one onto the screen.
    /// </summary>
    public static IDisposable UsePhysicalCoordinates() =>
        new ThreadDpiScope(SetThreadDpiAwarenessContext(DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2));

    /// <summary>
    /// The bounds of the display the window is on; throws when the window is gone.
    /// </summary>
    public static Rect GetDisplayBounds(IntPtr handle)
    {
        if (!IsWindow(handle))
            throw new InvalidOperationException("The selected window is no longer available.");

        var monitor = GetMonitor(handle).rcMonitor;
        return new Rect(monitor.Left, monitor.Top, monitor.Right - monitor.Left, monitor.Bottom - monitor.Top);
    }

    /// <summary>
    /// The window's client area on screen; false when the window is gone, minimized or empty.
    /// </summary>
    public static bool TryGetClientBounds(CaptureWindow window, out Rect bounds)
    {
        bounds = Rect.Empty;
        if (!IsWindow(window.Handle) || IsIconic(window.Handle) || !GetClientRect(window.Handle, out var client))
            return false;

        var origin = new POINT();
        if (!ClientToScreen(window.Handle, ref origin))
            return false;

        var width = client.Right - client.Left;
        var height = client.Bottom - client.Top;
        if (width <= 0 || height <= 0)
            return false;

        bounds = new Rect(origin.X, origin.Y, width, height);
        return true;
    }

    /// <summary>
    /// Lets clicks through the overlay to the windows beneath (enableInput false), or takes them
    /// again; the overlay never takes the focus nor shows in the task switcher.
    /// </summary>
    public static void ConfigureOverlayInput(Window overlay, bool enableInput)
    {
        var handle = new WindowInteropHelper(overlay).EnsureHandle();
        var style = GetWindowLong(handle, GWL_EXSTYLE) | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE;
        style = enableInput ? style & ~(WS_EX_TRANSPARENT | WS_EX_LAYERED) : style | WS_EX_TRANSPARENT | WS_EX_LAYERED;
        if (SetWindowLong(handle, GWL_EXSTYLE, style) == 0 && Marshal.GetLastWin32Error() != 0)
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    /// <summary>
    /// Places the overlay topmost over the bounds (physical pixels).
    /// </summary>
    public static void CoverBounds(Window overlay, Rect bounds)
    {
        var handle = new WindowInteropHelper(overlay).EnsureHandle();
        if (!SetWindowPos(handle, HWND_TOPMOST,
                (int)Math.Round(bounds.Left), (int)Math.Round(bounds.Top),
                (int)Math.Round(bounds.Width), (int)Math.Round(bounds.Height),
                SWP_NOACTIVATE))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
    }

    private sealed class ThreadDpiScope(IntPtr previous) : IDisposable
    {
        private IntPtr _previous = previous;

        public void Dispose()
        {
            if (_previous == IntPtr.Zero)
                return;

            SetThreadDpiAwarenessContext(_previous);
            _previous = IntPtr.Zero;
        }
    }
}
