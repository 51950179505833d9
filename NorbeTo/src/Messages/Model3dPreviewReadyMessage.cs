/*
 * A record bundles a node id with two optional preview paths and is sent as one message value.
 */
using System;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace NorbeTo.Messages;

/// <summary>
/// Either path may be null.
/// </summary>
public sealed record Model3dPreviewReady(Guid NodeId, string? ViewportPreviewPath, string? PolishedPreviewPath);

public sealed class Model3dPreviewReadyMessage(Model3dPreviewReady value)
    : ValueChangedMessage<Model3dPreviewReady>(value);
