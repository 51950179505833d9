/*
 * Immutable pairing of an editor clip with a numeric offset value.
 */
namespace NorbeTo.UserControls.VideoEditor;

public sealed record VideoClipPlacement(VideoEditorClip Clip, double Offset);
