/*
 * Names the capture methods a screen recording can choose between.
 */
namespace NorbeTo.Core.Models.ScreenRecorder;

public enum ScreenRecordingMethod
{
    /// <summary>
    /// Auto has value zero, so it is the enum's default.
    /// </summary>
    Auto,
    DesktopDuplication,
    GraphicsCapture,
    GdiBitBlt
}
