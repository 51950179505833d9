/*
 * Draws a horizontal timeline for a video editing session: a time ruler, one rectangle per clip at
 * its session offset, a snap guide, a playhead visual and an add button placed just after the last
 * clip. Every seconds-to-pixels conversion uses Scale, and the layout width grows with the session
 * duration and with a drag-time extension, so the nearest ScrollViewer ancestor can scroll past
 * the end. A press picks a drag mode, each mouse move and auto-scroll tick runs UpdateGesture, and
 * FinishDrag commits or cancels the gesture and calls EndEdit to match the BeginEdit made on
 * press. Session property changes move the playhead, re-measure or redraw, while Attach and Detach
 * hook the session and the scroll host.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Wpf.Ui.Controls;

namespace NorbeTo.UserControls.VideoEditor;

public sealed class VideoTimelineControl : FrameworkElement
{
    /// <summary>
    /// Changing the session runs SessionChanged, which cancels any drag and rewires event handlers.
    /// </summary>
    public static readonly DependencyProperty SessionProperty =
        DependencyProperty.Register(
            nameof(Session),
            typeof(VideoEditorSession),
            typeof(VideoTimelineControl),
            new PropertyMetadata(null, SessionChanged));

    /// <summary>
    /// Pixels per second of timeline, 35 by default; a change re-measures, re-renders and moves the
    /// playhead.
    /// </summary>
    public static readonly DependencyProperty ZoomProperty =
        DependencyProperty.Register(
            nameof(Zoom),
            typeof(double),
            typeof(VideoTimelineControl),
            new FrameworkPropertyMetadata(35.0,
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsRender,
                (d, _) => ((VideoTimelineControl)d).UpdatePlayhead()));

    public VideoEditorSession? Session
    {
        get => (VideoEditorSession?)GetValue(SessionProperty);
        set => SetValue(SessionProperty, value);
    }

    public double Zoom
    {
        get => (double)GetValue(ZoomProperty);
        set => SetValue(ZoomProperty, value);
    }

    /// <summary>
    /// All conversions go through this clamped value, so a Zoom of 200 still draws at 150 pixels
    /// per second.
    /// </summary>
    private double Scale => Math.Clamp(Zoom, 1, 150);
    /// <summary>
    /// Falls back to 800 pixels when there is no scroll host or it has not been laid out yet.
    /// </summary>
    private double Viewport => _scroll?.ViewportWidth is > 0 ? _scroll.ViewportWidth : 800;
    /// <summary>
    /// Length in seconds the control lays out. With a 100 s session, an 800 px viewport and Scale
    /// 35, the margin is max(10, 22.86), giving 122.86 s; it is never under 60 s or under the drag
    /// extension.
    /// </summary>
    private double ExtentSeconds =>
        Math.Max(_extendedDuration, Math.Max(60, (Session?.Duration ?? 0) + Math.Max(TimelineLeft, Viewport / Scale)));

    /// <summary>
    /// Carries a position in seconds, already clamped to the session duration by Seek.
    /// </summary>
    public event EventHandler<double>? SeekRequested;
    public event EventHandler? EditStarted;
    public event EventHandler? PlaybackToggleRequested;
    public event RoutedEventHandler? AddVideosRequested;

    /// <summary>
    /// Only the button and the playhead are child visuals; the ruler and clips are drawn directly
    /// in OnRender.
    /// </summary>
    protected override int VisualChildrenCount => 2;
    protected override Visual GetVisualChild(int index) => index switch
    {
        0 => _addButton,
        1 => _playhead,
        _ => throw new ArgumentOutOfRangeException(nameof(index))
    };

    /// <summary>
    /// Pixel x of second zero; ExtentSeconds also uses it as a minimum margin in seconds.
    /// </summary>
    public const double TimelineLeft = 10;
    /// <summary>
    /// Presses above Top land on the ruler and seek; clips occupy Top to Top + ClipHeight.
    /// </summary>
    private const double Top = 32, ClipHeight = 68;
    private static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(113, 247, 241));
    private readonly Wpf.Ui.Controls.Button _addButton;
    private readonly DrawingVisual _playhead = new();
    private readonly TranslateTransform _playheadOffset = new();
    /// <summary>
    /// Rebuilt on every render, so hit testing uses the rectangles last drawn, including planned
    /// placements while a move is previewed.
    /// </summary>
    private readonly List<(VideoEditorClip Clip, Rect Bounds)> _bounds = new();
    /// <summary>
    /// Ticks only while a gesture holds mouse capture, driving AutoScroll near the viewport edges.
    /// </summary>
    private readonly DispatcherTimer _scrollTimer = new() { Interval = TimeSpan.FromMilliseconds(30) };
    private ScrollViewer? _scroll;
    private VideoEditorClip? _dragClip;
    private VideoEditorSession? _editSession;
    private Point _dragOrigin;
    private Point _pointer;
    /// <summary>
    /// Snapshots taken at press: source start and end, gap before the clip and before the next one,
    /// pointer x inside the clip in pixels, and the move target and original offset in seconds.
    /// </summary>
    private double _originalStart, _originalEnd, _originalGap, _originalNextGap, _grabOffset, _moveStart, _originalOffset;
    private double? _snapGuide;
    /// <summary>
    /// Extent in seconds kept from grows during drags; only a session change resets it, so the
    /// layout does not shrink under the pointer.
    /// </summary>
    private double _extendedDuration;
    private bool _hasDragged;
    /// <summary>
    /// 0 idle, 1 ruler seek, 2 left-edge trim, 3 right-edge trim, 4 clip move.
    /// </summary>
    private int _dragMode;

    public VideoTimelineControl()
    {
        Focusable = true;
        ClipToBounds = true;
        _addButton = new Wpf.Ui.Controls.Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new SymbolIcon
                    {
                        Symbol = SymbolRegular.AddSquare20,
                        FontSize = 20,
                        Width = 20,
                        Height = 20,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 8, 0)
                    },
                    new System.Windows.Controls.TextBlock { Text = "Add", VerticalAlignment = VerticalAlignment.Center }
                }
            },
            VerticalContentAlignment = VerticalAlignment.Center,
            ToolTip = "Add videos",
            Padding = new Thickness(8, 5, 8, 5)
        };
        AutomationProperties.SetName(_addButton, "Add videos");
        // The binding source is this control, so the button follows CanEdit of whichever session
        // is assigned.
        _addButton.SetBinding(IsEnabledProperty, new Binding("Session.CanEdit") { Source = this });
        // Marking the click handled keeps the routed event from bubbling further.
        _addButton.Click += (_, e) => { AddVideosRequested?.Invoke(this, e); e.Handled = true; };
        AddVisualChild(_addButton);
        AddLogicalChild(_addButton);

        // The playhead drawing is made once at x 0 and positioned only through this transform, so
        // position updates need no re-render.
        _playhead.Transform = _playheadOffset;
        using (DrawingContext context = _playhead.RenderOpen())
        {
            // The line runs from the knob at y 22 to 8 px below the clip row.
            context.DrawLine(new Pen(Brushes.White, 2), new Point(0, 22), new Point(0, Top + ClipHeight + 8));
            context.DrawEllipse(Brushes.White, null, new Point(0, 22), 4, 4);
        }
        AddVisualChild(_playhead);
        UpdatePlayhead();
        _scrollTimer.Tick += (_, _) => AutoScroll();
        Loaded += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
    }

    private static void SessionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        VideoTimelineControl control = (VideoTimelineControl)d;
        // Any open gesture ends uncommitted, and EndEdit goes to the session the edit began on,
        // not the new one.
        control.FinishDrag(false);
        control.ReleaseMouseCapture();
        // Only the old session needs unhooking here; Attach hooks the new one.
        if (e.OldValue is VideoEditorSession old)
            old.PropertyChanged -= control.SessionPropertyChanged;
        control._extendedDuration = 0;
        control.Attach();
        control.UpdatePlayhead();
        control.InvalidateMeasure();
        control.InvalidateVisual();
    }

    private void Attach()
    {
        // Walks up the visual tree to the nearest ScrollViewer; _scroll stays null if there is
        // none.
        DependencyObject? parent = VisualTreeHelper.GetParent(this);
        while (parent is not null && parent is not ScrollViewer)
            parent = VisualTreeHelper.GetParent(parent);
        if (_scroll is not null) _scroll.ScrollChanged -= ScrollChanged;
        _scroll = parent as ScrollViewer;
        if (_scroll is not null) _scroll.ScrollChanged += ScrollChanged;
        if (Session is not null)
        {
            // Removing before adding means repeated Attach calls from Loaded and SessionChanged
            // never subscribe twice.
            Session.PropertyChanged -= SessionPropertyChanged;
            Session.PropertyChanged += SessionPropertyChanged;
        }
    }

    private void Detach()
    {
        if (Session is not null) Session.PropertyChanged -= SessionPropertyChanged;
        if (_scroll is not null) _scroll.ScrollChanged -= ScrollChanged;
        FinishDrag(false);
        ReleaseMouseCapture();
        _scroll = null;
    }

    private void ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // A viewport width change alters the extent and the measured width; plain scrolling only
        // needs a redraw of the visible range.
        if (e.ViewportWidthChange != 0) InvalidateMeasure();
        InvalidateVisual();
    }

    private void SessionPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Text-only and progress properties are ignored; any other name, including a null name,
        // redraws and moves the playhead.
        if (e.PropertyName is nameof(VideoEditorSession.Position) or nameof(VideoEditorSession.IsPlaying)) UpdatePlayhead();
        else if (e.PropertyName is nameof(VideoEditorSession.PositionText) or nameof(VideoEditorSession.PlaybackPositionText)
            or nameof(VideoEditorSession.PlaybackDurationText) or nameof(VideoEditorSession.Status) or nameof(VideoEditorSession.PreviewStatus)
            or nameof(VideoEditorSession.Progress)) { }
        else
        {
            if (e.PropertyName == nameof(VideoEditorSession.Duration)) InvalidateMeasure();
            UpdatePlayhead();
            InvalidateVisual();
        }
    }

    private void UpdatePlayhead()
    {
        // Hidden rather than removed when the session is missing or empty.
        _playhead.Opacity = Session?.HasClips == true ? 1 : 0;
        _playheadOffset.X = TimelineLeft + (Session?.Position ?? 0) * Scale;
        // Auto-follow runs only during playback and never while a gesture holds capture.
        if (Session?.IsPlaying != true || _scroll is null || IsMouseCaptured) return;
        double x = _playheadOffset.X;
        // With offset 0 and an 800 px viewport, a playhead at 760 px passes 750 and the view
        // scrolls to 10, leaving it 50 px from the right edge; off the left edge it is placed 50
        // px in from the left.
        if (x > _scroll.HorizontalOffset + Viewport - 50)
            _scroll.ScrollToHorizontalOffset(Math.Max(0, x - Viewport + 50));
        else if (x < _scroll.HorizontalOffset)
            _scroll.ScrollToHorizontalOffset(Math.Max(0, x - 50));
    }

    /// <summary>
    /// Width is the widest of the viewport, the extent plus 20 px, and the clip end plus 110 px for
    /// the add button; height is fixed at 124.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        _addButton.Measure(new Size(80, ClipHeight));
        return new Size(Math.Max(Viewport,
                Math.Max(ExtentSeconds * Scale + TimelineLeft + 10, TimelineLeft + (Session?.Duration ?? 0) * Scale + 110)),
            Top + ClipHeight + 24);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // The button sits 12 px after the last clip, 80 px wide and as tall as the clips.
        _addButton.Arrange(new Rect(TimelineLeft + (Session?.Duration ?? 0) * Scale + 12, Top, 80, ClipHeight));
        return finalSize;
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(27, 30, 33)), null, new Rect(RenderSize));
        _bounds.Clear();
        // Only the visible pixel range is drawn, bounded by the scroll offset and viewport width.
        double left = _scroll?.HorizontalOffset ?? 0, right = left + Viewport;
        // Ruler step in seconds; at Scale 35 a label is drawn every 5 s, 175 px apart.
        int every = Scale >= 60 ? 1 : Scale >= 15 ? 5 : Scale >= 4 ? 15 : 60;
        // Starts at the last step multiple at or before the left edge: left 1000 px at Scale 35
        // gives 28.3 s, rounded down to 25 s.
        for (double s = Math.Max(0, Math.Floor((left - TimelineLeft) / Scale / every) * every);
             s <= (right - TimelineLeft) / Scale;
             s += every)
        {
            double x = TimelineLeft + s * Scale;
            // Labels switch to an hours format from 3600 s on.
            Text(dc, TimeSpan.FromSeconds(s).ToString(s >= 3600 ? @"h\:mm\:ss" : @"mm\:ss"), new Point(x + 2, 3), Brushes.LightGray, 10);
            dc.DrawLine(new Pen(Brushes.DimGray, 1), new Point(x, 20), new Point(x, 25));
        }
        if (Session is null || !Session.HasClips)
        {
            Text(dc, "Drop videos here", new Point(left + 120, Top + 20), Brushes.Gray, 13);
            return;
        }

        // The move preview appears only after the pointer passes the drag threshold.
        bool previewMove = _dragMode == 4 && _dragClip is not null && _hasDragged;
        // During a move, placements come from PlanMove, showing the layout the drop would produce;
        // otherwise from current offsets.
        IReadOnlyList<VideoClipPlacement> placements = previewMove
            ? Session.PlanMove(_dragClip!, _moveStart)
            : Session.Clips.Select(clip => new VideoClipPlacement(clip, Session.OffsetOf(clip))).ToArray();

        foreach (VideoClipPlacement placement in placements)
        {
            VideoEditorClip clip = placement.Clip;
            // Clips keep at least 1 px width so very short clips stay visible and hittable.
            Rect bounds = new(TimelineLeft + placement.Offset * Scale, Top, Math.Max(1, clip.OutputDuration * Scale), ClipHeight);
            // Bounds are stored before culling so off-screen clips are still hittable after
            // scrolling.
            _bounds.Add((clip, bounds));
            if (bounds.Right < left || bounds.Left > right) continue;
            // The dragged clip's planned slot is a dashed outline, while its full drawing follows
            // the pointer as the ghost below.
            if (previewMove && ReferenceEquals(clip, _dragClip))
                dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(40, 113, 247, 241)), new Pen(Accent, 2) { DashStyle = DashStyles.Dash }, bounds, 3, 3);
            else
                DrawClip(dc, clip, bounds, ReferenceEquals(Session.SelectedClip, clip));
        }
        if (_snapGuide is double guideSeconds)
        {
            double guideX = TimelineLeft + guideSeconds * Scale;
            dc.DrawLine(new Pen(Accent, 2) { DashStyle = DashStyles.Dash }, new Point(guideX, Top - 14), new Point(guideX, Top + ClipHeight + 19));
        }
        if (previewMove)
        {
            // The ghost sits at the snapped move start horizontally but follows the pointer
            // vertically, clamped between Top - 5 and Top + 20.
            Rect ghost = new(TimelineLeft + _moveStart * Scale, Math.Clamp(Top + _pointer.Y - _dragOrigin.Y - 8, Top - 5, Top + 20), Math.Max(1, _dragClip!.OutputDuration * Scale), ClipHeight);
            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(130, 0, 0, 0)), null, new Rect(ghost.X + 4, ghost.Y + 5, ghost.Width, ghost.Height), 3, 3);
            dc.PushOpacity(.88);
            DrawClip(dc, _dragClip!, ghost, true);
            dc.Pop();
        }
    }

    private void DrawClip(DrawingContext dc, VideoEditorClip clip, Rect bounds, bool selected)
    {
        // Everything up to the matching Pop is clipped to the clip rectangle.
        dc.PushClip(new RectangleGeometry(bounds));
        dc.DrawRectangle(Brushes.Black, null, bounds);
        if (clip.Thumbnail is { } image)
        {
            // Tiles keep the thumbnail's aspect at clip height; a 160 × 90 image repeats every
            // 120.9 px, and Math.Max guards a zero height.
            double imageWidth = ClipHeight * image.Width / Math.Max(1, image.Height);
            dc.DrawRectangle(new ImageBrush(image)
            {
                TileMode = TileMode.Tile,
                Stretch = Stretch.Fill,
                ViewportUnits = BrushMappingMode.Absolute,
                Viewport = new Rect(bounds.X, bounds.Y, Math.Max(1, imageWidth), ClipHeight)
            }, null, bounds);
        }
        // A translucent black layer is laid over the thumbnail beneath the labels.
        dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(145, 0, 0, 0)), null, bounds);
        // The name gets the width minus 65 px, reserving room for the speed label.
        Text(dc, clip.Name, new Point(bounds.X + TimelineLeft, bounds.Y + 8), Brushes.White, 11, Math.Max(1, bounds.Width - 65));
        if (bounds.Width > 80)
            Text(dc, $"{clip.Speed:0.##}×", new Point(bounds.Right - 45, bounds.Y + 8), Brushes.White, 11, 36);
        Text(dc, clip.RangeText, new Point(bounds.X + TimelineLeft, bounds.Y + 44), Brushes.White, 9, Math.Max(1, bounds.Width - 20));
        dc.Pop();
        // The border and handles come after Pop so they are not clipped.
        dc.DrawRectangle(null, new Pen(selected ? Accent : Brushes.DimGray, selected ? 2 : 1), bounds);
        // Drawn handles are at most 6 px, while hit testing uses up to 9 px, so the grab zone is
        // wider than it looks.
        double handle = Math.Min(6, bounds.Width / 3);
        dc.DrawRectangle(selected ? Accent : Brushes.LightGray, null, new Rect(bounds.X, bounds.Y, handle, ClipHeight));
        dc.DrawRectangle(selected ? Accent : Brushes.LightGray, null, new Rect(bounds.Right - handle, bounds.Y, handle, ClipHeight));
    }

    private void Text(DrawingContext dc, string text, Point position, Brush brush, double size,
        double maxWidth = double.MaxValue)
    {
        FormattedText formatted = new(text, System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, new Typeface("Segoe UI"), size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        // With the default width the text is drawn untrimmed; any given width limits it to one
        // ellipsized line.
        if (maxWidth != double.MaxValue)
        {
            formatted.MaxTextWidth = maxWidth;
            formatted.MaxLineCount = 1;
            formatted.Trimming = TextTrimming.CharacterEllipsis;
        }
        dc.DrawText(formatted, position);
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (Session is null || Session.IsBusy) return;
        Focus();
        _pointer = _dragOrigin = e.GetPosition(this);
        _hasDragged = false;
        // Freezes the current extent so the layout cannot shrink during the gesture.
        _extendedDuration = Math.Max(_extendedDuration, ExtentSeconds);
        // With no hit, FirstOrDefault yields the default tuple, whose Clip is null.
        var hit = _bounds.FirstOrDefault(b => b.Bounds.Contains(_pointer));
        // Presses on empty track below the ruler raise no event and start no gesture.
        if (_pointer.Y < Top || hit.Clip is not null) EditStarted?.Invoke(this, EventArgs.Empty);
        if (_pointer.Y < Top)
        {
            _dragMode = 1;
            Seek(_pointer.X);
        }
        else if (hit.Clip is null)
            return;
        else
        {
            _dragClip = hit.Clip;
            Session.SelectedClip = hit.Clip;
            _editSession = Session;
            // Matched by EndEdit in FinishDrag, which runs however the gesture ends.
            _editSession.BeginEdit();
            _originalStart = hit.Clip.Start;
            _originalEnd = hit.Clip.End;
            _originalGap = hit.Clip.GapBefore;
            // Keeping this pixel offset makes the clip stay under the same point of the pointer
            // while moving.
            _grabOffset = _pointer.X - hit.Bounds.Left;
            _moveStart = Session.OffsetOf(hit.Clip);
            _originalOffset = _moveStart;
            int index = Session.Clips.IndexOf(hit.Clip);
            // Zero for the last clip, which has no following gap to limit a right trim.
            _originalNextGap = index + 1 < Session.Clips.Count ? Session.Clips[index + 1].GapBefore : 0;
            double handle = Math.Min(9, hit.Bounds.Width / 3);
            // A press within the handle zone picks a trim; on a 200 px clip a press 5 px from the
            // left edge gives mode 2, and on a 15 px clip the zone shrinks to 5 px.
            _dragMode = _pointer.X - hit.Bounds.Left <= handle ? 2 : hit.Bounds.Right - _pointer.X <= handle ? 3 : 4;
        }
        // Capture keeps moves and the release coming here even outside the control.
        CaptureMouse();
        _scrollTimer.Start();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        _pointer = e.GetPosition(this);
        UpdateGesture();
    }

    private void UpdateGesture()
    {
        if (Session is null || Session.IsBusy) return;
        _snapGuide = null;
        // Movement over 4 px marks the gesture as a drag, and it stays marked until FinishDrag.
        if (_dragMode != 0 && (_pointer - _dragOrigin).Length > 4) _hasDragged = true;
        if (_dragMode == 1) Seek(_pointer.X);
        else if (_dragClip is not null && _dragMode is 2 or 3 && _hasDragged) UpdateTrim();
        else if (_dragMode == 4 && _dragClip is not null && _hasDragged)
        {
            // Pointer 500 px, grab offset 40 px and Scale 35 give (500 - 40 - 10) / 35 = 12.86 s,
            // never below 0.
            _moveStart = Math.Max(0, (_pointer.X - _grabOffset - TimelineLeft) / Scale);
            // Holding Alt skips snapping; the snap distance is 8 px converted to seconds.
            if ((Keyboard.Modifiers & ModifierKeys.Alt) == 0)
            {
                VideoTimelineSnap snap = Session.SnapToClips(_dragClip, _moveStart, 8 / Scale, _dragClip.OutputDuration);
                _moveStart = snap.Position;
                _snapGuide = snap.Target;
            }
            VideoClipPlacement proposed = Session.PlanMove(_dragClip, _moveStart).Last();
            // Grows the extent to the end of the last planned clip plus half a viewport so the
            // drop zone stays scrollable.
            ExtendTo(proposed.Offset + proposed.Clip.OutputDuration + Viewport / Scale / 2);
            Cursor = Cursors.SizeAll;
        }
        else if (_dragMode == 0)
        {
            // With no gesture, only the cursor changes: resize near edges, hand over a clip, arrow
            // elsewhere.
            var hit = _bounds.FirstOrDefault(b => b.Bounds.Contains(_pointer));
            double handle = Math.Min(9, hit.Bounds.Width / 3);
            Cursor = hit.Clip is not null && (_pointer.X - hit.Bounds.Left <= handle || hit.Bounds.Right - _pointer.X <= handle)
                ? Cursors.SizeWE : hit.Clip is null ? Cursors.Arrow : Cursors.Hand;
        }
        InvalidateVisual();
    }

    private void ExtendTo(double seconds)
    {
        // Only grows the extent, adding the same margin ExtentSeconds adds.
        if (seconds <= ExtentSeconds) return;
        _extendedDuration = seconds + Math.Max(TimelineLeft, Viewport / Scale);
        InvalidateMeasure();
    }

    private void AutoScroll()
    {
        // Runs only during a captured gesture on an idle session, and for clip gestures only after
        // the drag threshold.
        if (!IsMouseCaptured || _dragMode == 0 || _scroll is null || Session?.IsBusy != false || (_dragMode != 1 && !_hasDragged)) return;
        Point p = Mouse.GetPosition(_scroll);
        // Within 40 px of an edge the step is half the distance into that zone, clamped to 2..30
        // px per tick; a pointer at x 10 scrolls left 15 px.
        double delta = p.X < 40 ? -Math.Clamp((40 - p.X) / 2, 2, 30)
            : p.X > _scroll.ViewportWidth - 40 ? Math.Clamp((p.X - _scroll.ViewportWidth + 40) / 2, 2, 30) : 0;
        if (delta == 0) return;
        // Scrolling right first grows the extent so the scroll host has room to move.
        if (delta > 0) ExtendTo((_scroll.HorizontalOffset + _scroll.ViewportWidth + delta + 80) / Scale);
        _scroll.ScrollToHorizontalOffset(Math.Max(0, _scroll.HorizontalOffset + delta));
        // Layout is updated so the new offset applies before the pointer is re-read; the gesture
        // then re-runs because content moved under a still pointer.
        _scroll.UpdateLayout();
        _pointer = Mouse.GetPosition(this);
        UpdateGesture();
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (_dragMode == 0) return;
        _pointer = e.GetPosition(this);
        // Applies the final pointer position before committing.
        UpdateGesture();
        // FinishDrag clears state first, so the lost-capture callback set off by the release then
        // has nothing left to finish.
        FinishDrag(true);
        ReleaseMouseCapture();
        e.Handled = true;
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        // Losing capture by any means ends the gesture without committing a move.
        FinishDrag(false);
        base.OnLostMouseCapture(e);
    }

    /// <summary>
    /// Works in timeline seconds on the dragged edge, then converts back to source time; trims go
    /// to the session on every move, not only on release.
    /// </summary>
    private void UpdateTrim()
    {
        if (Session is null || _dragClip is null || !Session.Clips.Contains(_dragClip)) return;
        double deltaSeconds = (_pointer.X - _dragOrigin.X) / Scale;
        double speed = _dragClip.Speed;
        // Timeline length of the original span: source 4 s to 14 s at speed 2 is 5 s.
        double length = (_originalEnd - _originalStart) / speed;
        // The edge being dragged: the clip's left edge for mode 2, its right edge for mode 3.
        double offset = _originalOffset + (_dragMode == 3 ? length : 0) + deltaSeconds;
        // A left trim may reach back into the gap before the clip or the unused source before its
        // start, not past 0; a right trim keeps at least MinimumDuration.
        double lower = _dragMode == 2 ? Math.Max(0, _originalOffset - Math.Min(_originalGap, _originalStart / speed)) : _originalOffset + VideoEditorClip.MinimumDuration / speed;
        // A left trim keeps MinimumDuration before the right edge; a right trim cannot run past
        // the end of the source media.
        double upper = _dragMode == 2 ? _originalOffset + length - VideoEditorClip.MinimumDuration / speed : _originalOffset + (_dragClip.Media.DurationSeconds - _originalStart) / speed;
        // A clip with a successor may only grow right into the gap before that successor.
        if (_dragMode == 3 && Session.Clips.IndexOf(_dragClip) < Session.Clips.Count - 1)
            upper = Math.Min(upper, _originalOffset + length + _originalNextGap);
        // Math.Clamp throws when min exceeds max, so upper is raised to lower if the limits cross.
        offset = Math.Clamp(offset, lower, Math.Max(lower, upper));
        if ((Keyboard.Modifiers & ModifierKeys.Alt) == 0)
        {
            VideoTimelineSnap snap = Session.SnapToClips(_dragClip, offset, 8 / Scale, 0, lower, Math.Max(lower, upper));
            offset = snap.Position;
            _snapGuide = snap.Target;
        }
        // Converts back to source time: start 4 s, edge moved 1.5 s at speed 2, gives 7 s.
        double time = _originalStart + (offset - _originalOffset) * speed;
        // The originals are passed so each call recomputes from the press snapshot rather than the
        // last update.
        if (_dragMode == 2)
            Session.TrimStart(_dragClip, time, _originalStart, _originalGap);
        else if (_dragMode == 3)
            Session.TrimEnd(_dragClip, time, _originalEnd, _originalNextGap);
    }

    /// <summary>
    /// State is cleared before touching the session, so a re-entrant call finds no gesture; EndEdit
    /// runs in finally even if a session call throws.
    /// </summary>
    private void FinishDrag(bool commit)
    {
        _scrollTimer.Stop();
        VideoEditorClip? clip = _dragClip;
        int mode = _dragMode;
        VideoEditorSession? session = _editSession;
        _editSession = null;
        _dragMode = 0;
        _dragClip = null;
        _snapGuide = null;
        try
        {
            // Nothing is applied for a clip already removed from the session or for a press that
            // never passed the drag threshold.
            if (session is not null && clip is not null && session.Clips.Contains(clip) && _hasDragged)
            {
                // A move applies only on a committed release, while trims, already applied live,
                // close gaps at any end when AutoCloseGaps is set.
                if (mode == 4 && commit) session.MoveClip(clip, _moveStart);
                else if (mode is 2 or 3 && session.AutoCloseGaps) session.CloseGaps();
            }
        }
        finally { session?.EndEdit(); }
        _hasDragged = false;
        Cursor = Cursors.Arrow;
        InvalidateMeasure();
        InvalidateVisual();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Escape cancels only a move; trims are already applied and are kept.
        if (e.Key == Key.Escape && _dragMode == 4)
        {
            FinishDrag(false);
            ReleaseMouseCapture();
            e.Handled = true;
            return;
        }
        // Keyboard shortcuts are ignored while any gesture is active.
        if (Session is null || Session.IsBusy || _dragMode != 0) return;
        if (e.Key == Key.S && Session.SplitCommand.CanExecute(null)) Session.SplitCommand.Execute(null);
        else if (e.Key == Key.Delete && Session.RemoveSelectedCommand.CanExecute(null)) Session.RemoveSelectedCommand.Execute(null);
        else if (e.Key == Key.Space) PlaybackToggleRequested?.Invoke(this, EventArgs.Empty);
        else return;
        e.Handled = true;
    }

    /// <summary>
    /// Converts x to seconds clamped to the session: x 360 px at Scale 35 gives 10 s.
    /// </summary>
    private void Seek(double x)
    {
        if (Session is not null)
            SeekRequested?.Invoke(this, Math.Clamp((x - TimelineLeft) / Scale, 0, Session.Duration));
    }
}
