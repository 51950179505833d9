using System.Windows;

namespace NorbeTo;

public static class WindowHelper
{
    /// <summary>
    /// Restores a minimized window and brings it in front of the other windows.
    /// </summary>
    public static void BringToFront(Window? window)
    {
        if (window is null)
            return;

        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;

        window.Show();
        window.Activate();
        // Toggling Topmost raises the window even when another application has the foreground.
        window.Topmost = true;
        window.Topmost = false;
        window.Focus();
    }
}
