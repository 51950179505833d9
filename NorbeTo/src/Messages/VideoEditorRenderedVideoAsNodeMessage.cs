using CommunityToolkit.Mvvm.Messaging.Messages;

namespace NorbeTo.Messages;

/// <summary>
/// Send when a new rendered video from VideoEditorCli file received.
/// </summary>
public sealed class VideoEditorRenderedVideoAsNodeMessage(string path) : ValueChangedMessage<string>(path)
{
}
