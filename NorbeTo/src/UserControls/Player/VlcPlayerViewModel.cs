/*
 * Wraps one LibVLC MediaPlayer for WPF binding. CreateAsync builds the native player on a worker
 * thread, and Open either re-seeks the loaded source or starts a fresh load. A 40 ms dispatcher
 * timer then drives a state machine: warm the decoder up, run an exact paused seek, wait until
 * buffering finishes and a decoded video size exists, and only then show the surface and unpause.
 * Native events reach the dispatcher through Post, which drops them once _version has moved on.
 * Slow native Stop calls share one background task, and a VlcPlaybackClock estimates the position
 * between native time reports.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Threading;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using LibVLCSharp.Shared;

namespace NorbeTo.UserControls.Player;

/// <summary>
/// Owns one native LibVLC media player across generation playback. Keeping the
/// process and decoder alive avoids the visible black startup buffer on every
/// new generated video.
/// </summary>
public sealed partial class VlcPlayerViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Owned by this instance and disposed last in DisposeNativeAsync, after the player and media
    /// that depend on it.
    /// </summary>
    private readonly LibVLC _libVlc;
    /// <summary>
    /// Captured on the constructing thread, which is CreateAsync's awaiting context. Timer ticks
    /// and posted native callbacks run here, so property changes are raised on that thread.
    /// </summary>
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    private readonly DispatcherTimer _timer;
    private readonly VlcPlaybackClock _playbackClock = new();
    /// <summary>
    /// The single in-flight native Stop, shared by StopNativeAsync callers so stops never stack.
    /// </summary>
    private Task _stopTask = Task.CompletedTask;
    /// <summary>
    /// Static, so Core.Initialize and LibVLC creation are serialized across all instances and
    /// WarmUpAsync workers.
    /// </summary>
    private static readonly object NativeInitializationLock = new();
    private Media? _media;
    private string? _source;
    private double _rate = 1.0;
    private bool _disposed;
    private bool _ended;
    /// <summary>
    /// Set only inside SetPosition so OnCurrentTimeSecondsChanged can tell internal position
    /// updates from user edits, which must seek.
    /// </summary>
    private bool _updatingPosition;
    /// <summary>
    /// The requested play state: it decides whether audio is muted and whether Tick unpauses once a
    /// seek settles.
    /// </summary>
    private bool _playAfterOpen;
    /// <summary>
    /// Position of the native seek or preroll in flight; while set, playback events are ignored and
    /// audio stays muted.
    /// </summary>
    private double? _pendingSeek;
    /// <summary>
    /// Latest position requested while loading or while a seek is in flight; Tick applies it once
    /// the current seek settles.
    /// </summary>
    private double? _queuedSeek;
    /// <summary>
    /// True after a fresh load until Tick sees the player playing, seekable and with a video size;
    /// Tick then replaces the preroll with an exact BeginSeek.
    /// </summary>
    private bool _warmingUp;
    /// <summary>
    /// Becomes true only when a full-cache Buffering report follows a partial one, so a 100% report
    /// left over from before the seek does not count.
    /// </summary>
    private bool _bufferingComplete;
    private bool _seekBufferingStarted;
    /// <summary>
    /// True while an async open or clear is stopping native playback; most members then skip native
    /// calls and Post drops events.
    /// </summary>
    private bool _loadingMedia;
    /// <summary>
    /// Generation counter bumped by fresh Open, BeginSeek, Clear and Dispose. Async continuations
    /// and posted callbacks compare their captured value and quit when it differs.
    /// </summary>
    private int _version;
    private bool _muted;

    [ObservableProperty] private bool isPlaying;
    [ObservableProperty] private double currentTimeSeconds;
    [ObservableProperty] private double durationSeconds;
    [ObservableProperty] private double videoAspectRatio;
    [ObservableProperty] private bool isVideoSurfaceVisible;
    [ObservableProperty] private string? errorMessage;

    /// <summary>
    /// Creates and immediately disposes a native player on a worker thread to pay the one-time
    /// native initialization cost early; the player is released before its LibVLC.
    /// </summary>
    public static Task WarmUpAsync() => Task.Run(() =>
    {
        (LibVLC libVlc, MediaPlayer mediaPlayer) = CreateNativePlayer();
        try
        {
            mediaPlayer.Dispose();
        }
        finally
        {
            libVlc.Dispose();
        }
    });

    public static async Task<VlcPlayerViewModel> CreateAsync()
    {
        // Native decoder initialization is expensive on some GPU/driver paths;
        // prepare it away from WPF dispatcher ownership so tab clicks stay responsive.
        (LibVLC libVlc, MediaPlayer mediaPlayer) = await Task.Run(CreateNativePlayer);
        try
        {
            return new VlcPlayerViewModel(libVlc, mediaPlayer);
        }
        catch
        {
            // If construction fails, the native objects are released off the dispatcher and the
            // exception is rethrown to the caller.
            await Task.Run(() =>
            {
                mediaPlayer.Dispose();
                libVlc.Dispose();
            });
            throw;
        }
    }

    private static (LibVLC LibVlc, MediaPlayer MediaPlayer) CreateNativePlayer()
    {
        LibVLC libVlc = CreateLibVlc();
        MediaPlayer? mediaPlayer = null;
        try
        {
            // The player starts muted; ApplyAudioState unmutes it only when the user has not muted
            // it, playback is wanted, and no warm-up or seek is pending.
            mediaPlayer = new MediaPlayer(libVlc)
            {
                EnableHardwareDecoding = true,
                FileCaching = 150,
                Mute = true
            };
            return (libVlc, mediaPlayer);
        }
        catch
        {
            mediaPlayer?.Dispose();
            libVlc.Dispose();
            throw;
        }
    }

    // PotPlayer-like startup target: DirectSound output, no title and no
    // local volume persistence.
    private static LibVLC CreateLibVlc()
    {
        lock (NativeInitializationLock)
        {
            LibVLCSharp.Shared.Core.Initialize();
            return new LibVLC(
                "--no-video-title-show",
                "--aout=directsound",
                "--no-volume-save",
                "--no-avcodec-hurry-up",
                "--no-avcodec-corrupted");
        }
    }

    /// <summary>
    /// LibVLC raises these events on its own threads, so every handler forwards its work through
    /// Post.
    /// </summary>
    private VlcPlayerViewModel(LibVLC libVlc, MediaPlayer mediaPlayer)
    {
        _libVlc = libVlc;
        MediaPlayer = mediaPlayer;
        MediaPlayer.Playing += OnPlaying;
        MediaPlayer.Buffering += OnBuffering;
        MediaPlayer.TimeChanged += OnTimeChanged;
        MediaPlayer.EndReached += OnEndReached;
        MediaPlayer.EncounteredError += OnError;

        // This DispatcherTimer overload starts the timer immediately, so it is stopped again until
        // media is opened or a seek begins.
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(40), DispatcherPriority.Background, Tick, _dispatcher);
        _timer.Stop();
    }

    public MediaPlayer MediaPlayer { get; }
    /// <summary>
    /// True only for loaded, non-ended, error-free media with no seek pending or queued, buffering
    /// done, and the surface shown. It also needs playback to be wanted or the player natively
    /// paused.
    /// </summary>
    public bool IsReady => !_disposed && !_loadingMedia && _media is not null && !_ended &&
                           ErrorMessage is null && !_pendingSeek.HasValue && !_queuedSeek.HasValue &&
                           _bufferingComplete && IsVideoSurfaceVisible &&
                           (_playAfterOpen || MediaPlayer.State == VLCState.Paused);
    /// <summary>
    /// Example: a clock position of 12.3 with a 10 s duration reports 10. With an unknown duration
    /// of 0 it reports 0.
    /// </summary>
    public double EstimatedPositionSeconds => Math.Clamp(_playbackClock.Position, 0, Math.Max(0, DurationSeconds));
    public event EventHandler? PlaybackEnded;
    /// <summary>
    /// Example: 75.4 s of 600 s renders "00:01:15 / 00:10:00".
    /// </summary>
    public string PlaybackTimeText => Format(CurrentTimeSeconds) + " / " + Format(DurationSeconds);
    public double SliderDurationSeconds => DurationSeconds;

    public double SliderCurrentTimeSeconds
    {
        get => CurrentTimeSeconds;
        // A slider drag goes through Seek, and so through Open's same-source seek path.
        set => Seek(value);
    }

    public void Open(string source, double position, double rate, bool play)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Non-finite positions or rates are ignored silently, leaving the current state untouched.
        if (!double.IsFinite(position) || !double.IsFinite(rate)) return;

        // The same source, compared case-insensitively, that is loaded or still loading and has
        // not ended or failed, is only re-seeked and not reopened.
        bool continueLoaded = ErrorMessage is null && !_ended &&
                              string.Equals(_source, source, StringComparison.OrdinalIgnoreCase) &&
                              (_loadingMedia || _media is not null);
        ErrorMessage = null;
        IsPlaying = false;
        _playAfterOpen = play;
        // Example: a rate of 8 becomes 4, and 0.1 becomes 0.25. A negative position is raised to
        // 0.
        _rate = Math.Clamp(rate, 0.25, 4);
        position = Math.Max(0, position);
        _playbackClock.Reset(position, _rate);
        if (continueLoaded)
        {
            QueueSeek(position);
            return;
        }

        // The bump invalidates earlier OpenMediaAsync and ClearMediaAsync continuations and any
        // queued native callbacks.
        int version = ++_version;
        _timer.Stop();
        IsVideoSurfaceVisible = false; // Hide the previous muted frame until the seeked frame is ready.
        _source = source;
        _ended = false;
        DurationSeconds = 0;
        VideoAspectRatio = 0;
        SetPosition(position);
        _pendingSeek = position;
        _queuedSeek = null;
        _warmingUp = true;
        _bufferingComplete = _seekBufferingStarted = false;
        // This must run before _loadingMedia is set, because ApplyAudioState does nothing while
        // loading.
        ApplyAudioState(true);

        // Native Stop/Open can block for seconds on reconnects. Move it off the
        // dispatcher so the already-visible UI remains interactive while loading.
        _loadingMedia = true;
        // Not awaited. Its failures are caught inside and surfaced through ErrorMessage.
        _ = OpenMediaAsync(source, position, version);
        TogglePlayPauseCommand.NotifyCanExecuteChanged();
    }

    private async Task OpenMediaAsync(string source, double position, int version)
    {
        try
        {
            // ConfigureAwait(true) resumes on the dispatcher, so player and property changes stay
            // on the UI thread; a newer Open, Clear or Dispose makes this one quit.
            await StopNativeAsync().ConfigureAwait(true);
            if (_disposed || version != _version) return;

            // A seek queued while the stop was running replaces the original target.
            position = _queuedSeek ?? position;
            _pendingSeek = position;
            _queuedSeek = null;
            // A non-absolute source throws here, and the catch below reports it as ErrorMessage.
            var media = new Media(_libVlc, new Uri(source, UriKind.Absolute), Array.Empty<string>());
            // Native start-time takes seconds. Preroll one second before the exact
            // user trim point so normal media playback has data immediately.
            media.AddOption(":start-time=" + Math.Max(0, position - 1)
                .ToString("0.######", CultureInfo.InvariantCulture));
            // The old media is disposed only after the player no longer references it.
            MediaPlayer.Media = media;
            _media?.Dispose();
            _media = media;
            MediaPlayer.SetRate(1); // Preroll must run at normal speed so media time matches preview time.

            // Cleared before ApplyAudioState and Play, since both the audio update and Post would
            // otherwise be skipped. Play starts the warm-up that Tick later turns into an exact
            // seek.
            _loadingMedia = false;
            ApplyAudioState(true);
            if (!MediaPlayer.Play()) ErrorMessage = "VLC could not open this video.";
            _timer.Start();
        }
        catch (Exception exception)
        {
            if (_disposed || version != _version) return;
            _loadingMedia = false;
            ErrorMessage = exception.Message;
        }
    }

    private Task StopNativeAsync()
    {
        // While a stop is running, callers get the same task and no new stop is queued.
        if (_stopTask.IsCompleted)
        {
            // MediaPlayer.Stop drains LibVLC's decoder/output state and can stall
            // for several seconds on network/remote MeltaDex media. Queue at most one
            // worker; stacked Stop calls otherwise create native lock contention
            // that can stall Open/SetRate and make SMPTE playback jump.
            _stopTask = Task.Run(MediaPlayer.Stop);
        }
        return _stopTask;
    }

    // Keeps dragging responsive by coalescing native seeks while the current
    // seek is still opening/decoding. The final queued position is applied
    // as soon as that native seek reaches its paused preview position.
    private void QueueSeek(double position)
    {
        position = ClampSeek(position);
        _playbackClock.Reset(position, _rate);
        SetPosition(position);
        // Deferred while loading, while another seek is in flight, or when the media is not
        // seekable yet. Tick starts it later.
        if (_loadingMedia || _pendingSeek.HasValue || !MediaPlayer.IsSeekable)
        {
            _queuedSeek = position;
            ApplyAudioState(true);
            return;
        }
        BeginSeek(position);
    }

    /// <summary>
    /// Stays 1 ms before the end, so with a 10 s duration a request for 12 gives 9.999. With an
    /// unknown duration of 0 it only floors at 0.
    /// </summary>
    private double ClampSeek(double position) =>
        DurationSeconds > 0 ? Math.Clamp(position, 0, Math.Max(0, DurationSeconds - 0.001)) : Math.Max(0, position);

    private void BeginSeek(double position)
    {
        // The bump discards callbacks posted before the seek, such as a TimeChanged carrying the
        // old time.
        _version++;
        position = ClampSeek(position);
        _pendingSeek = position;
        _queuedSeek = null;
        _warmingUp = false;
        _bufferingComplete = _seekBufferingStarted = false;
        _playbackClock.Reset(position, _rate);
        IsPlaying = false;
        ApplyAudioState(true);
        // The seek runs paused at the requested rate. Example: 2.5 s sets Time to 2500 ms. Tick
        // then waits for buffering and unpauses if playback is wanted.
        MediaPlayer.SetPause(true);
        MediaPlayer.SetRate((float)_rate);
        MediaPlayer.Time = (long)(position * 1000);
        SetPosition(position);
        _timer.Start();
    }

    public void Seek(double seconds)
    {
        if (_disposed || _source is null || !double.IsFinite(seconds)) return;
        // Routed through Open, so a loaded source only queues a seek. After the end, Open reloads
        // because _ended blocks the re-seek path.
        Open(_source, ClampSeek(seconds), _rate, _playAfterOpen && !_ended);
    }

    public void SetRate(double rate)
    {
        if (_disposed || !double.IsFinite(rate)) return;
        rate = Math.Clamp(rate, 0.25, 4);
        // Changes below one millionth are ignored. During loading or warm-up the native rate stays
        // at 1 for the preroll, and BeginSeek applies _rate later.
        if (Math.Abs(rate - _rate) < 0.000001) return;
        _rate = rate;
        _playbackClock.SetRate(_rate);
        if (!_loadingMedia && !_warmingUp) MediaPlayer.SetRate((float)_rate);
    }

    public void SetMuted(bool muted)
    {
        _muted = muted;
        ApplyAudioState(true);
    }

    // Keeps audio muted for user mute, pause, generation switches, and
    // startup/seek suppression.
    private void ApplyAudioState(bool force = false)
    {
        // Skipped while loading; OpenMediaAsync reapplies it once loading ends.
        if (_disposed || _loadingMedia) return;
        bool muteAudio = _muted || !_playAfterOpen || _warmingUp || _pendingSeek.HasValue || _queuedSeek.HasValue;
        // With force, the value is written even if it looks equal, which overrides whatever mute
        // state the native player holds.
        if (force || MediaPlayer.Mute != muteAudio) MediaPlayer.Mute = muteAudio;
    }

    public void PlayLoadedMedia()
    {
        if (_disposed || _source is null) return;
        _playAfterOpen = true;
        // During a load or seek only the intent is recorded; Tick unpauses when the seek settles.
        if (_loadingMedia || _pendingSeek.HasValue || _queuedSeek.HasValue) return;
        ApplyAudioState(true);
        // Ended media is reopened from 0 instead of resumed.
        if (_ended) Open(_source, 0, _rate, true);
        else MediaPlayer.Play();
        ApplyAudioState(true);
        _timer.Start();
    }

    public void Pause()
    {
        if (_disposed) return;
        // The clock is paused first so the position published below stays at the estimate.
        _playbackClock.Pause();
        _playAfterOpen = false;
        IsPlaying = false;
        SetPosition(EstimatedPositionSeconds);
        ApplyAudioState(true);
        // During loading or warm-up no native pause is sent, because the seek that follows stays
        // paused while _playAfterOpen is false.
        if (!_loadingMedia && !_warmingUp && MediaPlayer.IsPlaying) MediaPlayer.SetPause(true);
    }

    public void Clear()
    {
        if (_disposed) return;
        // Invalidates any pending open so its continuation cannot attach media after the clear.
        int version = ++_version;
        _timer.Stop();
        _playAfterOpen = false;
        ApplyAudioState(true);
        IsVideoSurfaceVisible = false;
        _source = null;
        _pendingSeek = _queuedSeek = null;
        _warmingUp = false;
        _bufferingComplete = _seekBufferingStarted = false;
        _ended = false;
        IsPlaying = false;
        DurationSeconds = 0;
        _playbackClock.Reset(0, _rate);
        SetPosition(0);
        _loadingMedia = true;
        _ = ClearMediaAsync(version); // GPU video teardown can also outlast one render slot.
        TogglePlayPauseCommand.NotifyCanExecuteChanged();
    }

    private async Task ClearMediaAsync(int version)
    {
        try
        {
            await StopNativeAsync().ConfigureAwait(true);
            if (_disposed || version != _version) return;
            // The player is detached from the media before that media is disposed.
            MediaPlayer.Media = null;
            _media?.Dispose();
            _media = null;
            _loadingMedia = false;
        }
        catch (Exception exception)
        {
            if (_disposed || version != _version) return;
            _loadingMedia = false;
            ErrorMessage = exception.Message;
        }
    }

    [RelayCommand(CanExecute = nameof(CanPlay))]
    private void TogglePlayPause()
    {
        if (IsPlaying)
        {
            Pause();
            return;
        }

        PlayLoadedMedia();
    }

    /// <summary>
    /// Enables the play command only while a source is set; Open and Clear notify it when that
    /// changes.
    /// </summary>
    private bool CanPlay() => !_disposed && _source is not null;

    [RelayCommand]
    private void Stop()
    {
        // Resets to 0 and pauses; a loaded source is only re-seeked, not reloaded.
        if (_source is not null) Open(_source, 0, _rate, play: false);
    }

    partial void OnCurrentTimeSecondsChanged(double value)
    {
        // A bound edit to CurrentTimeSeconds seeks, but writes made through SetPosition do not.
        if (!_updatingPosition) Seek(value);
        OnPropertyChanged(nameof(SliderCurrentTimeSeconds));
        OnPropertyChanged(nameof(PlaybackTimeText));
    }

    partial void OnDurationSecondsChanged(double value)
    {
        OnPropertyChanged(nameof(SliderDurationSeconds));
        OnPropertyChanged(nameof(PlaybackTimeText));
    }

    private void SetPosition(double position)
    {
        _updatingPosition = true;
        CurrentTimeSeconds = position;
        _updatingPosition = false;
    }

    private void Tick(object? sender, EventArgs e)
    {
        if (_disposed || _loadingMedia || _media is null) return;
        ApplyAudioState();
        // The native length in ms becomes seconds, and a negative length becomes 0.
        DurationSeconds = Math.Max(0, MediaPlayer.Length / 1000.0);
        uint width = 0;
        uint height = 0;
        // Reads the size of the first video track. A non-zero size is the proof that a frame has
        // been decoded.
        if (MediaPlayer.Size(0, ref width, ref height) && width > 0 && height > 0)
            VideoAspectRatio = width / (double)height;

        // Do not publish the previous muted video frame while its replacement is
        // buffering. A frame is proven visible only after the native H.264 preroll
        // is fully buffered and has produced a non-zero decoded video size.
        if (_pendingSeek is double pending)
        {
            if (_warmingUp)
            {
                // Warm-up waits for a playing, seekable player with a known size, then starts the
                // exact paused seek to the newest requested position.
                if (!MediaPlayer.IsPlaying || !MediaPlayer.IsSeekable || VideoAspectRatio <= 0) return;
                BeginSeek(_queuedSeek ?? pending);
                return;
            }

            // The seek counts as done only after post-seek buffering completes, the player is
            // paused and a size is known.
            if (!_bufferingComplete || MediaPlayer.State != VLCState.Paused) return;
            if (VideoAspectRatio <= 0) return;
            IsVideoSurfaceVisible = true;
            // A newer request differing by at least 1 ms starts another seek instead of resuming.
            if (_queuedSeek is double queued && Math.Abs(queued - pending) >= 0.001 && MediaPlayer.IsSeekable)
            {
                BeginSeek(queued);
                return;
            }
            // The seek is finished, so the clock and slider settle on it and audio is recomputed
            // before any unpause.
            _pendingSeek = _queuedSeek = null;
            _playbackClock.Reset(pending, _rate);
            SetPosition(pending);
            ApplyAudioState(true);
            if (_playAfterOpen) MediaPlayer.SetPause(false);
            return;
        }
        else if (_queuedSeek is double queued && MediaPlayer.IsSeekable)
        {
            BeginSeek(queued);
            return;
        }
        else if (VideoAspectRatio > 0 && MediaPlayer.Time >= 0)
        {
            IsVideoSurfaceVisible = true;
        }
        // Reached only when no seek is pending, so native IsPlaying is mirrored only during normal
        // playback.
        IsPlaying = MediaPlayer.IsPlaying;
    }

    private void OnPlaying(object? sender, EventArgs e) =>
        Post(() =>
        {
            ApplyAudioState(true);
            // Playing counts only when wanted, with no seek pending and buffering complete; a
            // preroll or paused seek that reports Playing is ignored.
            if (!_playAfterOpen || _pendingSeek is not null || !_bufferingComplete) return;
            IsPlaying = true;
            _playbackClock.Resume();
        });

    private void OnTimeChanged(object? sender, MediaPlayerTimeChangedEventArgs e) =>
        Post(() =>
        {
            // Time reports during seeks or buffering are dropped so stale native times cannot move
            // the slider.
            if (!_playAfterOpen || _pendingSeek is not null || !_bufferingComplete) return;
            double position = Math.Max(0, e.Time / 1000.0);
            _playbackClock.Update(position, running: true);
            SetPosition(position);
        });

    private void OnBuffering(object? sender, MediaPlayerBufferingEventArgs e) =>
        Post(() =>
        {
            // A partial cache report marks the start of buffering and freezes the clock until a
            // full report arrives.
            if (e.Cache < 100)
            {
                _seekBufferingStarted = true;
                _bufferingComplete = false;
                _playbackClock.Pause();
            }
            else if (_seekBufferingStarted)
            {
                _bufferingComplete = true;
                if (_playAfterOpen && _pendingSeek is null) _playbackClock.Resume();
            }
        });

    private void OnEndReached(object? sender, EventArgs e) =>
        Post(() =>
        {
            _timer.Stop();
            // Marks the media as ended so the next play or seek reloads it from scratch;
            // PlaybackEnded is raised last, after the state is final.
            _ended = true;
            _playAfterOpen = false;
            ApplyAudioState(true);
            _playbackClock.Reset(DurationSeconds, _rate);
            IsPlaying = false;
            SetPosition(DurationSeconds);
            PlaybackEnded?.Invoke(this, EventArgs.Empty);
        });

    private void OnError(object? sender, EventArgs e) =>
        Post(() =>
        {
            _timer.Stop();
            _playAfterOpen = false; ApplyAudioState(true);
            IsPlaying = false; IsVideoSurfaceVisible = false;
            _playbackClock.Pause();
            ErrorMessage = "VLC could not play this video.";
        });

    private void Post(Action action)
    {
        // The version is captured at post time, so an action is dropped if a seek, open, clear or
        // dispose happened before it runs.
        int version = _version;
        if (_disposed || _loadingMedia || _dispatcher.HasShutdownStarted) return;
        _dispatcher.BeginInvoke(new Action(() =>
        {
            if (!_disposed && !_loadingMedia && version == _version) action();
        }));
    }

    /// <summary>
    /// Example: 3725 s gives "01:02:05".
    /// </summary>
    private static string Format(double seconds) => TimeSpan.FromSeconds(Math.Max(0, seconds)).ToString(@"hh\:mm\:ss");

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // The bump makes queued Post actions and pending open or clear continuations quit.
        _version++; // Invalidate async open/clear continuations captured by deferred dispatcher work.
        _timer.Stop();
        _timer.Tick -= Tick;
        MediaPlayer.Playing -= OnPlaying;
        MediaPlayer.Buffering -= OnBuffering;
        MediaPlayer.TimeChanged -= OnTimeChanged;
        MediaPlayer.EndReached -= OnEndReached;
        MediaPlayer.EncounteredError -= OnError;
        // Native teardown runs in the background so Dispose does not block on a slow Stop.
        _ = DisposeNativeAsync();
    }

    private async Task DisposeNativeAsync()
    {
        try
        {
            // ConfigureAwait(false) lets teardown continue off the dispatcher. The player is
            // disposed before its media and LibVLC.
            await StopNativeAsync().ConfigureAwait(false);
            MediaPlayer.Dispose();
            _media?.Dispose();
            _libVlc.Dispose();
        }
        catch (Exception)
        {
            // Window close may dispose the generation player before its initial
            // native Open/Stop completes. Preserve LibVLC teardown semantics.
        }
    }
}
