using System.Windows;

namespace NorbeTo.Views.Windows.ScreenRecorder;

/// <summary>
/// The recording frame and countdown that ScreenRecordingFeedbackService places over the screen.
/// </summary>
public partial class ScreenRecordingOverlayWindow : Window
{
    public ScreenRecordingOverlayWindow()
    {
        InitializeComponent();
    }
}
