using System.Windows;
using NorbeTo.Core.Models.ScreenRecorder;
using NorbeTo.ViewModels.ScreenRecorder;

namespace NorbeTo.Views.Windows.ScreenRecorder;

/// <summary>
/// The recorder: what to capture (a display or area, or one app's window), the recording settings,
/// and record/stop. It minimizes when its view model asks (a finished recording went to the video
/// editor).
/// </summary>
public partial class ScreenRecordingWindow : Window
{
    public ScreenRecordingWindow(ScreenRecordingViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();

        viewModel.MinimizeRequested += (_, _) => WindowState = WindowState.Minimized;
    }

    public ScreenRecordingViewModel ViewModel { get; }

    private void EntireWindow_Click(object sender, RoutedEventArgs e) => ViewModel.SelectMode(ScreenCaptureMode.EntireWindow);

    private void SingleApp_Click(object sender, RoutedEventArgs e) => ViewModel.SelectMode(ScreenCaptureMode.SingleApp);
}
