/*
 * A record holding a node id and an optional local model path is wrapped as one message value.
 */
using System;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace NorbeTo.Messages;

public sealed record Model3dViewerSaveModelRequest(Guid NodeId, string? modelLocalPath);

public sealed class Model3dViewerSaveModelRequestedMessage(Model3dViewerSaveModelRequest value)
    : ValueChangedMessage<Model3dViewerSaveModelRequest>(value);
