/*
 * Counts the frames reported through RegisterFrame. Once at least one second has passed, it sets
 * Fps to the frame count divided by the exact elapsed seconds and starts a new window. Frames are
 * ignored until Start runs and after Stop; Stop also resets Fps to 0.
 */
using System.Diagnostics;
using NodeEditor.ViewModels.Common;

namespace NodeEditor.ViewModels.Editor;

/// <summary>
/// Counts rendered frames and publishes the rate once per second.
/// </summary>
public sealed class FpsCounterViewModel : BaseViewModel
{
    private readonly Stopwatch _stopwatch = new();
    private int _frames;
    private double _fps;

    public double Fps
    {
        get => _fps;
        private set => SetProperty(ref _fps, value);
    }

    public void Start()
    {
        _frames = 0;
        _stopwatch.Restart();
    }

    public void Stop()
    {
        _stopwatch.Stop();
        Fps = 0;
    }

    public void RegisterFrame()
    {
        if (!_stopwatch.IsRunning)
        {
            return;
        }

        _frames++;
        var elapsed = _stopwatch.Elapsed.TotalSeconds;
        if (elapsed < 1)
        {
            return;
        }

        // For example, 75 frames over 1.25 seconds gives an Fps of 60.
        Fps = _frames / elapsed;
        _frames = 0;
        _stopwatch.Restart();
    }
}
