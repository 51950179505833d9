/*
 * A message that carries an image captured by the 3D viewer as its value.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using System.Windows.Media.Imaging;

namespace NorbeTo.Messages;

public sealed class Model3dViewerCapturedImageMessage(BitmapImage value)
    : ValueChangedMessage<BitmapImage>(value);
