/*
 * A message that carries a BitmapImage value together with a PluginType, both fixed at
 * construction.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using NorbeTo.Pipes.Enums;
using System.Windows.Media.Imaging;

namespace NorbeTo.Pipes.Messages;

internal class PipeSendViewMessage(BitmapImage value, PluginType pluginType) : ValueChangedMessage<BitmapImage>(value)
{
    public PluginType PluginType { get; } = pluginType;
} 
