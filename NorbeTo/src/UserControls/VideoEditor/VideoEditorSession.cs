/*
 * Keeps an ordered list of clips and derives each clip's timeline offset from the running sum of
 * gaps and output durations. It also maps a playhead position to a clip and a source time.
 * Timeline edits run through ApplyEdit, which brackets them with BeginEdit/EndEdit so that nested
 * edits form one undo step. Duration notifications are held back until the outermost edit
 * finishes. Imports and exports share one CancellationTokenSource and the IsBusy flag, which
 * disables most commands while either runs. Undo and redo put back saved field values on the same
 * clip objects and rebuild the collection from them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorbeTo.Core.Media.Video.Editing;

namespace NorbeTo.UserControls.VideoEditor;

/// <summary>Owns one standalone video editing document.</summary>
public sealed partial class VideoEditorSession : ObservableObject
{
    private readonly IVideoEditorService _service;
    private readonly string _outputDirectory;
    private readonly IVideoEditorExportPresenter? _exportPresenter;
    /// <summary>
    /// Token source of the import or export now running, or null when idle; progress callbacks
    /// compare against it so reports from a finished operation are dropped.
    /// </summary>
    private CancellationTokenSource? _operation;
    /// <summary>
    /// True while an edit delegate runs, so RefreshDuration returns early and duration
    /// notifications and CompositionChanged fire once, after the outermost edit.
    /// </summary>
    private bool _editingClips;

    [ObservableProperty] private VideoEditorClip? selectedClip;
    [ObservableProperty] private double position;
    [ObservableProperty] private bool autoCloseGaps;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private bool isExporting;
    [ObservableProperty] private bool isPlaying;
    [ObservableProperty] private double progress;

    /// <summary>
    /// Undo and redo stacks each hold at most this many snapshots; PushHistory drops the oldest
    /// entry beyond it.
    /// </summary>
    private const int HistoryLimit = 100;

    /// <summary>
    /// Holds the mutable fields of one clip; record value equality lets EndEdit detect whether any
    /// clip changed by comparing two arrays of these.
    /// </summary>
    private sealed record ClipState(VideoEditorClip Clip, double Start, double End, double GapBefore, double Speed);

    /// <summary>
    /// Selection and Position are put back on undo, but EndEdit ignores them when deciding whether
    /// an edit produced a history entry.
    /// </summary>
    private sealed record EditSnapshot(
        ClipState[] Clips,
        VideoEditorClip? Selection,
        double Position,
        bool AutoCloseGaps);

    /// <summary>
    /// Snapshot taken by the outermost BeginEdit and compared against the state at the matching
    /// EndEdit.
    /// </summary>
    private EditSnapshot? _editBefore;
    /// <summary>
    /// Nesting count of BeginEdit calls; only the transition 0→1 captures and 1→0 records.
    /// </summary>
    private int _editDepth;
    /// <summary>
    /// Set while a snapshot is being restored so the property changes it causes do not open or
    /// close edits.
    /// </summary>
    private bool _restoringHistory;

    public ObservableCollection<VideoEditorClip> Clips { get; } = [];
    public VideoRenderSettingsViewModel RenderSettings { get; } = new();
    [ObservableProperty] private bool includeAudio = true;
    [ObservableProperty] private bool snapEnabled = true;
    /// <summary>
    /// Pixels-per-second style zoom factor; the zoom commands keep it within 1 to 150.
    /// </summary>
    [ObservableProperty] private double timelineZoom = 35;
    [ObservableProperty] private string status = "";
    [ObservableProperty] private string previewStatus = "";
    public event EventHandler? CompositionChanged;
    public event EventHandler<VideoEditorClip>? ClipSpeedChanged;
    public event EventHandler<string>? Exported;
    public event EventHandler? PlaybackToggleRequested;
    public event EventHandler? PlaybackStopRequested;
    /// <summary>
    /// Playback commands share CanExport's rule: not busy and at least one clip.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExport))]
    private void TogglePlayback() => PlaybackToggleRequested?.Invoke(this, EventArgs.Empty);
    [RelayCommand(CanExecute = nameof(CanExport))]
    private void StopPlayback() => PlaybackStopRequested?.Invoke(this, EventArgs.Empty);
    [RelayCommand(CanExecute = nameof(CanZoomIn))]
    private void ZoomIn()
        => TimelineZoom = Math.Clamp(TimelineZoom * 1.2, 1, 150);
    private bool CanZoomIn() => TimelineZoom < 150;

    [RelayCommand(CanExecute = nameof(CanZoomOut))]
    private void ZoomOut()
        => TimelineZoom = Math.Clamp(TimelineZoom / 1.2, 1, 150);
    private bool CanZoomOut() => TimelineZoom > 1;

    public VideoEditorSession(
        IVideoEditorService service,
        string outputDirectory,
        IVideoEditorExportPresenter? exportPresenter = null)
    {
        _service = service;
        _outputDirectory = outputDirectory;
        _exportPresenter = exportPresenter;
        // Every collection change goes through ClipsChanged, which keeps per-clip PropertyChanged
        // subscriptions in step with the list.
        Clips.CollectionChanged += ClipsChanged;
    }

    public bool CanEdit => !IsBusy;
    public bool HasClips => Clips.Count > 0;
    /// <summary>
    /// Sum of every gap and output duration, e.g. clips (gap 0, length 5) and (gap 2, length 3)
    /// give 10.
    /// </summary>
    public double Duration => Clips.Sum(c => c.GapBefore + c.OutputDuration);
    public string DurationText => $"{Clips.Count} clips · {VideoEditorClip.Format(Duration)}";
    public string PlaybackPositionText => VideoEditorClip.Format(Position);
    public string PlaybackDurationText => VideoEditorClip.Format(Duration);
    public string PositionText => $"{PlaybackPositionText} / {PlaybackDurationText}";
    public bool CanChangeClipSpeed => CanEdit && SelectedClip is not null;
    /// <summary>
    /// Setting the speed keeps the playhead on the same source frame, or at the same distance
    /// before the next clip when it sits in a gap.
    /// </summary>
    public double SelectedClipSpeed
    {
        get => SelectedClip?.Speed ?? 1;
        set
        {
            // Non-finite input and calls while busy or with no selection are ignored.
            if (!CanChangeClipSpeed || !double.IsFinite(value))
                return;
            var clip = SelectedClip!;
            // Clamped to 0.25–4, so 10 becomes 4; a value within 1e-6 of the current speed changes
            // nothing and raises no events.
            var rate = Math.Clamp(value, 0.25, 4);
            if (Math.Abs(clip.Speed - rate) < 0.000001)
                return;

            // The playhead is located before the speed changes, because the change shifts the
            // offsets of every clip after this one.
            var (activeClip, source) = Locate(Position);
            var next = activeClip is null
                ? Clips.FirstOrDefault(c => OffsetOf(c) >= Position)
                : null;
            var remainingGap = next is null ? 0 : OffsetOf(next) - Position;
            ApplyEdit(() =>
            {
                clip.Speed = rate;
                if (activeClip is not null)
                    Position = OffsetOf(activeClip) + (source - activeClip.Start) / activeClip.Speed;
                else if (next is not null)
                    Position = OffsetOf(next) - remainingGap;
            }, notifyComposition: false);
            ClipSpeedChanged?.Invoke(this, clip);
        }
    }

    [RelayCommand(CanExecute = nameof(CanExport))]
    private async Task ExportAsync()
    {
        // The clip snapshots, audio flag and render settings are read before the first await, and
        // the render uses these values.
        var snapshot = Clips.Select(c => c.Snapshot()).ToArray();
        var audio = IncludeAudio;
        var settings = RenderSettings.Current;
        using var operation = BeginOperation("Rendering video…");
        try
        {
            IsExporting = true;
            // The local timestamp plus a GUID keeps repeated exports from writing to the same file
            // name.
            var path = Path.Combine(_outputDirectory, $"Video edit {DateTime.Now:yyyy-MM-dd HH-mm-ss} {Guid.NewGuid():N}.mp4");
            var progress = new Progress<double>(value =>
            {
                // Reports arriving after this operation ended or was replaced are ignored.
                if (!ReferenceEquals(_operation, operation)) return;
                Status = $"Rendering video… {value:0}%";
            });
            // A local function so the presenter can pass its own progress sink; it captures
            // snapshot, audio, settings and path.
            async Task RenderAsync(IProgress<double>? progress, CancellationToken token)
            {
                await _service.EnsureAvailableAsync(token);
                await _service.RenderAsync(snapshot, audio, settings, path, progress, token);
            }

            if (_exportPresenter is not null)
            {
                // A false result from the presenter is reported as a cancelled render and skips
                // the Exported event.
                if (!await _exportPresenter.RunAsync(RenderAsync, operation.Token))
                {
                    Status = "Render cancelled.";
                    return;
                }
            }
            else
            {
                await RenderAsync(progress, operation.Token);
            }
            // Progress reaches 100 and Exported fires only when rendering returned without an
            // exception.
            Progress = 100;
            Status = "";
            Exported?.Invoke(this, path);
        }
        catch (OperationCanceledException)
        {
            Status = "Render cancelled.";
        }
        catch (Exception ex)
        {
            Status = "Render failed: " + ex.Message;
        }
        finally
        {
            // Busy state is cleared on every path; the token source itself is disposed afterwards
            // by the using declaration.
            EndOperation();
        }
    }
    private bool CanExport() => !IsBusy && HasClips;
    /// <summary>
    /// Signals the current operation's token; does nothing when no operation runs.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCancel))] public void Cancel() => _operation?.Cancel();
    private bool CanCancel() => IsBusy;

    [RelayCommand(CanExecute = nameof(CanRemove))]
    private void RemoveSelected()
    {
        if (SelectedClip is null)
            return;
        var index = Clips.IndexOf(SelectedClip);
        ApplyEdit(() =>
        {
            // Without auto-close, the removed clip's gap and length move into the next clip's gap
            // so later clips keep their offsets, e.g. gap 1 and length 4 added to a next gap of 2
            // gives 7.
            if (!AutoCloseGaps && index + 1 < Clips.Count && SelectedClip is not null)
                Clips[index + 1].GapBefore += SelectedClip.GapBefore + SelectedClip.OutputDuration;
            Clips.Remove(SelectedClip!);
            // CloseGaps runs inside this same edit, so the removal and the gap closing undo as one
            // step.
            if (AutoCloseGaps)
                CloseGaps();
        });
        // Selects the clip now at the removed index, or the last clip when the removed one was
        // last.
        SelectedClip = Clips.Count == 0 ? null : Clips[Math.Clamp(index, 0, Clips.Count - 1)];
    }
    private bool CanRemove() => !IsBusy && SelectedClip is not null;

    [RelayCommand(CanExecute = nameof(CanExport))]
    private void Split()
    {
        var (clip, source) = Locate(Position);
        // No split when the cut would leave either half shorter than MinimumDuration in source
        // time.
        if (clip is null || source - clip.Start < VideoEditorClip.MinimumDuration || clip.End - source < VideoEditorClip.MinimumDuration)
            return;
        // The right half copies media, thumbnail and speed; End is assigned before Start, the same
        // order RestoreHistory uses.
        var right = new VideoEditorClip(clip.Media, clip.Thumbnail) { End = clip.End, Start = source, Speed = clip.Speed };
        var index = Clips.IndexOf(clip);
        var position = Position;
        ApplyEdit(() =>
        {
            clip.End = source;
            Clips.Insert(index + 1, right);
            // Position is reassigned to its pre-edit value so the playhead stays on the cut point.
            Position = position;
        });
        SelectedClip = right;
    }

    /// <summary>
    /// Sums gap plus output duration of every clip before this one, then adds its own gap; e.g.
    /// preceding (gap 1, length 4) and own gap 2 give 7.
    /// </summary>
    public double OffsetOf(VideoEditorClip clip)
        => Clips.TakeWhile(c => !ReferenceEquals(c, clip)).Sum(c => c.GapBefore + c.OutputDuration) + clip.GapBefore;

    /// <summary>
    /// Walks clips accumulating offsets; a position inside a gap yields (null, 0), and the 1e-6
    /// margins put an exact boundary into the following clip.
    /// </summary>
    public (VideoEditorClip? Clip, double SourcePosition) Locate(double position)
    {
        double offset = 0;
        foreach (var clip in Clips)
        {
            offset += clip.GapBefore;
            if (position < offset - 0.000001)
                return (null, 0);
            var length = clip.OutputDuration;
            // The last clip also takes positions past the end, its source time clamped to End;
            // e.g. gap 2, Start 1, speed 2, position 3 gives source 1 + 1 × 2 = 3.
            if (position < offset + length - 0.000001 || ReferenceEquals(clip, Clips.Last()))
                return (clip, Math.Clamp(clip.Start + (position - offset) * clip.Speed, clip.Start, clip.End));
            offset += length;
        }
        return (null, 0);
    }

    public void CloseGaps()
    {
        // Returns early when there is no gap, so no empty edit is recorded.
        if (!Clips.Any(c => c.GapBefore > 0))
            return;
        var (activeClip, source) = Locate(Position);
        // When the playhead sits in a gap it is moved to the start of the next clip once the gaps
        // are removed.
        var upcomingClip = activeClip
                           ?? Clips.FirstOrDefault(c => OffsetOf(c) >= Position);
        ApplyEdit(() =>
        {
            foreach (var item in Clips)
                item.GapBefore = 0;
            if (activeClip is not null)
                Position = OffsetOf(activeClip) + (source - activeClip.Start) / activeClip.Speed;
            else if (upcomingClip is not null)
                Position = OffsetOf(upcomingClip);
        });
    }

    /// <summary>
    /// originalStart and originalGap are the values when the trim began, so each call recomputes
    /// from the same baseline.
    /// </summary>
    public void TrimStart(VideoEditorClip clip, double requestedStart, double originalStart, double originalGap)
        => ApplyEdit(() =>
        {
            // Start stays at or above 0 and cannot reach back further than the gap allows; e.g.
            // originalStart 4, gap 1, speed 2 gives a floor of 2, so a request of 1 yields 2.
            clip.Start = Math.Max(Math.Max(0, originalStart - originalGap * clip.Speed), requestedStart);
            // The gap changes by the same timeline amount the start moved; continuing the example,
            // 1 + (2 − 4) / 2 = 0.
            clip.GapBefore = originalGap + (clip.Start - originalStart) / clip.Speed;
        });

    public void TrimEnd(VideoEditorClip clip, double requestedEnd, double originalEnd, double originalNextGap)
    {
        var index = Clips.IndexOf(clip);
        // A clip not in the list, or the last clip, has no neighbour and its End takes the request
        // unchanged.
        var next = index >= 0 && index + 1 < Clips.Count ? Clips[index + 1] : null;
        ApplyEdit(() =>
        {
            // End cannot pass into the next clip; e.g. originalEnd 10, next gap 1, speed 2 caps
            // End at 12, and the next gap becomes 1 + (10 − 12) / 2 = 0.
            clip.End = next is null ? requestedEnd : Math.Min(requestedEnd, originalEnd + originalNextGap * clip.Speed);
            if (next is not null)
                next.GapBefore = originalNextGap + (originalEnd - clip.End) / clip.Speed;
        });
    }

    /// <summary>
    /// Nested calls run their delegate directly; only the outermost call refreshes duration, and
    /// every call balances its BeginEdit with EndEdit.
    /// </summary>
    private void ApplyEdit(Action edit, bool notifyComposition = true)
    {
        BeginEdit();
        var wasEditing = _editingClips;
        _editingClips = true;
        try
        {
            edit();
        }
        finally
        {
            _editingClips = wasEditing;
            try
            {
                // The inner finally ensures EndEdit runs even if RefreshDuration or a handler it
                // raises throws.
                if (!wasEditing)
                    RefreshDuration(notifyComposition);
            }
            finally
            {
                EndEdit();
            }
        }
    }

    /// <summary>
    /// Candidates are 0 and the start and end of every other clip; with otherEdgeOffset, the moving
    /// item's far edge may also snap, using target − otherEdgeOffset.
    /// </summary>
    public VideoTimelineSnap SnapToClips(
        VideoEditorClip moving,
        double position,
        double tolerance,
        double otherEdgeOffset = 0,
        double minimum = 0,
        double maximum = double.PositiveInfinity)
    {
        var result = new VideoTimelineSnap(position, null);
        if (!SnapEnabled || tolerance <= 0)
            return result;

        // Starting just above tolerance makes a distance equal to tolerance still count; on equal
        // distances the first candidate found wins.
        var closest = tolerance + 0.000001;
        void Consider(double target)
        {
            Match(target, target);
            if (otherEdgeOffset > 0)
                Match(target - otherEdgeOffset, target);
        }
        void Match(double candidate, double target)
        {
            if (candidate < minimum - 0.000001
                || candidate > maximum + 0.000001)
                return;
            var distance = Math.Abs(candidate - position);
            if (distance >= closest)
                return;
            closest = distance;
            // Example: position 9.8, tolerance 0.5, a clip ending at 10 gives snapped position 10
            // with target 10; with no match the target stays null.
            result = new VideoTimelineSnap(Math.Clamp(candidate, minimum, maximum), target);
        }
        double offset = 0;
        Consider(0);
        foreach (var clip in Clips)
        {
            offset += clip.GapBefore;
            if (!ReferenceEquals(clip, moving))
            {
                Consider(offset);
                Consider(offset + clip.OutputDuration);
            }
            offset += clip.OutputDuration;
        }
        return result;
    }

    public IReadOnlyList<VideoClipPlacement> PlanMove(VideoEditorClip moving, double requestedStart)
    {
        // Builds the current layout of offsets, then plans where every clip would sit if the
        // moving clip started at requestedStart.
        var layout = new List<VideoClipPlacement>(Clips.Count);
        double cursor = 0;
        foreach (var clip in Clips)
        {
            cursor += clip.GapBefore;
            layout.Add(new(clip, cursor));
            cursor += clip.OutputDuration;
        }
        var source = Clips.IndexOf(moving);
        if (source < 0 || !double.IsFinite(requestedStart))
            return layout;

        var originalOffset = layout[source].Offset;
        var length = moving.OutputDuration;
        layout.RemoveAt(source);
        var start = Math.Max(0, requestedStart);

        // Crossing half of a neighbour is the intended swap threshold; once it
        // is crossed, continue along the pointer until the nearest free slot.
        if (start > originalOffset)
        {
            double offset = originalOffset;
            // Moving right: each following clip whose midpoint the moving clip's end reaches packs
            // leftward from the old offset, and the insertion index advances.
            for (int i = source; i < layout.Count; i++)
            {
                var item = layout[i];
                var duration = item.Clip.OutputDuration;
                // Example: moving clip at 0 of length 4, next clip at 4 of length 6 (midpoint 7);
                // start 3.5 ends at 7.5, so the neighbour moves to 0.
                if (start + length < item.Offset + duration / 2)
                    break;
                layout[i] = item with { Offset = offset };
                offset += duration;
                source++;
            }
        }
        else if (start < originalOffset)
        {
            double end = originalOffset + length;
            // Moving left mirrors this: neighbours whose midpoint the start falls at or before
            // pack rightward, ending at the moving clip's old end.
            for (int i = source - 1; i >= 0; i--)
            {
                var item = layout[i];
                var duration = item.Clip.OutputDuration;
                if (start > item.Offset + duration / 2)
                    break;
                end -= duration;
                layout[i] = item with { Offset = end };
                source--;
            }
        }

        // If the requested span still overlaps a clip, it is clamped into the slot between its
        // neighbours at the insertion index; continuing the example, start 3.5 becomes 6.
        if (layout.Any(item => start < item.Offset + item.Clip.OutputDuration
                               && start + length > item.Offset))
        {
            var minimum = source == 0 ? 0 : layout[source - 1].Offset + layout[source - 1].Clip.OutputDuration;
            var maximum = source == layout.Count ? double.PositiveInfinity : layout[source].Offset - length;
            // When the slot is shorter than the clip, maximum falls below minimum and the start is
            // pinned to minimum.
            start = Math.Clamp(start, minimum, Math.Max(minimum, maximum));
        }
        layout.Add(new(moving, start));
        return layout.OrderBy(item => item.Offset).ToArray();
    }

    public void MoveClip(VideoEditorClip clip, double requestedStart)
    {
        // Ignored while busy, for a clip not in the list, or for a non-finite start.
        if (IsBusy || !Clips.Contains(clip) || !double.IsFinite(requestedStart))
            return;
        var layout = PlanMove(clip, requestedStart);
        ApplyEdit(() =>
        {
            double previousEnd = 0;
            for (int i = 0; i < layout.Count; i++)
            {
                var item = layout[i];
                // Reorders the collection to the plan's order and turns offsets back into gaps;
                // Math.Max keeps a gap from going negative if planned clips overlap.
                Clips.Move(Clips.IndexOf(item.Clip), i);
                item.Clip.GapBefore = Math.Max(0, item.Offset - previousEnd);
                previousEnd = item.Offset + item.Clip.OutputDuration;
            }
            if (AutoCloseGaps)
                CloseGaps();
        });
        SelectedClip = clip;
    }

    public async Task AddFilesAsync(IEnumerable<string> paths)
    {
        if (IsBusy) return;
        // This BeginEdit spans the whole import, so every clip it adds undoes as a single step.
        BeginEdit();
        using var operation = BeginOperation("Preparing video tools…");
        var errors = new List<string>();
        try
        {
            await _service.EnsureAvailableAsync(operation.Token);
            foreach (var path in paths)
            {
                // Cancellation is checked between files as well as inside each service call.
                operation.Token.ThrowIfCancellationRequested();
                Status = "Adding " + Path.GetFileName(path) + "…";
                try
                {
                    var media = await _service.ReadAsync(path, operation.Token);
                    var data = await _service.CreateThumbnailAsync(media, operation.Token);
                    using var stream = new MemoryStream(data);
                    var image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad makes EndInit read the whole stream so it can be disposed at the end
                    // of this block; Freeze lets the image be used from other threads.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = stream;
                    image.EndInit();
                    image.Freeze();
                    var clip = new VideoEditorClip(media, image);
                    Clips.Add(clip);
                    SelectedClip = clip;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { errors.Add(Path.GetFileName(path) + ": " + ex.Message); }
            }
            // Failed files are listed one per line; a fully successful import clears the status.
            Status = errors.Count > 0 ? string.Join(Environment.NewLine, errors) : "";
        }
        catch (OperationCanceledException) { Status = "Import cancelled."; }
        catch (Exception ex) { Status = ex.Message; }
        finally
        {
            EndOperation();
            // EndEdit runs after the operation ends so the history commands re-evaluate with
            // IsBusy already false.
            EndEdit();
        }
    }

    private CancellationTokenSource BeginOperation(string text)
    {
        // Replaces any previous source without cancelling it; callers rely on IsBusy checks and
        // command guards to avoid overlap.
        _operation = new CancellationTokenSource();
        Status = text;
        Progress = 0;
        IsBusy = true;
        return _operation;
    }

    private void EndOperation()
    {
        _operation = null;
        IsBusy = false;
        IsExporting = false;
    }

    private void ClipsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        var firstClip = Clips.FirstOrDefault();
        // Render settings are re-initialized from the first clip's media on every change to the
        // collection.
        if (firstClip is not null)
            RenderSettings.Initialize(firstClip.Media);
        // Unsubscribes clips no longer present and subscribes new ones; the HashSet prevents a
        // clip being subscribed twice.
        foreach (var stale in _subscribed.Where(c => !Clips.Contains(c)).ToArray())
        {
            stale.PropertyChanged -= ClipChanged;
            _subscribed.Remove(stale);
        }
        foreach (var clip in Clips)
            if (_subscribed.Add(clip))
                clip.PropertyChanged += ClipChanged;
        RefreshDuration();
        OnPropertyChanged(nameof(HasClips));
        ExportCommand.NotifyCanExecuteChanged();
        SplitCommand.NotifyCanExecuteChanged();
        TogglePlaybackCommand.NotifyCanExecuteChanged();
        StopPlaybackCommand.NotifyCanExecuteChanged();
    }

    private readonly HashSet<VideoEditorClip> _subscribed = [];
    private void ClipChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Length and gap changes made outside ApplyEdit refresh the duration at once; inside an
        // edit RefreshDuration returns early.
        if (e.PropertyName is nameof(VideoEditorClip.OutputDuration) or nameof(VideoEditorClip.GapBefore))
            RefreshDuration();
        if (e.PropertyName == nameof(VideoEditorClip.Speed) && sender == SelectedClip)
            OnPropertyChanged(nameof(SelectedClipSpeed));
    }

    private void RefreshDuration(bool notifyComposition = true)
    {
        if (_editingClips)
            return;
        // Pulls the playhead back when the timeline got shorter than its position.
        Position = Math.Min(Position, Duration);
        OnPropertyChanged(nameof(Duration));
        OnPropertyChanged(nameof(DurationText));
        OnPropertyChanged(nameof(PlaybackDurationText));
        OnPropertyChanged(nameof(PositionText));
        if (notifyComposition)
            CompositionChanged?.Invoke(this, EventArgs.Empty);
    }

    partial void OnSelectedClipChanged(VideoEditorClip? value)
    {
        RemoveSelectedCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(SelectedClipSpeed));
        OnPropertyChanged(nameof(CanChangeClipSpeed));
    }
    partial void OnPositionChanged(double value)
    {
        OnPropertyChanged(nameof(PlaybackPositionText));
        OnPropertyChanged(nameof(PositionText));
    }
    /// <summary>
    /// Toggling AutoCloseGaps is its own undo step: the changing hook opens an edit and the changed
    /// hook closes it after any gap closing.
    /// </summary>
    partial void OnAutoCloseGapsChanging(bool value)
        => BeginEdit();
    partial void OnAutoCloseGapsChanged(bool value)
    {
        // During a restore BeginEdit returned early as well, so skipping EndEdit here keeps the
        // depth balanced.
        if (_restoringHistory)
            return;
        try
        {
            if (value)
                CloseGaps();
        }
        finally
        {
            EndEdit();
        }
    }
    partial void OnIsBusyChanged(bool value)
    {
        if (value)
            RenderSettings.IsOpen = false;
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(CanChangeClipSpeed));
        ExportCommand.NotifyCanExecuteChanged();
        RemoveSelectedCommand.NotifyCanExecuteChanged();
        SplitCommand.NotifyCanExecuteChanged();
        CancelCommand.NotifyCanExecuteChanged();
        TogglePlaybackCommand.NotifyCanExecuteChanged();
        StopPlaybackCommand.NotifyCanExecuteChanged();
        NotifyHistoryCommands();
    }

    partial void OnTimelineZoomChanged(double value)
    {
        ZoomInCommand.NotifyCanExecuteChanged();
        ZoomOutCommand.NotifyCanExecuteChanged();
    }

    private EditSnapshot CaptureEdit()
        => new(Clips.Select(c => new ClipState(c, c.Start, c.End, c.GapBefore, c.Speed)).ToArray(),
            SelectedClip, Position, AutoCloseGaps);

    internal void BeginEdit()
    {
        if (_restoringHistory) return;
        // Only the outermost call captures the before-state.
        if (_editDepth++ != 0) return;
        _editBefore = CaptureEdit();
        NotifyHistoryCommands();
    }

    internal void EndEdit()
    {
        // An EndEdit with no open edit is ignored instead of driving the depth negative.
        if (_restoringHistory || _editDepth == 0 || --_editDepth != 0) return;
        var before = _editBefore;
        _editBefore = null;
        var after = CaptureEdit();
        // A history entry is pushed only if clip fields or AutoCloseGaps changed; any new entry
        // clears the redo stack.
        if (before is not null && (before.AutoCloseGaps != after.AutoCloseGaps
                                   || !before.Clips.SequenceEqual(after.Clips)))
        {
            PushHistory(_undoHistory, before);
            _redoHistory.Clear();
        }
        NotifyHistoryCommands();
    }

    private readonly List<EditSnapshot> _undoHistory = [], _redoHistory = [];
    /// <summary>
    /// Undo and redo are unavailable while busy or while an edit such as an import is still open.
    /// </summary>
    private bool CanUndo() => CanEdit && _editDepth == 0 && _undoHistory.Count > 0;
    private bool CanRedo() => CanEdit && _editDepth == 0 && _redoHistory.Count > 0;
    [RelayCommand(CanExecute = nameof(CanUndo))]
    private void Undo()
    {
        if (CanUndo()) RestoreHistory(_undoHistory, _redoHistory);
    }

    [RelayCommand(CanExecute = nameof(CanRedo))]
    private void Redo()
    {
        if (CanRedo()) RestoreHistory(_redoHistory, _undoHistory);
    }

    private void RestoreHistory(List<EditSnapshot> from, List<EditSnapshot> to)
    {
        var snapshot = from[^1];
        // The present state goes onto the opposite stack so the step can be reversed again.
        PushHistory(to, CaptureEdit());
        from.RemoveAt(from.Count - 1);
        _restoringHistory = true;
        // Suppresses per-change duration refreshes while the list is rebuilt; a single refresh
        // follows in the finally block.
        _editingClips = true;
        try
        {
            Clips.Clear();
            foreach (var state in snapshot.Clips)
            {
                // Start is zeroed first so Start never exceeds the End being assigned, as long as
                // the saved End is not negative; then both saved values are applied.
                state.Clip.Start = 0;
                state.Clip.End = state.End;
                state.Clip.Start = state.Start;
                state.Clip.GapBefore = state.GapBefore;
                state.Clip.Speed = state.Speed;
                Clips.Add(state.Clip);
            }
            // Reassigning AutoCloseGaps does not close gaps here because the changed hook returns
            // early while restoring.
            AutoCloseGaps = snapshot.AutoCloseGaps;
            SelectedClip = snapshot.Selection;
            Position = snapshot.Position;
            OnPropertyChanged(nameof(SelectedClipSpeed));
        }
        finally
        {
            _editingClips = false;
            _restoringHistory = false;
            RefreshDuration();
            NotifyHistoryCommands();
        }
    }

    private static void PushHistory(List<EditSnapshot> history, EditSnapshot snapshot)
    {
        history.Add(snapshot);
        // Example: the 101st push removes index 0, so the stack keeps the 100 most recent
        // snapshots.
        if (history.Count > HistoryLimit)
            history.RemoveAt(0);
    }

    private void NotifyHistoryCommands()
    {
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
    }
}
