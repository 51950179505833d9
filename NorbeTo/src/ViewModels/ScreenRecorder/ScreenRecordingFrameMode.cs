/*
 * Screen recording frame mode: full or optimized.
 */
namespace NorbeTo.ViewModels.ScreenRecorder;

public enum ScreenRecordingFrameMode
{
    Full,
    Optimized
}
