/*
 * Chooses whether recording covers the entire window or one app.
 */
namespace NorbeTo.Core.Models.ScreenRecorder;

public enum ScreenCaptureMode
{
    EntireWindow,
    SingleApp
}
