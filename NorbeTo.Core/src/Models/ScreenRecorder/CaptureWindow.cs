/*
 * Immutable snapshot of a window: its handle, owning process id, title and process name, with a
 * "process — title" description.
 */
namespace NorbeTo.Core.Models.ScreenRecorder;

public sealed record CaptureWindow(IntPtr Handle, uint ProcessId, string Title, string ProcessName)
{
    public string Description => $"{ProcessName} — {Title}";
}
