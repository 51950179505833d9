/*
 * Shows two media panels, A and B, where each panel holds a video or a still image, and drives any
 * videos with one shared transport. SetSources resets state and fills in the labels. LoadMedia
 * assigns the video URIs once the control is loaded and visible, and MediaOpened marks each side
 * Ready; CanPlay turns true only when every video side is ready, which enables the buttons and the
 * timeline. A 100 ms timer treats the first video as the leader, copies its position into
 * _positionSeconds and pulls the other video back when it drifts. The layout follows the first
 * ready video's shape until the user toggles it, and fill mode switches between fit and crop
 * scaling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MediaKind = NorbeTo.Domain.MediaKind;

namespace NorbeTo.UserControls.Compare;

/// <summary>Paired video transport with embedded audio selection and automatic layout.</summary>
public partial class VideoCompareControl : UserControl
{
	/// <summary>
	/// Bundles one panel's named elements with its current source; Ready is set only after
	/// MediaOpened sees a positive duration.
	/// </summary>
	private sealed class Side(
		string name,
		Canvas viewport,
		MediaElement video,
		Image image,
		TextBlock label,
		TextBlock status)
	{
		public string Name { get; } = name;
		public Canvas Viewport { get; } = viewport;
		public MediaElement Video { get; } = video;
		public Image Image { get; } = image;
		public TextBlock Label { get; } = label;
		public TextBlock Status { get; } = status;
		public CompareMediaSource? Source { get; set; }
		public bool Ready { get; set; }
		public bool IsVideo => Source?.MediaKind == MediaKind.Video;
	}

	/// <summary>
	/// Started by Play and stopped by Pause and CloseMedia, so UpdatePlayback polls only while
	/// playing.
	/// </summary>
	private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
	private readonly Side[] _sides;
	/// <summary>
	/// True from LoadMedia until CloseMedia; MediaOpened and MediaFailed ignore events while it is
	/// false, so events from closed media change nothing.
	/// </summary>
	private bool _mediaLoaded;
	private bool _isPlaying;
	private bool _isSeeking;
	/// <summary>
	/// Set only during a timeline drag: _isSeeking marks the drag, and _resumeAfterSeek records
	/// whether playback should restart when it ends.
	/// </summary>
	private bool _resumeAfterSeek;
	/// <summary>
	/// Set while UpdateTimeline writes Timeline.Value, so Timeline_ValueChanged does not treat that
	/// write as a user seek.
	/// </summary>
	private bool _updatingTimeline;
	/// <summary>
	/// Once the user presses the layout button, UpdateAutomaticLayout stops changing the layout
	/// until SetSources clears this flag.
	/// </summary>
	private bool _manualLayout;
	private bool _fillArea;
	/// <summary>
	/// Holds the shortest video duration, so every position on the timeline exists in both videos.
	/// </summary>
	private double _positionSeconds;
	private double _durationSeconds;

	public static readonly DependencyProperty LayoutProperty = DependencyProperty.Register(
		nameof(Layout),
		typeof(VideoCompareLayout),
		typeof(VideoCompareControl),
		new PropertyMetadata(VideoCompareLayout.SideBySide, OnLayoutChanged));

	public VideoCompareLayout Layout
	{
		get => (VideoCompareLayout)GetValue(LayoutProperty);
		set => SetValue(LayoutProperty, value);
	}

	private IEnumerable<Side> Videos => _sides.Where(side => side.IsVideo);

	/// <summary>
	/// False with no video sides, before LoadMedia has run, or while any video side is still
	/// loading or has failed.
	/// </summary>
	private bool CanPlay => _mediaLoaded && Videos.Any() && Videos.All(side => side.Ready);

	public VideoCompareControl()
	{
		InitializeComponent();
		_sides =
		[
			new("A", LeftViewport, LeftVideo, LeftImage, LeftLabel, LeftStatus),
			new("B", RightViewport, RightVideo, RightImage, RightLabel, RightStatus)
		];

		foreach (var side in _sides)
		{
			side.Viewport.SizeChanged += (_, _) => UpdateMediaBounds(side);
			side.Video.MediaOpened += (_, _) => MediaOpened(side);
			side.Video.MediaEnded += (_, _) => MediaEnded();
			side.Video.MediaFailed += (_, _) => MediaFailed(side);
		}

		_timer.Tick += (_, _) => UpdatePlayback();
		Loaded += (_, _) => LoadMedia();
		Unloaded += (_, _) => { Pause(); CloseMedia(); };
		IsVisibleChanged += (_, _) => { if (IsVisible) LoadMedia(); else Pause(); };
		ApplyLayout();
		ApplyFillMode();
	}

	public void SetSources(CompareMediaSource? left, CompareMediaSource? right)
	{
		// An identical pair returns early, so repeated calls keep the current playback; any change
		// resets the position, the duration and the automatic layout.
		if (_sides[0].Source == left && _sides[1].Source == right)
			return;

		Pause();
		CloseMedia();
		_positionSeconds = 0;
		_durationSeconds = 0;
		_manualLayout = false;
		SetCurrentValue(LayoutProperty, VideoCompareLayout.SideBySide);
		_sides[0].Source = left;
		_sides[1].Source = right;

		foreach (var side in _sides)
		{
			// For example, "A · clip" when the source has a label, otherwise just "A".
			side.Label.Text = string.IsNullOrWhiteSpace(side.Source?.Label)
				? side.Name
				: $"{side.Name} · {side.Source.Label}";
			side.Label.ToolTip = side.Label.Text;
			side.Video.Visibility = side.IsVideo ? Visibility.Visible : Visibility.Collapsed;
			side.Image.Source = side.Source?.MediaKind == MediaKind.Image
				? MediaCompareControl.LoadImage(side.Source)
				: null;
			side.Image.Visibility = side.Image.Source == null ? Visibility.Collapsed : Visibility.Visible;
			// An empty side prompts for a choice, a video side waits for MediaOpened, and an image
			// side shows no status.
			side.Status.Text = side.Source == null
				? $"Choose Compare {side.Name} on a media node."
				: side.IsVideo ? "Loading video…" : string.Empty;
			UpdateMediaBounds(side);
		}

		UpdateTransport();
		LoadMedia();
	}

	private void LoadMedia()
	{
		// Loaded and IsVisibleChanged call this again, so loading waits until both hold, and the
		// flag stops media that is already assigned from being reassigned.
		if (_mediaLoaded || !IsLoaded || !IsVisible)
			return;

		_mediaLoaded = true;

		foreach (var side in Videos)
		{
			side.Status.Text = "Loading video…";
			// A path that is not an absolute URI fails only that side; the loop continues with the
			// other side.
			if (!Uri.TryCreate(side.Source!.LocalPath, UriKind.Absolute, out var uri))
			{
				MediaFailed(side);
				continue;
			}

			side.Video.Source = uri;
			side.Video.Pause();
		}

		UpdateTransport();
	}

	private void CloseMedia()
	{
		_timer.Stop();
		_mediaLoaded = false;
		_isSeeking = false;
		_resumeAfterSeek = false;
		foreach (var side in _sides)
		{
			side.Ready = false;
			side.Video.Close();
			side.Video.Source = null;
		}
		UpdateTransport();
	}

	private void MediaOpened(Side side)
	{
		// Ignores open events that arrive after CloseMedia, or for a side whose source is no
		// longer a video.
		if (!_mediaLoaded || !side.IsVideo || side.Video.Source == null)
			return;

		// A video without a positive duration cannot be put on the shared timeline, so it is
		// treated as a failure.
		if (!side.Video.NaturalDuration.HasTimeSpan || side.Video.NaturalDuration.TimeSpan <= TimeSpan.Zero)
		{
			MediaFailed(side);
			return;
		}

		side.Ready = true;
		side.Status.Text = string.Empty;
		UpdateAutomaticLayout();
		UpdateMediaBounds(side);

		// With 30 s and 25 s clips the duration becomes 25 once both are ready, and Seek applies
		// the stored position to every ready side.
		if (CanPlay)
		{
			_durationSeconds = Videos.Min(video => video.Video.NaturalDuration.TimeSpan.TotalSeconds);
			Seek(_positionSeconds);
		}
		UpdateTransport();
	}

	private void MediaFailed(Side side)
	{
		if (!_mediaLoaded || !side.IsVideo)
			return;

		Pause();
		side.Ready = false;
		side.Status.Text = "Cannot play this video. Choose another file.";
		UpdateTransport();
	}

	private void Play()
	{
		if (!CanPlay || !IsLoaded || !IsVisible) return;
		// A position within 0.01 s of the end restarts from zero; with a 25 s duration, 24.995
		// plays from 0.
		if (_positionSeconds >= _durationSeconds - 0.01) _positionSeconds = 0;
		Seek(_positionSeconds);
		foreach (var side in Videos)
			side.Video.Play();
		_isPlaying = true;
		_timer.Start();
		UpdateTransport();
	}

	private void Pause()
	{
		if (_isPlaying)
			_positionSeconds = Math.Clamp(Videos.First().Video.Position.TotalSeconds, 0, _durationSeconds);
		_timer.Stop();
		foreach (var side in Videos.Where(side => side.Ready))
			side.Video.Pause();
		_isPlaying = false;
		_isSeeking = false;
		_resumeAfterSeek = false;
		// Seeking again after the pause puts both videos on the same frame.
		if (CanPlay) Seek(_positionSeconds);
		UpdateTransport();
	}

	private void Seek(double seconds)
	{
		// With a duration of 0, before both videos are ready, every seek lands on 0.
		_positionSeconds = Math.Clamp(seconds, 0, _durationSeconds);
		foreach (var side in Videos.Where(side => side.Ready))
			side.Video.Position = TimeSpan.FromSeconds(_positionSeconds);
		UpdateTimeline();
	}

	private void UpdatePlayback()
	{
		if (!_isPlaying || !CanPlay || _isSeeking)
			return;

		var leader = Videos.First();
		_positionSeconds = Math.Clamp(leader.Video.Position.TotalSeconds, 0, _durationSeconds);
		// Reaching the shortest duration ends playback for both, even if the longer video could
		// continue.
		if (_positionSeconds >= _durationSeconds)
		{
			MediaEnded();
			return;
		}

		foreach (var side in Videos.Skip(1))
		{
			// A drift tolerance of 0.15 s avoids constant repositioning: with the leader at 10.00,
			// a follower at 10.20 is moved back and one at 10.10 is left alone.
			if (Math.Abs(side.Video.Position.TotalSeconds - _positionSeconds) > 0.15)
				side.Video.Position = TimeSpan.FromSeconds(_positionSeconds);
		}
		UpdateTimeline();
	}

	private void MediaEnded()
	{
		// Either element ending while playing pauses both videos and parks them at the shared end.
		if (!_isPlaying)
			return;
		Pause();
		Seek(_durationSeconds);
	}

	private void UpdateTransport()
	{
		PlayButton.IsEnabled = CanPlay;
		StopButton.IsEnabled = CanPlay;
		Timeline.IsEnabled = CanPlay;
		PlayButton.Icon = new Wpf.Ui.Controls.SymbolIcon(_isPlaying
			? Wpf.Ui.Controls.SymbolRegular.Pause24
			: Wpf.Ui.Controls.SymbolRegular.Play24);
		PlayButton.ToolTip = _isPlaying ? "Pause both videos" : "Play both videos";
		UpdateTimeline();
	}

	private void UpdateTimeline()
	{
		_updatingTimeline = true;
		// With no known duration the maximum falls back to 1, so the slider never has a zero
		// range.
		Timeline.Maximum = _durationSeconds > 0 ? _durationSeconds : 1;
		Timeline.Value = _positionSeconds;
		_updatingTimeline = false;
		TimeText.Text = $"{FormatTime(_positionSeconds)} / {FormatTime(_durationSeconds)}";
		TimeText.ToolTip = TimeText.Text;
	}

	private static string FormatTime(double seconds)
	{
		var time = TimeSpan.FromSeconds(seconds);
		// For example, 75 s shows as "01:15" and 3725 s as "01:02:05".
		return time.TotalHours < 1
			? $"{time.Minutes:00}:{time.Seconds:00}"
			: $"{(int)time.TotalHours:00}:{time.Minutes:00}:{time.Seconds:00}";
	}

	private void Play_Click(object sender, RoutedEventArgs e)
	{
		if (_isPlaying) Pause(); else Play();
	}

	private void Stop_Click(object sender, RoutedEventArgs e)
	{
		Pause();
		Seek(0);
	}

	private void Timeline_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
	{
		// Ignores the writes made by UpdateTimeline and any change made while playback is
		// unavailable.
		if (_updatingTimeline || !CanPlay)
			return;
		Seek(e.NewValue);
	}

	private void Timeline_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		if (!CanPlay) return;
		var wasPlaying = _isPlaying;
		// Pause clears both seek flags, so they must be set after it.
		Pause();
		_resumeAfterSeek = wasPlaying;
		_isSeeking = true;
	}

	/// <summary>
	/// Lost capture also ends the drag, so playback resumes even if the button is released
	/// elsewhere.
	/// </summary>
	private void Timeline_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) => FinishSeeking();
	private void Timeline_LostMouseCapture(object sender, MouseEventArgs e) => FinishSeeking();

	private void FinishSeeking()
	{
		// Button-up and lost capture can both fire for one drag; the flag makes the second call do
		// nothing.
		if (!_isSeeking) return;
		_isSeeking = false;
		var resume = _resumeAfterSeek;
		_resumeAfterSeek = false;
		if (resume) Play();
	}

	private void AudioSource_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		if (LeftVideo == null || RightVideo == null)
			return;

		// Index 1 plays audio from A only, index 2 from B only, and any other index mutes both.
		var index = ((ComboBox)sender).SelectedIndex;
		LeftVideo.IsMuted = index != 1;
		RightVideo.IsMuted = index != 2;
	}

	private void UpdateAutomaticLayout()
	{
		if (_manualLayout)
			return;

		// The first ready video with a known size decides: 1920x1080 is wider than tall and gives
		// Stacked, while 1080x1920 or a square frame gives SideBySide.
		var video = Videos.FirstOrDefault(side =>
			side.Ready && side.Video.NaturalVideoWidth > 0 && side.Video.NaturalVideoHeight > 0);
		if (video == null)
			return;

		SetCurrentValue(LayoutProperty, video.Video.NaturalVideoWidth > video.Video.NaturalVideoHeight
			? VideoCompareLayout.Stacked
			: VideoCompareLayout.SideBySide);
	}

	private void Layout_Click(object sender, RoutedEventArgs e)
	{
		_manualLayout = true;
		SetCurrentValue(LayoutProperty, Layout == VideoCompareLayout.SideBySide
			? VideoCompareLayout.Stacked
			: VideoCompareLayout.SideBySide);
	}

	private void Fill_Click(object sender, RoutedEventArgs e)
	{
		_fillArea = !_fillArea;
		ApplyFillMode();
	}

	private void ApplyFillMode()
	{
		foreach (var side in _sides)
			UpdateMediaBounds(side);
		FillButton.Appearance = _fillArea
			? Wpf.Ui.Controls.ControlAppearance.Primary
			: Wpf.Ui.Controls.ControlAppearance.Secondary;
		FillButton.Icon = new Wpf.Ui.Controls.SymbolIcon(_fillArea
			? Wpf.Ui.Controls.SymbolRegular.FullScreenMinimize24
			: Wpf.Ui.Controls.SymbolRegular.FullScreenMaximize24);
		FillButton.ToolTip = _fillArea
			? "Fit full frame in both panels"
			: "Fill both panels (crop edges, keep proportions)";
	}

	private void UpdateMediaBounds(Side side)
	{
		var width = side.Viewport.ActualWidth;
		var height = side.Viewport.ActualHeight;
		// An image side uses the bitmap's size; a video side stays at 0 until it is ready, which
		// leaves its bounds empty.
		var mediaWidth = side.IsVideo
			? (side.Ready ? side.Video.NaturalVideoWidth : 0)
			: side.Image.Source?.Width ?? 0;
		var mediaHeight = side.IsVideo
			? (side.Ready ? side.Video.NaturalVideoHeight : 0)
			: side.Image.Source?.Height ?? 0;
		// An empty Rect shrinks the element to zero size until both the viewport and the media
		// have a size.
		var bounds = new Rect();
		if (width > 0 && height > 0 && mediaWidth > 0 && mediaHeight > 0)
		{
			var scaleX = width / mediaWidth;
			var scaleY = height / mediaHeight;
			// For an 800x600 viewport and 1920x1080 media, fit takes 0.4167 and gives 800x450 at
			// (0, 75); fill takes 0.5556 and gives about 1067x600 at (-133, 0), past the viewport
			// edges.
			var scale = _fillArea ? Math.Max(scaleX, scaleY) : Math.Min(scaleX, scaleY);
			var resizedWidth = mediaWidth * scale;
			var resizedHeight = mediaHeight * scale;
			bounds = new Rect((width - resizedWidth) / 2, (height - resizedHeight) / 2, resizedWidth, resizedHeight);
		}

		SetMediaBounds(side.Video, bounds);
		SetMediaBounds(side.Image, bounds);
	}

	private static void SetMediaBounds(FrameworkElement element, Rect bounds)
	{
		element.Width = bounds.Width;
		element.Height = bounds.Height;
		Canvas.SetLeft(element, bounds.X);
		Canvas.SetTop(element, bounds.Y);
	}

	private static void OnLayoutChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		((VideoCompareControl)d).ApplyLayout();
	}

	private void ApplyLayout()
	{
		var stacked = Layout == VideoCompareLayout.Stacked;
		MediaPanels.Rows = stacked ? 2 : 1;
		MediaPanels.Columns = stacked ? 1 : 2;
		LayoutButton.ToolTip = stacked ? "Show videos side by side" : "Stack videos vertically";
		// The icon draws the layout that the button switches to: when stacked it shows two tall
		// 6x14 bars side by side, and otherwise two wide bars stacked.
		LayoutIconA.Width = LayoutIconB.Width = stacked ? 6 : 14;
		LayoutIconA.Height = LayoutIconB.Height = stacked ? 14 : 6;
		Canvas.SetLeft(LayoutIconA, 1);
		Canvas.SetTop(LayoutIconA, 1);
		Canvas.SetLeft(LayoutIconB, stacked ? 9 : 1);
		Canvas.SetTop(LayoutIconB, stacked ? 1 : 9);
	}
}
