/*
 * Wraps a media player view model and its video view in a WPF control that opens a source, plays,
 * pauses, switches to fullscreen and repeatedly forces the video area to repaint. The view model
 * is created asynchronously when PlayerVideoView loads. After the control unloads it is released
 * at idle priority unless the control is fullscreen, and its current time is saved so a later load
 * reopens there. Open, Play and Pause record the wanted start position and play state in fields
 * that OpenCurrentSource reads once the view is loaded. Two counters act as cancellation tokens:
 * _initializationVersion discards stale player creation and _refreshVersion discards stale repaint
 * sequences.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace NorbeTo.UserControls.Player;

public partial class VlcPlayerControl : UserControl, IDisposable
{
    /// <summary>
    /// Each control takes a distinct id from this shared counter, incremented atomically so two
    /// constructions on different threads cannot get the same value.
    /// </summary>
    private static int _nextInstanceId;
    private readonly int _instanceId = Interlocked.Increment(ref _nextInstanceId);
    /// <summary>
    /// Bumped by each ScheduleSurfaceRefresh call, by Unloaded and by Dispose; a pending refresh
    /// sequence goes on only while its captured version still equals this value, so only the newest
    /// sequence runs to its end.
    /// </summary>
    private int _refreshVersion;
    /// <summary>
    /// Bumped at the start of each player creation and by ReleasePlayer; a CreateAsync result whose
    /// captured version no longer matches is disposed instead of installed.
    /// </summary>
    private int _initializationVersion;
    /// <summary>
    /// True while CreateAsync is being awaited, so a second Loaded event in that window does not
    /// start a second creation.
    /// </summary>
    private bool _isInitializing;
    /// <summary>
    /// True from the moment MediaPlayer is assigned until ReleasePlayer; while false, source
    /// changes are deferred rather than opened.
    /// </summary>
    private bool _isVideoViewLoaded;
    private Window? _fullscreenWindow;
    /// <summary>
    /// Start position in seconds for the next open; it is also what PositionSeconds reports while
    /// no view model exists.
    /// </summary>
    private double _initialPosition;
    /// <summary>
    /// Null means no explicit request since the last source change, in which case AutoPlay decides.
    /// </summary>
    private bool? _requestedPlayback;
    private bool _disposed;
    /// <summary>
    /// Set only around Open's SetCurrentValue, so OnSourceChanged keeps the position and play
    /// request that Open has just stored instead of resetting them.
    /// </summary>
    private bool _openingExplicitSource;

    public static readonly DependencyProperty SourceProperty =
        DependencyProperty.Register(
            nameof(Source),
            typeof(string),
            typeof(VlcPlayerControl),
            new PropertyMetadata(null, OnSourceChanged));

    public static readonly DependencyProperty IsFullscreenProperty =
        DependencyProperty.Register(
            nameof(IsFullscreen),
            typeof(bool),
            typeof(VlcPlayerControl),
            new PropertyMetadata(false));

    public static readonly DependencyProperty PlayerBackgroundProperty =
        DependencyProperty.Register(
            nameof(PlayerBackground),
            typeof(Brush),
            typeof(VlcPlayerControl),
            new PropertyMetadata(new SolidColorBrush(Color.FromRgb(33, 33, 33))));

    /// <summary>
    /// Mirrored from the view model through SetCurrentValue and reset to null on every source
    /// change.
    /// </summary>
    public static readonly DependencyProperty DurationSecondsProperty =
        DependencyProperty.Register(
            nameof(DurationSeconds),
            typeof(double?),
            typeof(VlcPlayerControl),
            new PropertyMetadata((PropertyChangedCallback?)null));

    public static readonly DependencyProperty AutoPlayProperty =
        DependencyProperty.Register(
            nameof(AutoPlay),
            typeof(bool),
            typeof(VlcPlayerControl),
            new PropertyMetadata(true));

    public static readonly DependencyProperty ShowControlsProperty =
        DependencyProperty.Register(
            nameof(ShowControls),
            typeof(bool),
            typeof(VlcPlayerControl),
            new PropertyMetadata(true));

    /// <summary>
    /// Forwards changes to an existing view model; with none, the value still takes effect because
    /// OpenCurrentSource passes PlaybackRate to each Open.
    /// </summary>
    public static readonly DependencyProperty PlaybackRateProperty =
        DependencyProperty.Register(
            nameof(PlaybackRate),
            typeof(double),
            typeof(VlcPlayerControl),
            new PropertyMetadata(1.0, (d, e) => ((VlcPlayerControl)d).PlayerViewModel?.SetRate((double)e.NewValue)));

    /// <summary>
    /// Forwards changes to an existing view model; PlayerVideoView_Loaded also reapplies the
    /// current value once a player is attached.
    /// </summary>
    public static readonly DependencyProperty IsMutedProperty =
        DependencyProperty.Register(
            nameof(IsMuted),
            typeof(bool),
            typeof(VlcPlayerControl),
            new PropertyMetadata(false, (d, e) => ((VlcPlayerControl)d).PlayerViewModel?.SetMuted((bool)e.NewValue)));

    /// <summary>
    /// Null until PlayerVideoView_Loaded creates a player, and null again after ReleasePlayer.
    /// </summary>
    public static readonly DependencyProperty PlayerViewModelProperty =
        DependencyProperty.Register(nameof(PlayerViewModel), typeof(VlcPlayerViewModel), typeof(VlcPlayerControl));

    /// <summary>
    /// The validate callback rejects Visual and ContentElement values, because the same content is
    /// bound into two presenters and an element can have only one parent; overlays must be data
    /// objects shown through OverlayContentTemplate.
    /// </summary>
    public static readonly DependencyProperty OverlayContentProperty =
        DependencyProperty.Register(
            nameof(OverlayContent),
            typeof(object),
            typeof(VlcPlayerControl),
            new PropertyMetadata((PropertyChangedCallback?)null),
            value => value is not Visual && value is not ContentElement);

    public static readonly DependencyProperty OverlayContentTemplateProperty =
        DependencyProperty.Register(
            nameof(OverlayContentTemplate),
            typeof(DataTemplate),
            typeof(VlcPlayerControl));

    public VlcPlayerControl()
    {
        LogInfo(
            "Constructor begin. ThreadId={ThreadId}",
            Environment.CurrentManagedThreadId);

        InitializeComponent();

        // This presenter becomes PlayerVideoView's content, while OverlayFallback is a second
        // presenter; both are bound to the same overlay content and template.
        var overlayPresenter = new ContentPresenter
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };

        foreach (var presenter in new[] { overlayPresenter, OverlayFallback })
        {
            presenter.SetBinding(
                ContentPresenter.ContentProperty,
                new Binding(nameof(OverlayContent))
                {
                    Source = this
                });
            presenter.SetBinding(
                ContentPresenter.ContentTemplateProperty,
                new Binding(nameof(OverlayContentTemplate))
                {
                    Source = this
                });
        }

        // The overlay inside the video view follows PlayerVideoView.IsVisible; the converter maps
        // false to Collapsed, so hiding the view also removes the overlay from layout.
        overlayPresenter.SetBinding(
            VisibilityProperty,
            new Binding(nameof(PlayerVideoView.IsVisible))
            {
                Source = PlayerVideoView,
                Converter = new BooleanToVisibilityConverter()
            });

        PlayerVideoView.Content = overlayPresenter;

        Loaded += VlcPlayerControl_Loaded;
        Unloaded += VlcPlayerControl_Unloaded;
        IsVisibleChanged += VlcPlayerControl_IsVisibleChanged;
        SizeChanged += VlcPlayerControl_SizeChanged;

        LogInfo("Constructor end.");
    }

    public string? Source
    {
        get => (string?)GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    public bool IsFullscreen
    {
        get => (bool)GetValue(IsFullscreenProperty);
        set => SetValue(IsFullscreenProperty, value);
    }

    public Brush PlayerBackground
    {
        get => (Brush)GetValue(PlayerBackgroundProperty);
        set => SetValue(PlayerBackgroundProperty, value);
    }

    public double? DurationSeconds
    {
        get => (double?)GetValue(DurationSecondsProperty);
        set => SetValue(DurationSecondsProperty, value);
    }

    public bool IsMuted
    {
        get => (bool)GetValue(IsMutedProperty);
        set => SetValue(IsMutedProperty, value);
    }

    public bool AutoPlay
    {
        get => (bool)GetValue(AutoPlayProperty);
        set => SetValue(AutoPlayProperty, value);
    }

    public bool ShowControls
    {
        get => (bool)GetValue(ShowControlsProperty);
        set => SetValue(ShowControlsProperty, value);
    }

    public object? OverlayContent
    {
        get => GetValue(OverlayContentProperty);
        set => SetValue(OverlayContentProperty, value);
    }

    public DataTemplate? OverlayContentTemplate
    {
        get => (DataTemplate?)GetValue(OverlayContentTemplateProperty);
        set => SetValue(OverlayContentTemplateProperty, value);
    }

    public double PlaybackRate
    {
        get => (double)GetValue(PlaybackRateProperty);
        set => SetValue(PlaybackRateProperty, value);
    }

    public VlcPlayerViewModel? PlayerViewModel
    {
        get => (VlcPlayerViewModel?)GetValue(PlayerViewModelProperty);
        private set => SetValue(PlayerViewModelProperty, value);
    }

    /// <summary>
    /// Falls back to _initialPosition when there is no player, so after ReleasePlayer this still
    /// reports the saved position.
    /// </summary>
    public double PositionSeconds => PlayerViewModel?.CurrentTimeSeconds ?? _initialPosition;
    public double EstimatedPositionSeconds => PlayerViewModel?.EstimatedPositionSeconds ?? _initialPosition;
    /// <summary>
    /// Both report false while no view model exists.
    /// </summary>
    public bool IsPlaying => PlayerViewModel?.IsPlaying == true;
    public bool IsReady => PlayerViewModel?.IsReady == true;

    public event EventHandler? PositionChanged;
    public event EventHandler? PlaybackEnded;
    public event EventHandler? PlaybackFailed;

    /// <summary>
    /// Negative positions are clamped, so Open(src, -5) starts at 0. The comparison ignores case,
    /// so a source that differs only in letter case reopens the current Source instead of changing
    /// it.
    /// </summary>
    public void Open(string source, double position = 0, bool play = false)
    {
        _initialPosition = Math.Max(0, position);
        _requestedPlayback = play;

        if (!string.Equals(Source, source, StringComparison.OrdinalIgnoreCase))
        {
            // The flag is cleared in finally so an exception from the change callback cannot leave
            // later source changes keeping stale position and play requests.
            _openingExplicitSource = true;
            try
            {
                // SetCurrentValue changes the value without removing a binding on Source, and
                // OnSourceChanged does the opening.
                SetCurrentValue(SourceProperty, source);
            }
            finally
            {
                _openingExplicitSource = false;
            }
        }
        else if (_isVideoViewLoaded)
        {
            // With the same source and the view not yet loaded nothing opens here;
            // PlayerVideoView_Loaded later uses the stored position and play request.
            OpenCurrentSource();
        }
    }

    public void Pause()
    {
        // The request is stored even with no player, so a later open starts paused.
        _requestedPlayback = false;
        PlayerViewModel?.Pause();
    }

    public void Play()
    {
        // The request is stored even with no player, so a later open starts playing.
        _requestedPlayback = true;
        PlayerViewModel?.PlayLoadedMedia();
    }

    public void Clear()
    {
        // Setting null goes through OnSourceChanged, which clears the view model and the saved
        // position.
        SetCurrentValue(SourceProperty, null);
    }

    private void OpenCurrentSource()
    {
        // Without a player or with a blank Source nothing happens; the open is retried from
        // PlayerVideoView_Loaded or from the next source change.
        if (PlayerViewModel == null || string.IsNullOrWhiteSpace(Source))
        {
            return;
        }

        try
        {
            PlayerViewModel.Open(
                Source!,
                _initialPosition,
                PlaybackRate,
                _requestedPlayback ?? AutoPlay);
        }
        catch (Exception ex)
        {
            // An exception from Open is shown through ErrorMessage and reported as PlaybackFailed
            // instead of reaching the caller.
            PlayerViewModel.ErrorMessage = ex.Message;
            PlaybackFailed?.Invoke(this, EventArgs.Empty);
        }
    }

    private void OnPlaybackEnded(object? sender, EventArgs e)
    {
        // Re-raises the view model's event with this control as sender.
        PlaybackEnded?.Invoke(this, e);
    }

    private async void PlayerVideoView_Loaded(object sender, RoutedEventArgs e)
    {
        // Returns early after Dispose or in the designer, so no native player is created there.
        if (_disposed || DesignerProperties.GetIsInDesignMode(this))
        {
            return;
        }

        LogInfo(
            "PlayerVideoView_Loaded begin. AlreadyLoaded={AlreadyLoaded} Source={Source}",
            _isVideoViewLoaded,
            SafeSource(Source));

        // Moving RootBorder into or out of the fullscreen window unloads and reloads
        // PlayerVideoView; this guard keeps the existing player instead of creating another.
        if (_isVideoViewLoaded || _isInitializing)
        {
            LogInfo("PlayerVideoView_Loaded ignored because VideoView is already loaded.");
            return;
        }

        // The captured version lets the code after the await detect that ReleasePlayer or a newer
        // attempt ran meanwhile.
        var version = ++_initializationVersion;
        _isInitializing = true;
        var sw = System.Diagnostics.Stopwatch.StartNew();

        if (PlayerViewModel == null)
        {
            try
            {
                var viewModel = await VlcPlayerViewModel.CreateAsync();
                // While awaiting, the control may have been disposed, released or unloaded; the
                // fresh view model is then disposed here so it is not left running.
                if (_disposed || version != _initializationVersion || !IsLoaded)
                {
                    viewModel.Dispose();
                    return;
                }

                // Clears error text left by an earlier failed attempt.
                PlayerError.SetCurrentValue(TextBlock.TextProperty, null);
                PlayerViewModel = viewModel;
            }
            catch (Exception ex)
            {
                // A failure from a superseded attempt is dropped without raising PlaybackFailed.
                if (_disposed || version != _initializationVersion || !IsLoaded)
                {
                    return;
                }

                LogInfo("Player initialization failed. Error={Error}", ex);
                PlayerError.SetCurrentValue(TextBlock.TextProperty, ex.Message);
                PlaybackFailed?.Invoke(this, EventArgs.Empty);
                return;
            }
            finally
            {
                // Runs on every exit, early returns included, but clears the flag only if no newer
                // attempt or release has taken over.
                if (version == _initializationVersion)
                {
                    _isInitializing = false;
                }
            }

            // Handlers are attached only in the branch that created the view model, so they are
            // added once per view model and removed in ReleasePlayer.
            PlayerViewModel.PropertyChanged += PlayerViewModel_PropertyChanged;
            PlayerViewModel.PlaybackEnded += OnPlaybackEnded;
        }

        // Clears the flag for the path where a view model already existed and the creation branch
        // was skipped.
        _isInitializing = false;

        _isVideoViewLoaded = true;
        // Once the native player is attached, source changes open at once instead of being
        // deferred.
        PlayerVideoView.MediaPlayer = PlayerViewModel.MediaPlayer;
        PlayerViewModel.SetMuted(IsMuted);

        LogInfo(
            "PlayerVideoView_Loaded MediaPlayer assigned after {ElapsedMs} ms.",
            sw.ElapsedMilliseconds);

        ScheduleSurfaceRefresh();

        // With no source yet, a later Source set opens it through OnSourceChanged.
        if (string.IsNullOrWhiteSpace(Source))
        {
            return;
        }

        LogInfo("PlayerVideoView_Loaded loading initial source. Source={Source}", SafeSource(Source));

        OpenCurrentSource();
        // Scheduling again supersedes the refresh started above, so the repaint sequence restarts
        // after the media has been opened.
        ScheduleSurfaceRefresh();

        LogInfo(
            "PlayerVideoView_Loaded end after {ElapsedMs} ms.",
            sw.ElapsedMilliseconds);
    }

    private void VlcPlayerControl_Loaded(object sender, RoutedEventArgs e)
    {
        LogInfo(
            "Control Loaded. IsVisible={IsVisible} ActualWidth={ActualWidth} ActualHeight={ActualHeight}",
            IsVisible,
            ActualWidth,
            ActualHeight);

        // The video surface may need repainting after being placed in a window, even when no
        // source is open.
        ScheduleSurfaceRefresh();
    }

    private void VlcPlayerControl_Unloaded(object sender, RoutedEventArgs e)
    {
        LogInfo("Control Unloaded. RefreshVersion={RefreshVersion}", _refreshVersion);
        // Cancels any refresh sequence that is still pending.
        _refreshVersion++;

        Dispatcher.BeginInvoke(
            new Action(() =>
            {
                // Release waits until ContextIdle and is skipped if the control has been loaded
                // again by then or is in fullscreen, so moving it between parents keeps the player
                // alive.
                if (!IsLoaded && !IsFullscreen)
                {
                    ReleasePlayer();
                }
            }),
            System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    private void VlcPlayerControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        LogInfo("IsVisibleChanged. Old={OldValue} New={NewValue}", e.OldValue, e.NewValue);

        if (!IsVisible)
        {
            // Pause also stores a paused request, so becoming visible again does not resume
            // playback by itself.
            Pause();
        }
        else
        {
            ScheduleSurfaceRefresh();
        }
    }

    private void VlcPlayerControl_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        LogInfo(
            "Control SizeChanged. NewWidth={Width} NewHeight={Height}",
            e.NewSize.Width,
            e.NewSize.Height);

        UpdateVideoSurfaceLayout();
        ScheduleSurfaceRefresh();
    }

    private void VideoHost_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        LogInfo(
            "VideoHost SizeChanged. NewWidth={Width} NewHeight={Height}",
            e.NewSize.Width,
            e.NewSize.Height);

        UpdateVideoSurfaceLayout();
        ScheduleSurfaceRefresh();
    }

    private void PlayerViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (PlayerViewModel == null)
        {
            return;
        }

        // These first two checks are independent; a single notification can raise both events.
        if (e.PropertyName == nameof(VlcPlayerViewModel.CurrentTimeSeconds))
        {
            PositionChanged?.Invoke(this, EventArgs.Empty);
        }

        // Only a non-null message counts as a failure, so clearing ErrorMessage raises nothing.
        if (e.PropertyName == nameof(VlcPlayerViewModel.ErrorMessage) && PlayerViewModel.ErrorMessage != null)
        {
            PlaybackFailed?.Invoke(this, EventArgs.Empty);
        }

        if (e.PropertyName == nameof(VlcPlayerViewModel.DurationSeconds))
        {
            SetCurrentValue(DurationSecondsProperty, PlayerViewModel.DurationSeconds);
        }
        else if (e.PropertyName == nameof(VlcPlayerViewModel.VideoAspectRatio))
        {
            LogInfo(
                "VM property changed. Property={PropertyName} AspectRatio={AspectRatio}",
                e.PropertyName,
                PlayerViewModel.VideoAspectRatio);

            UpdateVideoSurfaceLayout();
            ScheduleSurfaceRefresh();
        }
        else if (e.PropertyName == nameof(VlcPlayerViewModel.IsVideoSurfaceVisible))
        {
            LogInfo(
                "VM property changed. Property={PropertyName} IsVideoSurfaceVisible={IsVideoSurfaceVisible}",
                e.PropertyName,
                PlayerViewModel.IsVideoSurfaceVisible);

            // Hidden rather than Collapsed keeps the view's layout slot, and hiding it also
            // collapses the overlay presenter bound to its IsVisible; the mask takes its place.
            PlayerVideoView.Visibility = PlayerViewModel.IsVideoSurfaceVisible
                ? Visibility.Visible
                : Visibility.Hidden;
            VideoSurfaceMask.Visibility = PlayerViewModel.IsVideoSurfaceVisible
                ? Visibility.Hidden
                : Visibility.Visible;
            ScheduleSurfaceRefresh();
        }
    }

    /// <summary>
    /// Marks VideoSurfaceLayout dirty so measure and arrange run again on the next layout pass,
    /// even when its own inputs have not changed.
    /// </summary>
    private void UpdateVideoSurfaceLayout()
    {
        VideoSurfaceLayout.InvalidateMeasure();
        VideoSurfaceLayout.InvalidateArrange();
    }

    private void BtnFull_Click(object sender, RoutedEventArgs e)
    {
        LogInfo("BtnFull_Click. IsFullscreen={IsFullscreen}", IsFullscreen);

        if (IsFullscreen)
        {
            CloseFullscreen();
        }
        else
        {
            OpenFullscreen();
        }
    }

    private void OpenFullscreen()
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        LogInfo("OpenFullscreen begin.");

        // RootBorder must leave this control before it can become the window's content, because an
        // element can have only one parent.
        Content = null;

        // An owned window stays above its owner; with no style and maximized state it covers the
        // screen.
        _fullscreenWindow = new Window
        {
            WindowStyle = WindowStyle.None,
            WindowState = WindowState.Maximized,
            ResizeMode = ResizeMode.NoResize,
            Background = Brushes.Black,
            Content = RootBorder,
            Owner = Window.GetWindow(this)
        };

        _fullscreenWindow.KeyDown += FullscreenWindow_KeyDown;
        _fullscreenWindow.Closed += FullscreenWindow_Closed;

        // Set before Show, so an Unloaded handler queued meanwhile sees fullscreen and keeps the
        // player.
        IsFullscreen = true;

        _fullscreenWindow.Show();
        _fullscreenWindow.Activate();
        // The window takes keyboard focus so Escape reaches FullscreenWindow_KeyDown.
        _fullscreenWindow.Focus();
        Keyboard.Focus(_fullscreenWindow);

        ScheduleVideoSurfaceLayoutRefresh();
        ScheduleSurfaceRefresh();

        LogInfo(
            "OpenFullscreen end after {ElapsedMs} ms.",
            sw.ElapsedMilliseconds);
    }

    private void CloseFullscreen()
    {
        LogInfo("CloseFullscreen requested. HasWindow={HasWindow}", _fullscreenWindow != null);

        // Cleanup happens in FullscreenWindow_Closed, so closing the window any other way restores
        // the control the same way.
        if (_fullscreenWindow == null)
        {
            return;
        }

        _fullscreenWindow.Close();
    }

    private void FullscreenWindow_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        LogInfo("FullscreenWindow_KeyDown Escape.");
        CloseFullscreen();
    }

    private void FullscreenWindow_Closed(object? sender, EventArgs e)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        LogInfo("FullscreenWindow_Closed begin.");

        if (_fullscreenWindow != null)
        {
            _fullscreenWindow.KeyDown -= FullscreenWindow_KeyDown;
            _fullscreenWindow.Closed -= FullscreenWindow_Closed;
            // Emptying the window's content frees RootBorder so it can be reattached to the
            // control on the next line.
            _fullscreenWindow.Content = null;
            _fullscreenWindow = null;
        }

        Content = RootBorder;
        IsFullscreen = false;

        // RootBorder has just changed windows, so layout and repaint are requested for its new
        // host.
        ScheduleVideoSurfaceLayoutRefresh();
        ScheduleSurfaceRefresh();

        LogInfo(
            "FullscreenWindow_Closed end after {ElapsedMs} ms.",
            sw.ElapsedMilliseconds);
    }
    /// <summary>
    /// Runs the layout update twice: once at Render priority and again at ContextIdle, after
    /// pending layout and render work at higher priority has finished.
    /// </summary>
    private async void ScheduleVideoSurfaceLayoutRefresh()
    {
        LogInfo("ScheduleVideoSurfaceLayoutRefresh begin.");

        await Dispatcher.InvokeAsync(
            UpdateVideoSurfaceLayout,
            System.Windows.Threading.DispatcherPriority.Render);

        await Dispatcher.InvokeAsync(
            UpdateVideoSurfaceLayout,
            System.Windows.Threading.DispatcherPriority.ContextIdle);

        LogInfo("ScheduleVideoSurfaceLayoutRefresh end.");
    }
    /// <summary>
    /// Repaints up to three times: once at ContextIdle, about 80 ms later, and about 180 ms after
    /// that. The first repaint is unconditional, and each later one runs only if IsRefreshValid
    /// still holds. Calling this again, or Unloaded or Dispose, bumps _refreshVersion and ends
    /// older sequences at their next check. Awaits resume on the UI thread because they start from
    /// a dispatcher context.
    /// </summary>
    private async void ScheduleSurfaceRefresh()
    {
        var version = ++_refreshVersion;
        LogInfo("ScheduleSurfaceRefresh begin. Version={Version}", version);

        await Dispatcher.InvokeAsync(
            RefreshPlayerSurface,
            System.Windows.Threading.DispatcherPriority.ContextIdle);

        if (!IsRefreshValid(version))
        {
            LogInfo(
                "ScheduleSurfaceRefresh canceled after initial refresh. Version={Version} CurrentVersion={CurrentVersion}",
                version,
                _refreshVersion);
            return;
        }

        await System.Threading.Tasks.Task.Delay(80);

        if (!IsRefreshValid(version))
        {
            LogInfo(
                "ScheduleSurfaceRefresh canceled after 80ms. Version={Version} CurrentVersion={CurrentVersion}",
                version,
                _refreshVersion);
            return;
        }

        RefreshPlayerSurface();

        await System.Threading.Tasks.Task.Delay(180);

        if (!IsRefreshValid(version))
        {
            LogInfo(
                "ScheduleSurfaceRefresh canceled after 180ms. Version={Version} CurrentVersion={CurrentVersion}",
                version,
                _refreshVersion);
            return;
        }

        RefreshPlayerSurface();

        LogInfo("ScheduleSurfaceRefresh end. Version={Version}", version);
    }

    private bool IsRefreshValid(int version)
    {
        // Fails once the control is unloaded, RootBorder is hidden or detached from every window,
        // or a newer refresh or cancellation has bumped the version.
        return IsLoaded &&
               RootBorder.IsVisible &&
               Window.GetWindow(RootBorder) != null &&
               version == _refreshVersion;
    }

    private void RefreshPlayerSurface()
    {
        if (!IsLoaded)
        {
            LogInfo("RefreshPlayerSurface skipped because control is not loaded.");
            return;
        }

        // Layout is invalidated even when RootBorder is hidden; repainting happens only when it is
        // visible.
        UpdateVideoSurfaceLayout();

        if (!RootBorder.IsVisible)
        {
            return;
        }

        RootBorder.InvalidateVisual();
        RedrawPlayerArea();
    }

    private void RedrawPlayerArea()
    {
        var window = Window.GetWindow(RootBorder);
        if (window == null)
        {
            LogInfo("RedrawPlayerArea skipped because window is null.");
            return;
        }

        // The handle is zero until the window's native window has been created, for example before
        // it is first shown.
        IntPtr handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero)
        {
            LogInfo("RedrawPlayerArea skipped because window handle is zero.");
            return;
        }

        // A zero-sized border has no area to repaint.
        if (RootBorder.ActualWidth <= 0 || RootBorder.ActualHeight <= 0)
        {
            LogInfo(
                "RedrawPlayerArea skipped because RootBorder size is invalid. Width={Width} Height={Height}",
                RootBorder.ActualWidth,
                RootBorder.ActualHeight);
            return;
        }

        // PointToScreen yields screen device pixels, which the native calls below expect.
        var topLeft = RootBorder.PointToScreen(new Point(0, 0));
        var bottomRight = RootBorder.PointToScreen(
            new Point(RootBorder.ActualWidth, RootBorder.ActualHeight));

        // Rounds outward so partly covered pixels are included: a top-left of (10.4, 20.7) becomes
        // (10, 20) and a bottom-right of (250.6, 180.2) becomes (251, 181).
        var leftTopPoint = new NativePoint
        {
            X = (int)Math.Floor(topLeft.X),
            Y = (int)Math.Floor(topLeft.Y)
        };
        var rightBottomPoint = new NativePoint
        {
            X = (int)Math.Ceiling(bottomRight.X),
            Y = (int)Math.Ceiling(bottomRight.Y)
        };

        // RedrawWindow takes client coordinates of the window, so both corners are converted from
        // screen coordinates.
        ScreenToClient(handle, ref leftTopPoint);
        ScreenToClient(handle, ref rightBottomPoint);

        var rect = new NativeRect
        {
            LeftTop = leftTopPoint,
            RightBottom = rightBottomPoint
        };

        // Invalidates just that rectangle of the top-level window, without erasing the background
        // and without touching child windows.
        RedrawWindow(
            handle,
            ref rect,
            IntPtr.Zero,
            RedrawWindowFlags.Invalidate |
            RedrawWindowFlags.NoErase |
            RedrawWindowFlags.NoChildren);

        LogInfo(
            "RedrawPlayerArea requested. Rect=({Left},{Top},{Right},{Bottom}) Window={Window}",
            rect.Left,
            rect.Top,
            rect.Right,
            rect.Bottom,
            window.GetType().Name);
    }

    private static void OnSourceChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        var control = (VlcPlayerControl)dependencyObject;

        // Only a change from outside Open resets the start position and play request; Open has
        // already stored its own values.
        if (!control._openingExplicitSource)
        {
            control._initialPosition = 0;
            control._requestedPlayback = null;
        }
        // Duration belongs to the old source and is cleared until the view model reports a new
        // one.
        control.SetCurrentValue(DurationSecondsProperty, null);

        control.LogInfo(
            "OnSourceChanged. Old={OldSource} New={NewSource} IsVideoViewLoaded={IsVideoViewLoaded}",
            SafeSource(e.OldValue as string),
            SafeSource(e.NewValue as string),
            control._isVideoViewLoaded);

        if (e.NewValue is not string source || string.IsNullOrWhiteSpace(source))
        {
            control.PlayerViewModel?.Clear();
            // Runs after the check above, so even Open with a blank source leaves the position at
            // 0.
            control._initialPosition = 0;
            return;
        }

        // For example, Open("b.mp4", 30, true) before PlayerVideoView loads stops here;
        // PlayerVideoView_Loaded later opens b.mp4 at 30 seconds and plays.
        if (!control._isVideoViewLoaded)
        {
            control.LogInfo("OnSourceChanged deferred because VideoView is not loaded.");
            return;
        }

        var sw = System.Diagnostics.Stopwatch.StartNew();
        control.OpenCurrentSource();
        control.ScheduleSurfaceRefresh();

        control.LogInfo(
            "OnSourceChanged end after {ElapsedMs} ms.",
            sw.ElapsedMilliseconds);
    }

    private void ReleasePlayer()
    {
        // Bumping the version makes any CreateAsync still being awaited dispose its result instead
        // of installing it.
        _initializationVersion++;
        _isInitializing = false;
        _isVideoViewLoaded = false;

        if (PlayerViewModel == null)
        {
            return;
        }

        // Saves the current time and a paused request, so a later load of PlayerVideoView reopens
        // the same source at the same point without playing.
        _initialPosition = PlayerViewModel.CurrentTimeSeconds;
        _requestedPlayback = false;

        PlayerViewModel.PropertyChanged -= PlayerViewModel_PropertyChanged;
        PlayerViewModel.PlaybackEnded -= OnPlaybackEnded;
        // The native player is detached from the view before the view model that owns it is
        // disposed, and the mask covers the empty surface.
        PlayerVideoView.MediaPlayer = null;
        PlayerVideoView.Visibility = Visibility.Hidden;
        VideoSurfaceMask.Visibility = Visibility.Visible;
        PlayerViewModel.Dispose();
        PlayerViewModel = null;
    }

    public void Dispose()
    {
        // Repeated calls return here.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // The fullscreen Closed handler reattaches RootBorder and schedules a refresh; the version
        // bump after it cancels that refresh before the player is released.
        CloseFullscreen();
        _refreshVersion++;
        ReleasePlayer();
    }

    private void LogInfo(string messageTemplate, params object?[] propertyValues)
    {
    }

    /// <summary>
    /// Replaces placeholders in order, one per value: each pass finds the first '{' and the next
    /// '}' and swaps that span for the value's text, or "&lt;null&gt;" for null. "A={X} B={Y}" with
    /// 1 and null gives "A=1 B=&lt;null&gt;". Values beyond the placeholders are ignored, and
    /// placeholders beyond the values remain as written.
    /// </summary>
    private static string FormatLogMessage(string messageTemplate, object?[] propertyValues)
    {
        var formatted = messageTemplate;

        foreach (var value in propertyValues)
        {
            var start = formatted.IndexOf('{');
            if (start < 0)
            {
                break;
            }

            var end = formatted.IndexOf('}', start + 1);
            if (end < 0)
            {
                break;
            }

            var replacement = value?.ToString() ?? "<null>";
            formatted = formatted.Remove(start, end - start + 1).Insert(start, replacement);
        }

        return formatted;
    }

    private static string SafeSource(string? source)
    {
        try
        {
            // Only the file name is kept; a blank source gives "<empty>" and any exception from
            // GetFileName gives "<unavailable>".
            return string.IsNullOrWhiteSpace(source)
                ? "<empty>"
                : System.IO.Path.GetFileName(source);
        }
        catch
        {
            return "<unavailable>";
        }
    }

    /// <summary>
    /// Sequential layout matches the native RECT field order left, top, right, bottom; LeftTop and
    /// RightBottom read and write those fields as point pairs.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public NativePoint LeftTop
        {
            get => new()
            {
                X = Left,
                Y = Top
            };
            set
            {
                Left = value.X;
                Top = value.Y;
            }
        }

        public NativePoint RightBottom
        {
            get => new()
            {
                X = Right,
                Y = Bottom
            };
            set
            {
                Right = value.X;
                Bottom = value.Y;
            }
        }
    }

    /// <summary>
    /// Matches the native POINT layout used by ScreenToClient.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Flag values from the native RedrawWindow API, combined with bitwise or.
    /// </summary>
    [Flags]
    private enum RedrawWindowFlags : uint
    {
        Invalidate = 0x0001,
        NoErase = 0x0020,
        NoChildren = 0x0040
    }

    /// <summary>
    /// Invalidates the given rectangle of hWnd; the region handle is passed as zero so the
    /// rectangle is used.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool RedrawWindow(
        IntPtr hWnd,
        ref NativeRect lprcUpdate,
        IntPtr hrgnUpdate,
        RedrawWindowFlags flags);

    /// <summary>
    /// Converts the point in place from screen to client coordinates of hWnd.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool ScreenToClient(IntPtr hWnd, ref NativePoint lpPoint);
}
