using System.Diagnostics;

namespace NorbeTo.UserControls.Player;

/// <summary>
/// Presents libVLC position samples to the host clock as a continuous timeline.
/// Large corrections, such as seek or loop boundaries, are accepted immediately.
/// Small steady-state changes are followed through a damped correction, with a finite
/// future prediction so a delayed display frame does not leave the playhead frozen.
/// </summary>
internal sealed class VlcPlaybackClock
{
    private double _anchor;
    private double _sample;
    private double _rate = 1.0;
    private long _timestamp = Stopwatch.GetTimestamp();
    private bool _running;

    /// <summary>Current player position in seconds.</summary>
    public double Position
    {
        get
        {
            if (!_running)
            {
                return _anchor;
            }
            var extrapolated = _anchor + Stopwatch.GetElapsedTime(_timestamp).TotalSeconds * _rate;
            // Prediction never runs more than half a second of media time past the last sample, so
            // a stalled player stops the playhead instead of drifting on.
            return Math.Min(extrapolated, _sample + 0.5 * _rate);
        }
    }

    /// <summary>Starts or restarts the clock at an accepted player position.</summary>
    public void Reset(double position, double rate)
    {
        _anchor = _sample = position;
        _rate = rate;
        _timestamp = Stopwatch.GetTimestamp();
        _running = false;
    }

    /// <summary>Changes extrapolation rate without a visible jump.</summary>
    public void SetRate(double rate)
    {
        // Re-anchors at the current position before the rate changes, so the elapsed time so far
        // keeps the old rate.
        _anchor = Position;
        _timestamp = Stopwatch.GetTimestamp();
        _rate = rate;
    }

    /// <summary>Freezes extrapolation while libVLC is paused or stopped.</summary>
    public void Pause()
    {
        _anchor = Position;
        _running = false;
    }

    /// <summary>Resumes extrapolation from the current clock position.</summary>
    public void Resume()
    {
        if (!_running)
        {
            _timestamp = Stopwatch.GetTimestamp();
            _running = true;
        }
    }

    /// <summary>Accepts a libVLC sample and keeps motion continuous.</summary>
    /// <param name="position">Freshly sampled player position.</param>
    /// <param name="running">Whether libVLC is actually playing.</param>
    public void Update(double position, bool running)
    {
        if (!running)
        {
            // While not playing, samples are taken as exact and the clock stays frozen.
            Reset(position, _rate);
            return;
        }
        if (!_running)
        {
            Reset(position, _rate);
            _running = true;
            return;
        }
        // Repeated identical samples carry no news; treating them as corrections would pull the
        // playhead back.
        if (Math.Abs(position - _sample) < 1e-6)
        {
            return;
        }
        var current = Position;
        // Gaps over one second are seeks or loops and jump at once; smaller ones move a fifth of
        // the error, capped at 0.04 s times rate, e.g. a 0.1 s lag at rate 1 advances 0.008 s.
        _anchor = Math.Abs(position - current) > 1.0
            ? position
            : current + Math.Clamp(position - current, -0.04 * _rate, 0.04 * _rate) * 0.2;
        _sample = position;
        _timestamp = Stopwatch.GetTimestamp();
    }
}
