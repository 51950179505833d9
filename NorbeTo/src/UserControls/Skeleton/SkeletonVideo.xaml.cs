/*
 * Shows a video preview for an inference workflow item: it plays while the pointer is over it and
 * can be moved into a borderless, maximized window. On mouse enter, the item's OutputFileUrl goes
 * through the app's IFileResolver, and the resulting local path becomes the MediaElement source.
 * MediaOpened then plays or pauses depending on _pendingPlay, which mouse leave clears. Each
 * resolve gets a fresh CancellationTokenSource and version number, and both are checked before the
 * source is set, so a superseded result is dropped. Fullscreen takes VideoGrid out of its panel
 * and puts it into a new window. On either exit path, the grid returns to its recorded index, row,
 * column, margin and alignment.
 */
using NorbeTo.Core.Services.Abstractions;
using NorbeTo.Domain;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace NorbeTo.UserControls.Skeleton
{
    public partial class SkeletonVideo : UserControl
    {
        /// <summary>
        /// Assigning a new Item cancels any resolve and resets every playback flag and the source
        /// through OnItemChanged.
        /// </summary>
        public static readonly DependencyProperty ItemProperty =
            DependencyProperty.Register(nameof(Item), typeof(Core.ImageGeneration.Dto.InferenceWorkflowItem), typeof(SkeletonVideo),
                new PropertyMetadata(null, OnItemChanged));

        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.Register(nameof(CornerRadius), typeof(CornerRadius), typeof(SkeletonVideo),
                new PropertyMetadata(new CornerRadius(4)));

        public static readonly DependencyProperty SkeletonBackgroundProperty =
            DependencyProperty.Register(nameof(SkeletonBackground), typeof(Brush), typeof(SkeletonVideo),
                new PropertyMetadata(new SolidColorBrush(Colors.DarkGray)));

        public static readonly DependencyProperty OpacityFromProperty =
            DependencyProperty.Register(nameof(OpacityFrom), typeof(double), typeof(SkeletonVideo), new PropertyMetadata(0.6));

        public static readonly DependencyProperty OpacityToProperty =
            DependencyProperty.Register(nameof(OpacityTo), typeof(double), typeof(SkeletonVideo), new PropertyMetadata(0.4));

        public static readonly DependencyProperty AnimationDurationProperty =
            DependencyProperty.Register(nameof(AnimationDuration), typeof(Duration), typeof(SkeletonVideo),
                new PropertyMetadata(new Duration(TimeSpan.FromSeconds(0.55))));

        public static readonly DependencyProperty StretchProperty =
            DependencyProperty.Register(nameof(Stretch), typeof(Stretch), typeof(SkeletonVideo),
                new PropertyMetadata(Stretch.UniformToFill));

        public static readonly DependencyProperty AutoPlayProperty =
            DependencyProperty.Register(nameof(AutoPlay), typeof(bool), typeof(SkeletonVideo), new PropertyMetadata(false));

        /// <summary>
        /// Defaults to muted, and each change is pushed straight to the MediaElement.
        /// </summary>
        public static readonly DependencyProperty IsMutedProperty =
            DependencyProperty.Register(nameof(IsMuted), typeof(bool), typeof(SkeletonVideo),
                new PropertyMetadata(true, OnIsMutedChanged));

        /// <summary>
        /// Set true by MediaOpened and false on item change, a new resolve or failure, so bindings
        /// can show the skeleton until a frame is available.
        /// </summary>
        public static readonly DependencyProperty IsMediaLoadedProperty =
            DependencyProperty.Register(nameof(IsMediaLoaded), typeof(bool), typeof(SkeletonVideo),
                new PropertyMetadata(false));

        public static readonly DependencyProperty IsPlayingProperty =
            DependencyProperty.Register(nameof(IsPlaying), typeof(bool), typeof(SkeletonVideo), new PropertyMetadata(false));

        public static readonly DependencyProperty SaveCommandProperty =
            DependencyProperty.Register(nameof(SaveCommand), typeof(ICommand), typeof(SkeletonVideo), new PropertyMetadata(null));

        public static readonly DependencyProperty UseCommandProperty =
            DependencyProperty.Register(nameof(UseCommand), typeof(ICommand), typeof(SkeletonVideo), new PropertyMetadata(null));

        /// <summary>
        /// Raised while a resolve runs or the MediaElement reports buffering, and cleared when
        /// media opens, fails or the pointer leaves.
        /// </summary>
        public static readonly DependencyProperty IsLoadingOrBufferingProperty =
            DependencyProperty.Register(nameof(IsLoadingOrBuffering), typeof(bool), typeof(SkeletonVideo),
                new PropertyMetadata(false));

        public static readonly DependencyProperty IsFullscreenProperty =
            DependencyProperty.Register(nameof(IsFullscreen), typeof(bool), typeof(SkeletonVideo),
                new PropertyMetadata(false));

        public bool IsFullscreen
        {
            get => (bool)GetValue(IsFullscreenProperty);
            set => SetValue(IsFullscreenProperty, value);
        }

        public Core.ImageGeneration.Dto.InferenceWorkflowItem? Item
        {
            get => (Core.ImageGeneration.Dto.InferenceWorkflowItem?)GetValue(ItemProperty);
            set => SetValue(ItemProperty, value);
        }

        public CornerRadius CornerRadius
        {
            get => (CornerRadius)GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);
        }

        public Brush SkeletonBackground
        {
            get => (Brush)GetValue(SkeletonBackgroundProperty);
            set => SetValue(SkeletonBackgroundProperty, value);
        }

        public double OpacityFrom
        {
            get => (double)GetValue(OpacityFromProperty);
            set => SetValue(OpacityFromProperty, value);
        }

        public double OpacityTo
        {
            get => (double)GetValue(OpacityToProperty);
            set => SetValue(OpacityToProperty, value);
        }

        public Duration AnimationDuration
        {
            get => (Duration)GetValue(AnimationDurationProperty);
            set => SetValue(AnimationDurationProperty, value);
        }

        public Stretch Stretch
        {
            get => (Stretch)GetValue(StretchProperty);
            set => SetValue(StretchProperty, value);
        }

        public bool AutoPlay
        {
            get => (bool)GetValue(AutoPlayProperty);
            set => SetValue(AutoPlayProperty, value);
        }

        public bool IsMuted
        {
            get => (bool)GetValue(IsMutedProperty);
            set => SetValue(IsMutedProperty, value);
        }

        public bool IsMediaLoaded
        {
            get => (bool)GetValue(IsMediaLoadedProperty);
            set => SetValue(IsMediaLoadedProperty, value);
        }

        public bool IsPlaying
        {
            get => (bool)GetValue(IsPlayingProperty);
            set => SetValue(IsPlayingProperty, value);
        }

        public bool IsLoadingOrBuffering
        {
            get => (bool)GetValue(IsLoadingOrBufferingProperty);
            set => SetValue(IsLoadingOrBufferingProperty, value);
        }

        public ICommand? SaveCommand
        {
            get => (ICommand?)GetValue(SaveCommandProperty);
            set => SetValue(SaveCommandProperty, value);
        }

        public ICommand? UseCommand
        {
            get => (ICommand?)GetValue(UseCommandProperty);
            set => SetValue(UseCommandProperty, value);
        }

        /// <summary>
        /// True while playback is wanted (the pointer is over the video, or fullscreen was
        /// entered). MediaOpened and MediaEnded read it to decide between play and pause.
        /// </summary>
        private bool _pendingPlay;
        /// <summary>
        /// URL whose source is loaded or being loaded, compared with the current Item URL so a
        /// reopened hover can resume without resolving again.
        /// </summary>
        private string? _currentUrl;
        /// <summary>
        /// Fullscreen forces Uniform, and this holds the value to put back afterwards.
        /// </summary>
        private Stretch _stretchBeforeFullscreen = Stretch.UniformToFill;

        // Fullscreen host
        private Window? _fsWindow;
        private Grid? _fsHost;
        /// <summary>
        /// Set by ExitFullscreen just before it closes the window, so the Closed handler does not
        /// restore a second time.
        /// </summary>
        private bool _closingByCode;

        // Phục hồi visuals
        private Panel? _videoOriginalParent;
        /// <summary>
        /// -1 means no placement is recorded, and SafeRestoreVisuals resets it to that after each
        /// restore.
        /// </summary>
        private int _videoOriginalIndex = -1;
        private int _videoOriginalGridRow, _videoOriginalGridColumn;
        private Thickness _videoOriginalMargin;
        private HorizontalAlignment _videoOriginalH;
        private VerticalAlignment _videoOriginalV;

        /// <summary>
        /// Owned by the latest EnsureLocalVideoSourceAsync call, and cancelled on unload, item
        /// change, mouse leave or the next resolve.
        /// </summary>
        private CancellationTokenSource? _resolveCts;
        /// <summary>
        /// Incremented per resolve; a call whose captured version no longer matches has been
        /// superseded and must not touch the source.
        /// </summary>
        private int _resolveVersion;

        public SkeletonVideo()
        {
            InitializeComponent();

            mediaElement.MediaOpened += MediaElement_MediaOpened;
            mediaElement.MediaEnded += MediaElement_MediaEnded;
            mediaElement.MediaFailed += MediaElement_MediaFailed;
            mediaElement.BufferingStarted += MediaElement_BufferingStarted;
            mediaElement.BufferingEnded += MediaElement_BufferingEnded;

            // OnIsMutedChanged fires only when the value changes, so the starting value is copied
            // here.
            mediaElement.IsMuted = IsMuted;
            Unloaded += (_, __) => CancelResolve();
        }

        private static void OnItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var c = (SkeletonVideo)d;
            // Stops any pending resolve first so its result cannot load a video for the previous
            // item.
            c.CancelResolve();
            c.IsMediaLoaded = false;
            c.IsPlaying = false;
            c.IsLoadingOrBuffering = false;
            c._pendingPlay = false;
            c._currentUrl = null;
            c.mediaElement.Stop();
            c.mediaElement.Source = null;
        }

        private static void OnIsMutedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((SkeletonVideo)d).mediaElement.IsMuted = (bool)e.NewValue;
        }

        /// <summary>
        /// Throws InvalidOperationException when no IFileResolver is registered in the app's
        /// service provider; callers on the hover path swallow it.
        /// </summary>
        private static IFileResolver GetFileResolver()
        {
            var app = (App)Application.Current;

            return app.Services.GetService(typeof(IFileResolver)) as IFileResolver
                   ?? throw new InvalidOperationException("FileResolver is not registered.");
        }

        /// <summary>
        /// The finally block clears the field even if Cancel or Dispose throws, so the next resolve
        /// always creates a new source.
        /// </summary>
        private void CancelResolve()
        {
            try
            {
                _resolveCts?.Cancel();
                _resolveCts?.Dispose();
            }
            finally
            {
                _resolveCts = null;
            }
        }

        private async Task<bool> EnsureLocalVideoSourceAsync(string url)
        {
            // A newer request always replaces an older one; the old token is cancelled before the
            // new one exists.
            CancelResolve();
             
            _resolveCts = new CancellationTokenSource();
            var ct = _resolveCts.Token;

            int version = Interlocked.Increment(ref _resolveVersion);

            IsLoadingOrBuffering = true;
            IsMediaLoaded = false;
            IsPlaying = false;

            try
            {
                var resolver = GetFileResolver();

                var resolved = await resolver.ResolveAsync(
                    url,
                    MediaKind.Video,
                    cancellationToken: ct);

                // Checked after the await because mouse leave, an item change or another hover may
                // have run while the resolver worked.
                if (ct.IsCancellationRequested || version != _resolveVersion)
                    return false;

                // An empty or missing local path counts as not ready, and the caller does not
                // start playback.
                if (resolved is null || string.IsNullOrWhiteSpace(resolved.LocalPath))
                    return false;

                // Checked again inside the dispatcher delegate because the state can change
                // between queuing it and running it.
                await Dispatcher.InvokeAsync(() =>
                {
                    if (ct.IsCancellationRequested || version != _resolveVersion)
                        return;

                    mediaElement.Source = new Uri(resolved.LocalPath, UriKind.Absolute);
                });

                // The loading flag stays set here and is cleared later by MediaOpened, MediaFailed
                // or mouse leave.
                return true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return false;
            }
            finally
            {
                if (ct.IsCancellationRequested || version != _resolveVersion)
                    IsLoadingOrBuffering = false;
            }
        }

        /// <summary>
        /// async void handler, so the try/catch around the resolve keeps resolver errors from
        /// reaching the dispatcher.
        /// </summary>
        private async void VideoGrid_MouseEnter(object sender, MouseEventArgs e)
        {
            // In fullscreen the pointer leaving or entering the grid must not stop playback;
            // ForcePlayInFullscreen drives it instead.
            if (IsFullscreen) return;
            var url = Item?.OutputFileUrl;
            if (string.IsNullOrWhiteSpace(url)) return;

            _pendingPlay = true;

            // Fast path: the same URL is already open, so it resumes at once without a new
            // resolve.
            if (IsMediaLoaded && _currentUrl == url && mediaElement.Source is not null)
            {
                mediaElement.IsMuted = IsMuted;
                mediaElement.Play();
                IsPlaying = true;
                return;
            }

            _currentUrl = url;

            mediaElement.IsMuted = IsMuted;
            // MediaElement only accepts Play, Pause and Stop calls when its loaded behaviour is
            // Manual.
            mediaElement.LoadedBehavior = MediaState.Manual;
            mediaElement.UnloadedBehavior = MediaState.Manual;

            bool ready;
            try { ready = await EnsureLocalVideoSourceAsync(url); }
            catch { return; }
            if (!ready)
                return;

            // Setting Position can throw before media is open, so failures are ignored.
            try { mediaElement.Position = TimeSpan.Zero; } catch { }

            // If media is not open yet, MediaOpened plays it, provided _pendingPlay is still true.
            mediaElement.Play();
        }

        private void VideoGrid_MouseLeave(object sender, MouseEventArgs e)
        {
            if (IsFullscreen) return;
            _pendingPlay = false;
            // Cancelling here means a resolve that finishes after the pointer has left cannot set
            // the source and start playing.
            CancelResolve();

            if (mediaElement.Source is not null)
            {
                mediaElement.Pause();

                // Rewinding leaves the first frame visible as the still preview.
                try { mediaElement.Position = TimeSpan.Zero; } catch { }
            }

            IsPlaying = false;
            IsLoadingOrBuffering = false;
        }

        /// <summary>
        /// The element may have opened after the pointer already left, so _pendingPlay decides
        /// whether it plays or stays paused on frame zero.
        /// </summary>
        private void MediaElement_MediaOpened(object sender, RoutedEventArgs e)
        {
            IsMediaLoaded = true;
            IsLoadingOrBuffering = false;

            mediaElement.IsMuted = IsMuted;

            if (_pendingPlay)
            {
                mediaElement.Play();
                IsPlaying = true;
            }
            else
            {
                mediaElement.Pause();

                try { mediaElement.Position = TimeSpan.Zero; } catch { }

                IsPlaying = false;
            }
        }

        /// <summary>
        /// Loops the clip for as long as playback is still wanted; otherwise it rests paused at the
        /// start.
        /// </summary>
        private void MediaElement_MediaEnded(object sender, RoutedEventArgs e)
        {
            try { mediaElement.Position = TimeSpan.Zero; } catch { }

            if (_pendingPlay)
            {
                mediaElement.Play();
                IsPlaying = true;
            }
            else
            {
                mediaElement.Pause();
                IsPlaying = false;
            }
        }

        /// <summary>
        /// Clearing _currentUrl and the source forces the next hover to resolve from scratch
        /// instead of taking the fast path.
        /// </summary>
        private void MediaElement_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            IsMediaLoaded = false;
            IsPlaying = false;
            IsLoadingOrBuffering = false;

            _pendingPlay = false;
            _currentUrl = null;

            mediaElement.Source = null;
        }

        private void MediaElement_BufferingStarted(object sender, RoutedEventArgs e)
            => IsLoadingOrBuffering = true;

        private void MediaElement_BufferingEnded(object sender, RoutedEventArgs e)
            => IsLoadingOrBuffering = false;

        #region Fullscreen show/hide + restore
        private void BtnFull_Click(object sender, RoutedEventArgs e)
        {
            if (IsFullscreen) ExitFullscreen();
            else EnterFullscreen();
        }

        /// <summary>
        /// VideoGrid is moved rather than copied, so the same MediaElement keeps playing in the new
        /// window without reopening.
        /// </summary>
        private void EnterFullscreen()
        {
            if (IsFullscreen) return;

            _stretchBeforeFullscreen = Stretch;
            Stretch = Stretch.Uniform;

            var parent = VideoGrid.Parent as Panel;
            if (parent is null) return;

            // 1) Lưu chỗ cũ
            RememberVideoPlacement(parent);

            // 2) Rút khỏi cha hiện tại
            if (_videoOriginalIndex >= 0 && _videoOriginalIndex < parent.Children.Count)
                parent.Children.RemoveAt(_videoOriginalIndex);
            else
                parent.Children.Remove(VideoGrid);

            // 3) Host cho fullscreen
            _fsHost = new Grid { Background = Brushes.Black };
            // The grid has already been removed from its old panel above, because an element can
            // have only one logical parent.
            _fsHost.Children.Add(VideoGrid);
            VideoGrid.Margin = new Thickness(0);
            VideoGrid.HorizontalAlignment = HorizontalAlignment.Stretch;
            VideoGrid.VerticalAlignment = VerticalAlignment.Stretch;

            // 4) Tạo cửa sổ FS trước
            _fsWindow = new Window
            {
                Owner = Application.Current?.MainWindow,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                Background = Brushes.Black,
                WindowState = WindowState.Maximized,
                Content = _fsHost,
                Topmost = false,
                ShowInTaskbar = true
            };

            // 5) Đóng -> phục hồi
            _closingByCode = false;
            // Handles a close that did not come from ExitFullscreen by restoring everything here;
            // ExitFullscreen sets _closingByCode because it does the same work itself.
            _fsWindow.Closed += (_, __) =>
            {
                if (!_closingByCode)
                {
                    SafeRestoreVisuals(); // phòng khi đóng bằng Alt+F4
                    Stretch = _stretchBeforeFullscreen;
                    _fsWindow = null;
                    _fsHost = null;
                    IsFullscreen = false;
                }
            };
            // PreviewKeyDown on the window catches Escape before any child element can handle it.
            _fsWindow.PreviewKeyDown += (_, ke) =>
            {
                if (ke.Key == Key.Escape) { ExitFullscreen(); ke.Handled = true; }
            };

            // The window is shown and focused first so Escape key presses reach it.
            _fsWindow.Show();
            _fsWindow!.Focus();
            Keyboard.Focus(_fsWindow);

            // Runs synchronously until its first await, so playback of an already open clip
            // resumes before IsFullscreen becomes true.
            ForcePlayInFullscreen();

            IsFullscreen = true;
        }

        private void ExitFullscreen()
        {
            if (!IsFullscreen) return;

            Stretch = _stretchBeforeFullscreen;

            // The grid is returned to its panel before the window closes, so it is no longer
            // inside the window's content when the window goes away.
            SafeRestoreVisuals();
            if (_fsWindow is not null)
            {
                _closingByCode = true;
                _fsWindow.Content = null;  // đảm bảo XAML không còn sở hữu
                _fsWindow.Close();
            }

            _fsWindow = null;
            _fsHost = null;
            IsFullscreen = false;

            // Focus moves back to the main window after the fullscreen window closes.
            Keyboard.ClearFocus();
            Application.Current?.MainWindow?.Focus();
        }

        /// <summary>
        /// Same steps as the hover path, but it ignores IsFullscreen and swallows every exception,
        /// because it runs as fire-and-forget async void.
        /// </summary>
        private async void ForcePlayInFullscreen()
        {
            try
            {
                var url = Item?.OutputFileUrl;
                if (string.IsNullOrWhiteSpace(url)) return;

                _pendingPlay = true;

                if (IsMediaLoaded && _currentUrl == url && mediaElement.Source is not null)
                {
                    mediaElement.IsMuted = IsMuted;
                    mediaElement.Play();
                    IsPlaying = true;
                    return;
                }

                _currentUrl = url;

                mediaElement.IsMuted = IsMuted;
                mediaElement.LoadedBehavior = MediaState.Manual;
                mediaElement.UnloadedBehavior = MediaState.Manual;

                if (!await EnsureLocalVideoSourceAsync(url))
                    return;

                try { mediaElement.Position = TimeSpan.Zero; } catch { }

                mediaElement.Play();
            }
            catch { }
        }

        private void RememberVideoPlacement(Panel parent)
        {
            _videoOriginalParent = parent;
            // IndexOf returns -1 when the grid is not a direct child; EnterFullscreen then removes
            // it by reference, and restoring appends it.
            _videoOriginalIndex = parent.Children.IndexOf(VideoGrid);
            _videoOriginalGridRow = Grid.GetRow(VideoGrid);
            _videoOriginalGridColumn = Grid.GetColumn(VideoGrid);
            _videoOriginalMargin = VideoGrid.Margin;
            _videoOriginalH = VideoGrid.HorizontalAlignment;
            _videoOriginalV = VideoGrid.VerticalAlignment;
        }

        private void SafeRestoreVisuals()
        {
            try
            {
                // 1) Gỡ khỏi host FS nếu còn sở hữu
                if (_fsHost is not null && _fsHost.Children.Contains(VideoGrid))
                    _fsHost.Children.Remove(VideoGrid);

                // 2) Trả về cha cũ (nếu có)
                if (_videoOriginalParent is not null)
                {
                    // If siblings changed meanwhile, for example a saved index of 3 with only 2
                    // children left, the grid is appended at 2.
                    int idx = ClampIndex(_videoOriginalIndex, _videoOriginalParent.Children.Count);
                    _videoOriginalParent.Children.Insert(idx, VideoGrid);

                    // Row and column are restored even when the panel is not a Grid; the values
                    // are then just unused attached properties.
                    Grid.SetRow(VideoGrid, _videoOriginalGridRow);
                    Grid.SetColumn(VideoGrid, _videoOriginalGridColumn);
                    VideoGrid.Margin = _videoOriginalMargin;
                    VideoGrid.HorizontalAlignment = _videoOriginalH;
                    VideoGrid.VerticalAlignment = _videoOriginalV;
                }
            }
            catch { }
            finally
            {
                // tránh khôi phục lặp; đồng thời reset để EnterFullscreen() có thể chụp lại chỗ cũ mới
                _videoOriginalParent = null;
                _videoOriginalIndex = -1;
            }
        }

        /// <summary>
        /// For example, wanted 1 with count 4 gives 1, while wanted -1 or 6 with count 4 gives 4.
        /// </summary>
        private static int ClampIndex(int wanted, int count)
            => (wanted >= 0 && wanted <= count) ? wanted : count; // cho phép append cuối
        #endregion

        /// <summary>
        /// These pass straight to the MediaElement and do not update IsPlaying or _pendingPlay.
        /// </summary>
        public void Play() => mediaElement.Play();
        public void Pause() => mediaElement.Pause();
        public void Stop() => mediaElement.Stop();
    }
}
