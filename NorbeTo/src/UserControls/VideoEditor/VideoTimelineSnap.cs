/*
 * A timeline position paired with an optional, possibly absent target value.
 */
namespace NorbeTo.UserControls.VideoEditor;

public readonly record struct VideoTimelineSnap(double Position, double? Target);
