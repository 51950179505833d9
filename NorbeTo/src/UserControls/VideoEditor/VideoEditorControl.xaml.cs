/*
 * Plays a timeline of clips through two player controls. One is shown and playing while the other,
 * kept in standby, opens the next clip that needs a different player, so that switching clips does
 * not wait on a file open. While a clip plays, the timeline position comes from the active
 * player's estimated source time, mapped through the clip's offset and speed. Stretches with no
 * clip are timed with a stopwatch instead. Seeks go through an 80 ms timer and preloading through
 * a background-priority timer. Session events pause playback, drop the preload and schedule work
 * again. Most handlers do nothing until Initialize has created a Session.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Win32;
using NorbeTo.Core.Media.Video.Editing;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Wpf.Ui.Controls;

namespace NorbeTo.UserControls.VideoEditor
{
    public partial class VideoEditorControl : UserControl
    {
        /// <summary>
        /// One-shot seek timer. RequestSeek starts it only when idle, so repeated requests within
        /// 80 ms only move Session.Position, and the single tick seeks to the latest value.
        /// </summary>
        private readonly DispatcherTimer _seekTimer;
        /// <summary>
        /// Advances the position through gaps, where Locate finds no clip and no player is running.
        /// </summary>
        private readonly DispatcherTimer _gapTimer;
        /// <summary>
        /// Background priority lets input and rendering run before the standby player opens the
        /// next clip.
        /// </summary>
        private readonly DispatcherTimer _preloadTimer;
        /// <summary>
        /// The active and standby players swap roles in TryActivatePreloadedClip, so either field
        /// can point at either control.
        /// </summary>
        private NorbeTo.UserControls.Player.VlcPlayerControl _activePreview;
        private NorbeTo.UserControls.Player.VlcPlayerControl _standbyPreview;
        /// <summary>
        /// The preloaded clip's Start and End are stored with its reference. A trim made after
        /// preloading then no longer matches, and the stale preload is not used.
        /// </summary>
        private VideoEditorClip _preloadedClip;
        private double _preloadedStart;
        private double _preloadedEnd;
        /// <summary>
        /// Set when the standby player ends or fails. A set flag makes TryActivatePreloadedClip
        /// fall back to opening the clip on the active player.
        /// </summary>
        private bool _preloadFailed;
        /// <summary>
        /// The gap position is _gapPosition plus the clock's elapsed time, capped at
        /// _gapEndPosition (the next clip's offset, or the duration if no clip follows).
        /// </summary>
        private readonly Stopwatch _gapClock = new();
        private double _gapPosition;
        private double _gapEndPosition;
        private VideoEditorClip _activeClip;
        /// <summary>
        /// Holds the session that BeginEdit was called on, so that EndEdit runs on that same
        /// session exactly once.
        /// </summary>
        private VideoEditorSession _speedEditSession;
        private readonly VideoEditorOverlayState _overlayState = new();
        private bool _playing;
        private bool _initialSourceConsidered;
        /// <summary>
        /// True only while UpdatePlaybackPosition writes Session.Position, so CompositionChanged
        /// raised by that write does not pause and seek again.
        /// </summary>
        private bool _updatingFromPlayer;
        private string _importDirectory;
        private IVideoEditorPreviewService _previewService;
        private VideoEditorPreviewCache _previewCache;

        public VideoEditorSession Session { get; private set; }
        public event EventHandler<string> VideoExported;
        public string SelectedVideoSource
        {
            get => (string)GetValue(SelectedVideoSourceProperty);
            set => SetValue(SelectedVideoSourceProperty, value);
        }

        public static readonly DependencyProperty SelectedVideoSourceProperty =
            DependencyProperty.Register(nameof(SelectedVideoSource), typeof(string), typeof(VideoEditorControl));

        public DataTemplate PreviewHeaderTemplate
        {
            get => (DataTemplate)GetValue(PreviewHeaderTemplateProperty);
            set => SetValue(PreviewHeaderTemplateProperty, value);
        }

        public static readonly DependencyProperty PreviewHeaderTemplateProperty =
            DependencyProperty.Register(nameof(PreviewHeaderTemplate), typeof(DataTemplate), typeof(VideoEditorControl),
                new PropertyMetadata(null, (d, e) => ((VideoEditorControl)d)._overlayState.HeaderTemplate = (DataTemplate)e.NewValue));

        public VideoEditorControl()
        {
            InitializeComponent();
            _activePreview = Preview;
            _standbyPreview = PreloadPreview;
            // Both players share one overlay object, so the overlay stays the same when the
            // players swap roles.
            Preview.OverlayContent = _overlayState;
            PreloadPreview.OverlayContent = _overlayState;

            _seekTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
            _seekTimer.Tick += (_, _) =>
            {
                _seekTimer.Stop();
                SeekNow(play: false);
            };

            _gapTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
            _gapTimer.Tick += AdvanceGap;
            _preloadTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(100)
            };
            _preloadTimer.Tick += (_, _) =>
            {
                _preloadTimer.Stop();
                PrepareNextClip();
            };

            Timeline.SeekRequested += (_, position) => RequestSeek(position);
            Timeline.EditStarted += (_, _) => Pause();
            Timeline.PlaybackToggleRequested += (_, _) => Toggle();
            Timeline.AddVideosRequested += AddVideos;
            
            // The same handlers serve both players. Each handler checks which role the sender
            // holds at the time the event is raised.
            foreach (var player in new[] { Preview, PreloadPreview})
            {
                player.PositionChanged += PreviewPositionChanged;
                player.PlaybackEnded += (_, _) =>
                {
                    // The end of the active player moves playback to the next clip. The end of the
                    // standby player only means its preload can no longer be used.
                    if (player == _activePreview)
                        AdvanceClip();
                    else
                        _preloadFailed = true;
                };
                player.PlaybackFailed += (_, _) =>
                {
                    if (player == _standbyPreview)
                        _preloadFailed = true;
                    else
                    {
                        // A failure of the active player stops playback and shows the player's
                        // error text, or a fixed message if it has none.
                        Pause();
                        if (Session != null)
                            Session.Status = player.PlayerViewModel?.ErrorMessage
                            ?? "VLC could not start. Check the bundled VLC runtime.";
                    }
                };
            }
            Loaded += OnLoaded;
            // Playback stops at once. Releasing the preload and cache and cancelling the session
            // wait until ContextIdle, and are skipped if the control has been loaded again by
            // then.
            Unloaded += (_, _) =>
            {
                FinishSpeedEdit();
                Pause();
                _seekTimer.Stop();
                _preloadTimer.Stop();
                CompositionTarget.Rendering -= RenderPlayback;
                Dispatcher.BeginInvoke(() =>
                {
                    if (IsLoaded) return;
                    ClearPreload();
                    _previewCache?.Dispose();
                    _previewCache = null;
                    Session?.Cancel();
                }, DispatcherPriority.ContextIdle);
            };
            IsVisibleChanged += (_, _) =>
            {
                // When hidden, playback pauses and the standby player is cleared. When the control
                // becomes visible again, preloading is scheduled anew.
                if (!IsVisible)
                {
                    Pause();
                    ClearPreload();
                }
                else
                {
                    SchedulePreload();
                }
            };
        }

        public void Initialize(IVideoEditorService service, string outputDirectory,
            string importDirectory = null, IVideoEditorExportPresenter exportPresenter = null)
        {
            // Runs only once. A preview cache is created only when the service also implements
            // IVideoEditorPreviewService. The import directory defaults to the output directory.
            if (Session != null) return;
            Session = new VideoEditorSession(service, outputDirectory, exportPresenter);
            _previewService = service as IVideoEditorPreviewService;
            EnsurePreviewCache();
            _importDirectory = importDirectory ?? outputDirectory;
            EditorRoot.DataContext = Session;
            _overlayState.Session = Session;
            Session.PlaybackToggleRequested += (_, _) => Toggle();
            Session.PlaybackStopRequested += (_, _) => RequestSeek(0);
            Session.ClipSpeedChanged += (_, clip) =>
            {
                // The new speed is applied to whichever player currently holds the changed clip.
                if (_activeClip == clip) _activePreview.PlaybackRate = clip.Speed;
                if (_preloadedClip == clip) _standbyPreview.PlaybackRate = clip.Speed;
                // A speed change moves later clip offsets, so a running gap is restarted from the
                // current position with the next clip's new offset as its end.
                if (_gapTimer.IsEnabled)
                {
                    _gapPosition = Session.Position;
                    var nextClip = Session.Clips.FirstOrDefault(c => Session.OffsetOf(c) >= Session.Position);
                    _gapEndPosition = nextClip is null ? Session.Duration : Session.OffsetOf(nextClip);
                    _gapClock.Restart();
                }
            };
            Session.Exported += (_, path) => VideoExported?.Invoke(this, path);
            Session.CompositionChanged += (_, _) =>
            {
                // Any edit pauses playback, drops the preload and, if clips remain, seeks again so
                // the preview matches the new layout.
                if (_updatingFromPlayer) return;
                Pause();
                ClearPreload();
                if (!Session.HasClips)
                {
                    _activeClip = null;
                    _activePreview.Clear();
                }
                else
                {
                    if (IsLoaded) RequestSeek(Session.Position);
                }
            };
            Session.PropertyChanged += SessionChanged;
        }

        /// <summary>
        /// A busy session pauses playback, clears the preload and suspends the cache. Preloading
        /// resumes when the session is no longer busy. IncludeAudio is applied only to the active
        /// player, because the standby player stays muted until it is activated.
        /// </summary>
        private void SessionChanged(object sender, PropertyChangedEventArgs e)
        {
            if (Session == null) return;
            if (e.PropertyName == nameof(Session.IsBusy))
            {
                if (Session.IsBusy)
                {
                    Pause();
                    ClearPreload();
                    _previewCache?.Suspend();
                }
                else SchedulePreload();
            }
            if (e.PropertyName == nameof(Session.IncludeAudio))
                _activePreview.IsMuted = !Session.IncludeAudio;
        }

        /// <summary>
        /// SelectedVideoSource is considered only on the first load, and imported only when the
        /// session has no clips. Later loads just schedule preloading.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (Session == null) return;
            EnsurePreviewCache();
            if (_initialSourceConsidered)
            {
                SchedulePreload();
                return;
            }
            _initialSourceConsidered = true;
            if (!string.IsNullOrWhiteSpace(SelectedVideoSource) && !Session.HasClips)
                await AddFilesAsync([SelectedVideoSource]);
            else if (Session.HasClips)
                RequestSeek(Session.Position);
        }

        /// <summary>
        /// After importing, seeks to the selected clip and fits the zoom so the whole timeline,
        /// plus 20% extra, fits the viewport. For example, a 1220 px viewport and 50 s give (1220 -
        /// 20) / 60 = 20, clamped to 1..150.
        /// </summary>
        public async Task AddFilesAsync(IEnumerable<string> paths)
        {
            if (Session == null || Session.IsBusy) return;
            Pause();
            await Session.AddFilesAsync(paths);
            if (Session.SelectedClip is { } clip && IsLoaded)
            {
                RequestSeek(Session.OffsetOf(clip));
                if (Session.Duration > 0 && TimelineScroll.ViewportWidth > 0)
                    Session.TimelineZoom = Math.Clamp((TimelineScroll.ViewportWidth - 20) / (Session.Duration * 1.2), 1, 150);
            }
        }

        private async void AddVideos(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Add videos",
                Multiselect = true,
                InitialDirectory = _importDirectory ?? "",
                Filter = "Video files|*.mp4;*.mkv;*.mov;*.avi;*.webm;*.wmv;*.m4v;*.mpeg;*.mpg;*.mts;*.m2ts|All files|*.*"
            };
            // ShowDialog returns a nullable bool, so the files are added only on an explicit true.
            if (dialog.ShowDialog(Window.GetWindow(this)) == true) await AddFilesAsync(dialog.FileNames);
        }

        /// <summary>
        /// Ctrl+wheel zooms around the cursor. t = (offset + mouseX - TimelineLeft) / oldZoom is
        /// the time under the cursor, and the new offset puts t back at mouseX. A wheel delta of
        /// 120 multiplies the zoom by 1.2.
        /// </summary>
        private void TimelineMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control) || Session == null) return;
            e.Handled = true;
            // While the timeline has the mouse captured, the wheel is consumed but the zoom does
            // not change.
            if (Timeline.IsMouseCaptured) return;
            var mouseX = e.GetPosition(TimelineScroll).X;
            var oldZoom = Session.TimelineZoom;
            var time = (TimelineScroll.HorizontalOffset + mouseX - VideoTimelineControl.TimelineLeft) / oldZoom;
            Session.TimelineZoom = Math.Clamp(oldZoom * Math.Pow(1.2, e.Delta / 120d), 1, 150);
            // The layout is updated so that the scroll extent reflects the new zoom before
            // scrolling. Otherwise the offset would be clamped to the old width.
            TimelineScroll.UpdateLayout();
            TimelineScroll.ScrollToHorizontalOffset(Math.Max(0, time * Session.TimelineZoom + VideoTimelineControl.TimelineLeft - mouseX));
        }

        private void SpeedEditStarted(object sender, MouseButtonEventArgs e)
        {
            // Ignored if an edit is already open or the session does not allow speed changes.
            if (_speedEditSession != null || Session?.CanChangeClipSpeed != true) return;
            _speedEditSession = Session;
            _speedEditSession.BeginEdit();
        }

        private void SpeedEditFinished(object sender, MouseEventArgs e) => FinishSpeedEdit();

        private void FinishSpeedEdit()
        {
            // The field is cleared before EndEdit, so a second call, such as Unloaded after
            // mouse-up, finds nothing to end.
            var session = _speedEditSession;
            _speedEditSession = null;
            session?.EndEdit();
        }

        private void OnDragOver(object sender, DragEventArgs e)
        {
            // Files are accepted only when a session exists and is not busy. A null session
            // compares unequal to false.
            e.Effects = Session?.IsBusy == false && e.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private async void OnDrop(object sender, DragEventArgs e)
        {
            e.Handled = true;
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) await AddFilesAsync(paths);
        }

        private void Toggle()
        {
            if (Session == null || Session.IsBusy || !Session.HasClips) return;
            if (_playing) Pause();
            else
            {
                // Starting within 25 ms of the end restarts from 0, so playback does not end
                // immediately.
                if (Session.Position >= Session.Duration - 0.025) Session.Position = 0;
                _seekTimer.Stop();
                _playing = true;
                Session.IsPlaying = true;
                // The handler is removed before it is added, so that toggling twice never
                // subscribes it twice.
                CompositionTarget.Rendering -= RenderPlayback;
                CompositionTarget.Rendering += RenderPlayback;
                SeekNow(play: true);
            }
        }

        /// <summary>
        /// The seek timer is not stopped, so a pending debounced seek still runs, with play set to
        /// false.
        /// </summary>
        private void Pause()
        {
            _gapTimer.Stop();
            _gapClock.Stop();
            _playing = false;
            CompositionTarget.Rendering -= RenderPlayback;
            _activePreview.Pause();
            if (Session != null) Session.IsPlaying = false;
        }

        private void RequestSeek(double position)
        {
            if (Session == null) return;
            Pause();
            _preloadTimer.Stop();
            // Clamped to the timeline: -3 becomes 0, and any value past Duration becomes Duration.
            Session.Position = Math.Clamp(position, 0, Session.Duration);
            if (IsLoaded && !_seekTimer.IsEnabled) _seekTimer.Start();
        }

        private void SeekNow(bool play)
        {
            if (Session == null || Session.IsBusy) return;
            _gapTimer.Stop();
            // Locate gives the clip at the position and the matching time in its source file. A
            // null clip means the position lies in a gap.
            var (clip, source) = Session.Locate(Session.Position);
            var wasActiveClip = ReferenceEquals(_activeClip, clip);
            _activeClip = clip;
            if (clip is null)
            {
                _activePreview.Clear();
                if (play)
                {
                    // A gap is played by timing it: the clock starts at the current position and
                    // runs until the next clip's offset.
                    _gapPosition = Session.Position;
                    var nextClip = Session.Clips.FirstOrDefault(c => Session.OffsetOf(c) >= Session.Position);
                    _gapEndPosition = nextClip is null ? Session.Duration : Session.OffsetOf(nextClip);
                    _gapClock.Restart();
                    _gapTimer.Start();
                }
                SchedulePreload();
                return;
            }
            // Keeps the open point 1 ms inside the clip, so seeking to its exact end does not land
            // on End and trigger AdvanceClip at once.
            source = Math.Min(source, clip.End - 0.001);
            if (!TryActivatePreloadedClip(clip, source, play))
            {
                _activePreview.PlaybackRate = clip.Speed;
                _activePreview.IsMuted = !Session.IncludeAudio;
                var previewSource = PreviewSource(clip);
                // Reopening is skipped only when resuming the same clip, with the same source
                // already loaded and ready, within 50 ms of the target. In that case the player
                // just resumes.
                if (play && wasActiveClip && _activePreview.IsReady &&
                    string.Equals(_activePreview.Source, previewSource, StringComparison.OrdinalIgnoreCase) &&
                    Math.Abs(_activePreview.EstimatedPositionSeconds - source) < 0.05)
                    _activePreview.Play();
                else
                    _activePreview.Open(previewSource, source, play);
            }
            SchedulePreload();
        }

        private void SchedulePreload()
        {
            _preloadTimer.Stop();
            // Returns when the session is null as well as when it is busy, since null is not equal
            // to false.
            if (!IsLoaded || !IsVisible || Session?.IsBusy != false) return;
            var current = Session.Locate(Session.Position).Item1;
            var next = NextClip();
            // The cache is told to work on the next clip first, then the current one, then every
            // clip in order.
            _previewCache?.Prepare(new[] { next, current }.OfType<VideoEditorClip>()
                .Concat(Session.Clips));
            _preloadTimer.Start();
        }

        /// <summary>
        /// Uses the cached preview file when the cache has one, otherwise the clip's original file.
        /// </summary>
        private string PreviewSource(VideoEditorClip clip) =>
            _previewCache?.SourceFor(clip) ?? clip.Media.FilePath;

        private void EnsurePreviewCache()
        {
            if (_previewCache != null || _previewService == null) return;
            _previewCache = new VideoEditorPreviewCache(_previewService);
            _previewCache.StatusChanged += (_, status) =>
            {
                if (Session != null) Session.PreviewStatus = status;
            };
            // When a cached source becomes ready for the paused active clip, seeking again reopens
            // that clip from the cache. Otherwise preloading is scheduled again.
            _previewCache.Ready += (_, source) =>
            {
                if (!IsLoaded || !IsVisible || Session?.IsBusy != false) return;
                if (!_playing && string.Equals(_activeClip?.Media.FilePath, source, StringComparison.OrdinalIgnoreCase))
                {
                    RequestSeek(Session.Position);
                    return;
                }
                SchedulePreload();
            };
        }

        /// <summary>
        /// In a gap, returns the first clip starting at or after the position. Otherwise skips the
        /// clips that continue the current source without a break, since the active player plays on
        /// through them. For example, A (file1, 0-5), B (file1, 5-8), C (file2) gives C when the
        /// position is in A. Returns null if every remaining clip continues the source.
        /// </summary>
        private VideoEditorClip NextClip()
        {
            if (Session == null) return null;
            var current = Session.Locate(Session.Position).Item1;
            if (current is null)
                return Session.Clips.FirstOrDefault(c => Session.OffsetOf(c) >= Session.Position);
            foreach (var candidate in Session.Clips.Skip(Session.Clips.IndexOf(current) + 1))
            {
                if (!CanContinueSource(current, candidate))
                    return candidate;
                current = candidate;
            }
            return null;
        }

        /// <summary>
        /// Two clips continue one another when there is no gap between them, the first ends within
        /// 1 ms of the second's start and both use the same file (compared case-insensitively).
        /// </summary>
        private static bool CanContinueSource(VideoEditorClip current, VideoEditorClip next) =>
			next.GapBefore <= 0.000001 && Math.Abs(current.End - next.Start) < 0.001 &&
			string.Equals(current.Media.FilePath, next.Media.FilePath, StringComparison.OrdinalIgnoreCase);

        private void PrepareNextClip()
        {
            if (!IsLoaded || !IsVisible || Session == null || Session.IsBusy) return;
            var clip = NextClip();
            if (clip is null)
            {
                ClearPreload();
                return;
            }
            var source = PreviewSource(clip);
            // The same clip with the same bounds is not opened again if the standby player already
            // has this source. While playing, it is also kept when the clip starts less than 1 s
            // ahead, even if a cached source has since appeared, to avoid reopening just before
            // the switch.
            if (clip == _preloadedClip && clip.Start == _preloadedStart && clip.End == _preloadedEnd)
            {
                if (string.Equals(_standbyPreview.Source, source, StringComparison.OrdinalIgnoreCase))
                    return;
                if (_playing && Session.OffsetOf(clip) - Session.Position < 1)
                    return;
            }
            _preloadedClip = clip;
            _preloadedStart = clip.Start;
            _preloadedEnd = clip.End;
            _preloadFailed = false;
            // The standby player opens paused and muted at the clip's Start, which is the point
            // TryActivatePreloadedClip checks for.
            _standbyPreview.IsMuted = true;
            _standbyPreview.PlaybackRate = clip.Speed;
            _standbyPreview.Open(source, clip.Start, play: false);
        }

        private bool TryActivatePreloadedClip(VideoEditorClip clip, double source, bool play)
        {
            // Only the exact clip that was preloaded, with unchanged bounds and no failure, can be
            // activated.
            if (!ReferenceEquals(clip, _preloadedClip) || _preloadedStart != clip.Start ||
                _preloadedEnd != clip.End || _preloadFailed)
                return false;
            // At the clip's start, the standby player can be used before it reports ready, because
            // it was opened there. Any other point needs a ready player, which is reopened at that
            // point.
            var atStart = Math.Abs(source - _preloadedStart) < 0.001;
            if (!atStart && !_standbyPreview.IsReady)
                return false;
            var oldPreview = _activePreview;
            _standbyPreview.PlaybackRate = clip.Speed;
            if (atStart && play) _standbyPreview.Play();
            oldPreview.IsMuted = true;
            oldPreview.Pause();
            // The roles are swapped, and the preload reference is cleared so that the next preload
            // opens afresh on the old player.
            var previous = _activePreview;
            _activePreview = _standbyPreview;
            _standbyPreview = previous;
            _preloadedClip = null;
            _activePreview.Visibility = Visibility.Visible;
            oldPreview.Visibility = Visibility.Collapsed;
            // The new active player is muted when audio is off or the session is null.
            _activePreview.IsMuted = Session?.IncludeAudio != true;
            if (!atStart)
                _activePreview.Open(_activePreview.Source, source, play);
            else if (!play)
                _activePreview.Pause();
            return true;
        }

        private void ClearPreload()
        {
            _preloadTimer.Stop();
            _preloadedClip = null;
            _preloadFailed = false;
            _standbyPreview.Clear();
        }

        /// <summary>
        /// For example, a gap from 10 s with the next clip at 12 s: after 0.5 s the position is
        /// 10.5, and it never goes past 12. Once a clip covers the position, SeekNow starts that
        /// clip and stops this timer.
        /// </summary>
        private void AdvanceGap(object sender, EventArgs e)
        {
            if (!_playing || Session == null) { _gapTimer.Stop(); return; }
            Session.Position = Math.Min(_gapEndPosition, _gapPosition + _gapClock.Elapsed.TotalSeconds);
            if (Session.Position >= Session.Duration) Pause();
            else if (Session.Locate(Session.Position).Item1 != null) SeekNow(play: true);
        }

        private void PreviewPositionChanged(object sender, EventArgs e)
        {
            // Only the active player, while actually playing, updates the timeline.
            if (sender != _activePreview || !_playing || Session == null || _activeClip == null || !_activePreview.IsPlaying) return;
            UpdatePlaybackPosition();
        }

        /// <summary>
        /// Runs every rendered frame while playing, so the position moves smoothly between player
        /// reports.
        /// </summary>
        private void RenderPlayback(object sender, EventArgs e)
        {
            if (!_playing || !IsVisible) return;
            if (_gapTimer.IsEnabled) AdvanceGap(this, EventArgs.Empty);
            else UpdatePlaybackPosition();
        }

        private void UpdatePlaybackPosition()
        {
            if (!_playing || Session == null || _activeClip == null || !_activePreview.IsPlaying) return;
            var source = _activePreview.EstimatedPositionSeconds;
            // Reaching 1 ms before the clip's End counts as its end, and the same margin is used
            // in SeekNow.
            if (source >= _activeClip.End - 0.001) { AdvanceClip(); return; }
            _updatingFromPlayer = true;
            // Timeline position = clip offset + (source - Start) / Speed. For example, offset 10,
            // Start 4, Speed 2 and source 7 give 10 + 3 / 2 = 11.5. Math.Max keeps a jittery
            // estimate from moving the position backwards.
            Session.Position = Math.Max(Session.Position, Session.OffsetOf(_activeClip) +
                Math.Clamp(source - _activeClip.Start, 0, _activeClip.Duration) / _activeClip.Speed);
            _updatingFromPlayer = false;
        }

        private void AdvanceClip()
        {
            if (!_playing || Session == null || _activeClip == null) return;
            var index = Session.Clips.IndexOf(_activeClip) + 1;
            // After the last clip, playback pauses at the end of the timeline.
            if (index >= Session.Clips.Count) { Pause(); Session.Position = Session.Duration; }
            else
            {
                // Setting the position first, to the end of the active clip's output, makes Locate
                // in SeekNow find the next clip or gap.
                Session.Position = Session.OffsetOf(_activeClip) + _activeClip.OutputDuration;
                var next = Session.Clips[index];
                // When the next clip continues the same source and the player is still running,
                // only the active clip and rate are switched, with no reopen.
                if (_activePreview.IsPlaying && CanContinueSource(_activeClip, next))
                {
                    _activeClip = next;
                    _activePreview.PlaybackRate = next.Speed;
                    SchedulePreload();
                }
                else SeekNow(play: true);
            }
        }
    }

    public partial class VideoEditorPreviewOverlay : UserControl
    {
        public static readonly DependencyProperty HeaderTemplateProperty =
            DependencyProperty.Register(nameof(HeaderTemplate), typeof(DataTemplate),
                typeof(VideoEditorPreviewOverlay));

        public DataTemplate HeaderTemplate
        {
            get => (DataTemplate)GetValue(HeaderTemplateProperty);
            set => SetValue(HeaderTemplateProperty, value);
        }

        public VideoEditorPreviewOverlay()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// Holds what the overlay binds to on both players. SetProperty raises change notifications, so
    /// a new session or template appears on both players at once.
    /// </summary>
    internal sealed class VideoEditorOverlayState : ObservableObject
    {
        private VideoEditorSession _session;
        private DataTemplate _headerTemplate;

        public VideoEditorSession Session
        {
            get => _session;
            set => SetProperty(ref _session, value);
        }

        public DataTemplate HeaderTemplate
        {
            get => _headerTemplate;
            set => SetProperty(ref _headerTemplate, value);
        }
    }

    public partial class VideoRenderSettingsView : UserControl
    {
        public VideoRenderSettingsView()
        {
            InitializeComponent();
        }
    }
}
