/*
 * Enumerates top-level windows with EnumWindows and keeps those that pass both IsCandidate, a
 * fixed filter, and Problem, which holds the checks that can change while a window stays open.
 * Validate runs Problem again on a window that was already chosen, after first checking that the
 * handle still exists and belongs to the same process. Every failure is reported as an
 * InvalidOperationException with a message for the user. The minimum size comes from
 * ScreenRecorderOptions.MinimumDimension.
 */
using System.Diagnostics;
using NorbeTo.Core.Models.ScreenRecorder;
using NorbeTo.Core.Services.Abstractions.ScreenRecorder;

namespace NorbeTo.Infrastructure.Windows;

/// <summary>
/// Lists the application windows that can be recorded: visible top-level windows with a title,
/// not minimized, hidden (cloaked) or tool windows, and at least the minimum recording size.
/// </summary>
public sealed class CaptureWindowProvider : ICaptureWindowProvider
{
    private readonly ScreenRecorderOptions _options;

    public CaptureWindowProvider(ScreenRecorderOptions options) => _options = options;

    public IReadOnlyList<CaptureWindow> GetWindows()
    {
        var windows = new List<CaptureWindow>();
        // The callback returns true for every window, so enumeration never stops early, and the
        // list is complete when EnumWindows returns.
        CaptureInterop.EnumWindows((handle, _) =>
        {
            if (IsCandidate(handle) && Problem(handle) is null)
            {
                CaptureInterop.GetWindowThreadProcessId(handle, out var processId);
                windows.Add(new CaptureWindow(handle, processId, Title(handle), ProcessName(processId)));
            }
            return true;
        }, 0);
        return windows;
    }

    public void Validate(CaptureWindow window)
    {
        // A handle can be reused by another window once the first one closes, so the process
        // must still match.
        if (!CaptureInterop.IsWindow(window.Handle) ||
            CaptureInterop.GetWindowThreadProcessId(window.Handle, out var processId) == 0 ||
            processId != window.ProcessId)
            throw new InvalidOperationException("The selected window was closed. Refresh the list and choose another window.");
        if (Problem(window.Handle) is { } problem)
            throw new InvalidOperationException(problem);
    }

    /// <summary>
    /// A nonzero owner marks an owned popup or dialog; a failed cloak query counts as not cloaked.
    /// </summary>
    private static bool IsCandidate(nint handle) =>
        CaptureInterop.IsWindowVisible(handle) &&
        CaptureInterop.GetWindow(handle, CaptureInterop.GwOwner) == 0 &&
        (CaptureInterop.GetWindowLongPtr(handle, CaptureInterop.GwlExStyle) & CaptureInterop.WsExToolWindow) == 0 &&
        CaptureInterop.GetWindowTextLength(handle) > 0 &&
        !(CaptureInterop.DwmGetWindowAttribute(handle, CaptureInterop.DwmwaCloaked, out int cloaked, sizeof(int)) == 0 && cloaked != 0);

    /// <summary>
    /// Why the window cannot be recorded now, or null.
    /// </summary>
    private string? Problem(nint handle)
    {
        if (CaptureInterop.IsIconic(handle))
            return "The selected window is minimized. Restore it and try again.";
        var bounds = CaptureInterop.Bounds(handle);
        var minimum = _options.MinimumDimension;
        // Measured on the frame returned by Bounds: with a MinimumDimension of 100, a 640 × 90
        // window is rejected because its height is below 100.
        return bounds.Right - bounds.Left < minimum || bounds.Bottom - bounds.Top < minimum
            ? $"The selected window must be at least {minimum} × {minimum} px. Enlarge it and try again."
            : null;
    }

    private static string Title(nint handle)
    {
        // The extra slot holds the terminating null; the title may shrink between the two calls,
        // so the returned count, not the array length, sets the string length.
        var text = new char[CaptureInterop.GetWindowTextLength(handle) + 1];
        return new string(text, 0, CaptureInterop.GetWindowText(handle, text, text.Length));
    }

    private static string ProcessName(uint processId)
    {
        try
        {
            using var process = Process.GetProcessById((int)processId);
            return process.ProcessName;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            // A process that has exited gives an empty name, and the window is still listed.
            return string.Empty;
        }
    }
}
