using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using static NorbeTo.Infrastructure.Windows.Interop.NativeMethods;

namespace NorbeTo.Infrastructure.Windows.Interop;

/// <summary>
/// The monitor a window is on, in the window's device-independent units, and a maximize that
/// fills that monitor's work area (the taskbar stays visible) less a margin.
/// </summary>
public static class DisplayInterop
{
    /// <summary>
    /// The work area of the monitor nearest the window, in DIPs.
    /// </summary>
    public static Rect GetWorkingAreaDip(Window window)
    {
        var handle = new WindowInteropHelper(window).EnsureHandle();
        var work = GetMonitor(handle).rcWork;
        var fromDevice = PresentationSource.FromVisual(window)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
        var topLeft = fromDevice.Transform(new Point(work.Left, work.Top));
        var bottomRight = fromDevice.Transform(new Point(work.Right, work.Bottom));
        return new Rect(topLeft, bottomRight);
    }

    /// <summary>
    /// From now on a maximized window covers its monitor's work area, inset by margin (DIPs).
    /// </summary>
    public static void AttachCustomMaximize(Window window, Thickness margin)
    {
        var handle = new WindowInteropHelper(window).EnsureHandle();
        HwndSource.FromHwnd(handle)?.AddHook((IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
        {
            if (msg != WM_GETMINMAXINFO)
                return IntPtr.Zero;

            var monitor = GetMonitor(hwnd);
            var toDevice = PresentationSource.FromVisual(window)?.CompositionTarget?.TransformToDevice ?? Matrix.Identity;
            var inset = toDevice.Transform(new Vector(margin.Left, margin.Top));
            var insetEnd = toDevice.Transform(new Vector(margin.Right, margin.Bottom));

            var info = Marshal.PtrToStructure<MINMAXINFO>(lParam);
            info.ptMaxPosition.X = monitor.rcWork.Left - monitor.rcMonitor.Left + (int)inset.X;
            info.ptMaxPosition.Y = monitor.rcWork.Top - monitor.rcMonitor.Top + (int)inset.Y;
            info.ptMaxSize.X = monitor.rcWork.Right - monitor.rcWork.Left - (int)(inset.X + insetEnd.X);
            info.ptMaxSize.Y = monitor.rcWork.Bottom - monitor.rcWork.Top - (int)(inset.Y + insetEnd.Y);
            Marshal.StructureToPtr(info, lParam, true);
            handled = true;
            return IntPtr.Zero;
        });
    }
}
