namespace NorbeTo.Core.Media.Video.Ffmpeg;

/// <summary>
/// A video's frame size and the path of a thumbnail image made from it.
/// </summary>
public sealed record VideoPreview(int Width, int Height, string ThumbnailPath);
