/*
 * Holds one media clip's trim range, playback speed and leading gap as observable properties.
 * Every setter ignores non-finite input and clamps the rest. Changes to the range re-raise notices
 * for the derived Duration, OutputDuration and RangeText. Snapshot copies the current values into
 * an editing segment.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using NorbeTo.Core.Media.Video.Editing;
using WpfMedia = System.Windows.Media;
namespace NorbeTo.UserControls.VideoEditor;
public sealed class VideoEditorClip : ObservableObject
{
    public const double MinimumDuration = 0.1;
    /// <summary>
    /// A new clip covers the whole media at normal speed, because _start and _gapBefore default to
    /// 0.
    /// </summary>
    public VideoEditorClip(VideoEditorMedia media, WpfMedia.ImageSource thumbnail)
    {
        _end = media.DurationSeconds;
        _speed = 1;
        Media = media;
        Thumbnail = thumbnail;
    }
    public VideoEditorMedia Media { get; }
    public WpfMedia.ImageSource Thumbnail { get; }
    public string Name => Path.GetFileName(Media.FilePath);
    public double Start
    {
        get => _start;
        set { if (!double.IsFinite(value)) return;
            // Start stays at least MinimumDuration before End. For example, with End 5, setting 7
            // stores 4.9.
            if (SetProperty(ref _start, Math.Clamp(value, 0, Math.Max(0, End - MinimumDuration)))) Changed(); }
    }
    public double End
    {
        get => _end;
        set { if (!double.IsFinite(value)) return;
            // If Start is 4.95 and the media lasts 5, the lower bound is capped at 5, so End
            // becomes 5.
            if (SetProperty(ref _end, Math.Clamp(value, Math.Min(Start + MinimumDuration, Media.DurationSeconds), Media.DurationSeconds))) Changed(); }
    }
    public double Duration => End - Start;
    public double OutputDuration => Duration / Speed;
    public double Speed
    {
        get => _speed;
        // Only OutputDuration depends on speed. For example, a 6 s range at 2× gives 3 s.
        set { if (!double.IsFinite(value)) return; if (!SetProperty(ref _speed, Math.Clamp(value, 0.25, 4))) return; OnPropertyChanged(nameof(OutputDuration)); }
    }
    public double GapBefore { get => _gapBefore; set { if (double.IsFinite(value)) SetProperty(ref _gapBefore, Math.Max(0, value)); } }
    public string RangeText => Format(Start) + " – " + Format(End);
    public VideoEditorSegment Snapshot() => new(Media, Start, End, GapBefore, Speed);
    private void Changed()
    {
        OnPropertyChanged(nameof(Duration));
        OnPropertyChanged(nameof(OutputDuration));
        OnPropertyChanged(nameof(RangeText));
    }
    public static string Format(double seconds)
        => TimeSpan.FromSeconds(Math.Max(0, seconds)).ToString(@"hh\:mm\:ss\.fff");
    private double _start, _end, _gapBefore, _speed;
}
