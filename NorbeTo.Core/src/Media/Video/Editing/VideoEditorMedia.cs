namespace NorbeTo.Core.Media.Video.Editing;

/// <summary>
/// A video file opened in the video editor, with what was read of its stream.
/// </summary>
public sealed record VideoEditorMedia(string FilePath, double DurationSeconds, int Width, int Height, double FrameRate);

/// <summary>
/// A part of a media placed on the timeline: the span Start..End of the media (in its own
/// seconds), an empty gap before it, and the speed it plays at.
/// </summary>
public sealed record VideoEditorSegment(VideoEditorMedia Media, double Start, double End, double GapBefore, double Speed);
