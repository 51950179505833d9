using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NorbeTo.Core.Models.ScreenRecorder;
using NorbeTo.Core.Services.Abstractions.ScreenRecorder;
using NorbeTo.Messages;
using NorbeTo.ViewModels.ScreenRecorder;
using NorbeTo.Views.Windows.ScreenRecorder;

namespace NorbeTo.Services.ScreenRecorder;

/// <summary>
/// Opens the one recorder window, for a request from the renderer or the plug-in pipe
/// (ScreenRecordingRequestedMessage) or a direct call; a second request brings the open window
/// forward in the asked mode. Each window gets its own view model and feedback thread, disposed
/// when it closes.
/// </summary>
public sealed class ScreenRecordingWindowService(IServiceProvider services) : IScreenRecordingWindowService, IHostedService
{
    private ScreenRecordingWindow? _window;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        WeakReferenceMessenger.Default.Register<ScreenRecordingRequestedMessage>(this,
            (recipient, message) => _ = ((ScreenRecordingWindowService)recipient).ShowAsync(message.Value));
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        WeakReferenceMessenger.Default.UnregisterAll(this);
        var dispatcher = Application.Current?.Dispatcher;
        return dispatcher is null || dispatcher.HasShutdownStarted
            ? Task.CompletedTask
            : dispatcher.InvokeAsync(() => _window?.Close()).Task;
    }

    public Task ShowAsync(ScreenCaptureMode mode, CancellationToken cancellationToken = default)
    {
        return Application.Current.Dispatcher.InvokeAsync(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (_window is null)
            {
                var feedback = ActivatorUtilities.CreateInstance<ScreenRecordingFeedbackThread>(services);
                var viewModel = ActivatorUtilities.CreateInstance<ScreenRecordingViewModel>(services, feedback);
                var window = new ScreenRecordingWindow(viewModel);
                window.Closed += (_, _) =>
                {
                    viewModel.Dispose();
                    feedback.Dispose();
                    _window = null;
                };
                _window = window;
                window.Show();
            }

            _window.ViewModel.SelectMode(mode);
            if (_window.WindowState == WindowState.Minimized)
                _window.WindowState = WindowState.Normal;
            _window.Activate();
        }).Task;
    }
}
