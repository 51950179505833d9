using System.Windows.Media.Imaging;

namespace NorbeTo.Messages;

/// <summary>
/// Send when a new rendered image from PainterCli file received.
/// </summary>
public sealed class PainterRenderedImageAsNodeMessage(BitmapSource value) : CommunityToolkit.Mvvm.Messaging.Messages.ValueChangedMessage<BitmapSource>(value)
{
}
