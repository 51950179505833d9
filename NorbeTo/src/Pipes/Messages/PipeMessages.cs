/*
 * Messenger payloads the named-pipe service publishes: an instant-render request that carries the
 * decoded bitmap as Value along with its plugin, prompt and engine id, and image or workspace
 * paths to open.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using NorbeTo.Pipes.Enums;
using System;

namespace NorbeTo.Pipes.Messages;

internal sealed class PipeInstantRenderMessage(
    System.Windows.Media.Imaging.BitmapImage value,
    PluginType pluginType,
    string prompt,
    Guid engineId) : ValueChangedMessage<System.Windows.Media.Imaging.BitmapImage>(value)
{
    public PluginType PluginType { get; } = pluginType;
    public string Prompt { get; } = prompt;
    public Guid EngineId { get; } = engineId;
}

internal sealed class PipeOpenImageFileMessage(string filePath) : ValueChangedMessage<string>(filePath);
internal sealed class PipeOpenWorkspaceMessage(string filePath) : ValueChangedMessage<string>(filePath);
