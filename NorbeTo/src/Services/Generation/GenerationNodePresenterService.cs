/*
 * Drives how a generation shows up on node-editor canvas nodes across its lifecycle.
 * PendingGeneration turns a placeholder (dummy) node into a pending node and stores the workflow
 * item as its payload. UpdateProgress later finds that node by the payload's attempt id to refresh
 * its status text. At the end, exactly one of four paths runs. SetSucceeded and SetFailed turn the
 * dummy into a real media node, and SetFailedInternal and Reset put the dummy back to an idle
 * state. UI changes go through the WPF dispatcher, while file resolution, blurring and saving run
 * on background tasks.
 */
using System.Threading;
using System.Windows;
using NodeEditor.Api;
using NodeEditor.Enums;
using NodeEditor.ViewModels;
using NodeEditor.Wpf.Enums;
using NorbeTo.Core.Generation.Models;
using NorbeTo.Core.ImageGeneration.Dto;
using NorbeTo.Core.Media;
using NorbeTo.Core.Models;
using NorbeTo.Core.Services.Abstractions;
using NorbeTo.Core.Utils;
using NorbeTo.Domain;
using NorbeTo.Domain.Media;
using NorbeTo.Extensions;

namespace NorbeTo.Services.Generation;

/// <inheritdoc cref="IGenerationNodePresenterService"/>
public sealed class GenerationNodePresenterService : IGenerationNodePresenterService
{
    private readonly IFileResolver _fileResolver;
    private readonly IUserPreferencesService _preferences;
    private readonly IUnwatchedService _unwatchedService;
    private readonly IMediaUpdateWaiter _mediaUpdateWaiter;

    /// <inheritdoc cref="IGenerationNodePresenterService.UnwatchedCountChanged"/>
    public event Action<int>? UnwatchedCountChanged;

    /// <summary>
    /// Initializes a new instance.
    /// </summary>
    public GenerationNodePresenterService(
        IFileResolver fileResolver,
        IUserPreferencesService prefs,
        IUnwatchedService unwatchedService,
        IMediaUpdateWaiter mediaUpdateWaiter)
    {
        _fileResolver = fileResolver ?? throw new ArgumentNullException(nameof(fileResolver));
        _preferences = prefs ?? throw new ArgumentNullException(nameof(prefs));
        _unwatchedService = unwatchedService ?? throw new ArgumentNullException(nameof(unwatchedService));
        _mediaUpdateWaiter = mediaUpdateWaiter ?? throw new ArgumentNullException(nameof(mediaUpdateWaiter));
    }

    /// <inheritdoc cref="IGenerationNodePresenterService.PendingGeneration"/>
    public async Task PendingGeneration(
        InferenceWorkflowItem workflowItem,
        MediaGenerationRequest request,
        ImageDetails imageDetails,
        Guid dummyNodeId)
    {
        // Picks the placeholder icon from the requested output kind; any kind outside the four
        // listed gets no icon.
        var centerIcon = request.OutputMediaKind switch
        {
            MediaKind.Image => NodeIcon.Image,
            MediaKind.Video => NodeIcon.Video,
            MediaKind.Audio => NodeIcon.Audio,
            MediaKind.Text => NodeIcon.Text,
            _ => NodeIcon.None
        };

        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // The lookup runs on the UI thread, and if the node is gone by then, nothing is
            // changed.
            var targetNode = EditorApi.Instance.Nodes
                .OfType<MediaNodeViewModel>()
                .FirstOrDefault(n => n.Id == dummyNodeId);

            if (targetNode != null)
            {
                // The payload set here is what UpdateProgress matches on, so a node that never
                // passed through this call receives no progress text.
                EditorApi.Instance.UpdateCustomNode(
                    nodeId: dummyNodeId,
                    imageUrl: imageDetails.BlurredThumbnailLocalPath,
                    centerIcon: centerIcon, 
                    payload: workflowItem,
                    borderEffect: NodeBorderEffect.Pending,
                    updatePayload: true);

                targetNode.IsSelected = false;
                EditorApi.Instance.RemoveUnusedPorts(dummyNodeId);
                EditorApi.Instance.SetAllIncomingConnectionsStyle(dummyNodeId, ConnectionVisualStyle.Pending);
            }
        });
    }

    /// <inheritdoc cref="IGenerationNodePresenterService.UpdateProgress"/>
    public void UpdateProgress(InferenceWorkflowItem message)
    {
        // Matched by the attempt id in the node payload, not by node id, because progress messages
        // carry no node id.
        var targetNode = EditorApi.Instance.Nodes
            .OfType<MediaNodeViewModel>()
            .FirstOrDefault(n => n.Payload is InferenceWorkflowItem workflowItem && workflowItem.InferenceAttemptId == message.InferenceAttemptId);

        if (targetNode == null)
            return;

        Application.Current.Dispatcher.Invoke(() =>
        {
            // The node's inner text shows the status, with the reported percentage once there is one.
            var statusDescription = message.Status.GetDescription();
            // For example, a progress of 45 yields the status description followed by " 45%".
            targetNode.InnerText = message.Progress.HasValue
                ? $"{statusDescription} {message.Progress.Value}%"
                : statusDescription;
        });
    }

    /// <inheritdoc cref="IGenerationNodePresenterService.SetSucceeded"/>
    public void SetSucceeded(InferenceWorkflowItem message, Guid nodeId)
    {
        // Fire-and-forget: this returns before the media wait and presentation finish, and
        // SetSucceededAsync swallows their exceptions.
        _ = SetSucceededAsync(message, nodeId);
    }

    private async Task SetSucceededAsync(InferenceWorkflowItem message, Guid nodeId)
    {
        try
        {
            // Only for a video with an output media id whose metadata is not video metadata or
            // whose output thumbnail is blank, it waits for the updated media record before
            // presenting.
            if (message.MediaKind == MediaKind.Video &&
                message.OutputMediaId is { } outputMediaId &&
                (message.Metadata is not VideoMetadata || string.IsNullOrWhiteSpace(message.OutputThumbnailUrl)))
            {
                var media = await _mediaUpdateWaiter.WaitAsync(outputMediaId);
                if (media != null)
                {
                    // Size and metadata are overwritten from the record, but the thumbnail only
                    // when the record has a non-blank one.
                    message.Width = media.Width;
                    message.Height = media.Height;
                    message.Metadata = media.Metadata;

                    if (!string.IsNullOrWhiteSpace(media.ThumbnailUrl))
                    {
                        message.OutputThumbnailUrl = media.ThumbnailUrl;
                    }
                }
            }

            // Runs even when the wait returned null, presenting whatever the message already
            // holds.
            PresentSucceeded(message, nodeId);
        }
        catch (Exception)
        {
        }
    }

    private void PresentSucceeded(InferenceWorkflowItem message, Guid nodeId)
    {
        // Converting the node must happen on the UI thread, and the converted node is captured for
        // the background work below.
        var node = Application.Current.Dispatcher.Invoke(() =>
        {
            var targetNode = FinalizeNode(nodeId);
            if (targetNode == null)
                return null;

            targetNode.MediaKind = message.MediaKind;

            return targetNode;
        });

        // With no output URL, the node is converted but its image, ports and style stay untouched,
        // nothing is saved and it is not marked unwatched.
        if (node == null || message.OutputFileUrl == null) 
            return;

        // Resolving, blurring and saving run off the UI thread; only the node edits below are sent
        // back to the dispatcher.
        _ = Task.Run(async () =>
        {
            try
            {
                var resolvedOutput = await _fileResolver.ResolveAsync(
                    message.OutputFileUrl,
                    message.MediaKind);

                if (resolvedOutput == null)
                    return;

                // Awaited before any node property changes, so the node keeps its current look
                // until blurring finishes.
                await ImageProcessing.BlurImage(resolvedOutput.LocalPath, 300, 30, 70, CancellationToken.None);

                // Set inside the dispatcher delegate before the port is built; kinds other than
                // video, image and audio keep NodeIcon.None.
                var outPortIcon = NodeIcon.None;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (message.MediaKind == MediaKind.Video)
                    {
                        // Video prefers the output thumbnail and falls back to the input
                        // thumbnail; if the output is deleted or both are blank, ImageUrl is left
                        // as it was.
                        var imageUrl = !string.IsNullOrWhiteSpace(message.OutputThumbnailUrl)
                            ? message.OutputThumbnailUrl
                            : message.InputThumbnailUrl;
                        if (!message.OutputIsDeleted && !string.IsNullOrWhiteSpace(imageUrl))
                        {
                            node.ImageUrl = imageUrl;
                        }
                        outPortIcon = NodeIcon.Video;
                    }
                    else if (message.MediaKind == MediaKind.Image)
                    {
                        // An image node shows the output file itself, so the center icon is
                        // cleared so it does not cover it.
                        node.CenterIcon = NodeIcon.None;
                        node.ImageUrl = message.OutputFileUrl;
                        outPortIcon = NodeIcon.Image;
                    }
                    else if (message.MediaKind == MediaKind.Audio)
                    {
                        node.ImageUrl = message.InputThumbnailUrl;
                        outPortIcon = NodeIcon.Audio;
                    }
                    else
                    {
                        node.ImageUrl = message.OutputThumbnailUrl;
                    }

                    // Lifted comparisons on nullable values are false when a dimension is missing,
                    // so .Value below is only read when both are set and positive.
                    if (message.Height > 0 && message.Width > 0)
                    {
                        var (scaledProductWidth, scaledProductHeight) = Calculations.RecalculateDimensions(
                            message.Width.Value,
                            message.Height.Value,
                            300);

                        node.Height = scaledProductHeight;
                        node.Width = scaledProductWidth;
                    }

                    // Only image and video outputs get an output port.
                    if (message.OutputMediaId.HasValue) 
                    {
                        if (message.MediaKind == MediaKind.Image || message.MediaKind == MediaKind.Video)
                        {
                            // The port is skipped if an output port with the same media id
                            // (case-insensitive) already exists, so repeated success messages do
                            // not add duplicates.
                            if (node.Ports.All(port => port.Type != PortType.Output ||
                                                       !string.Equals(port.CustomId, message.OutputMediaId.ToString(),
                                                           StringComparison.OrdinalIgnoreCase)))
                            {
                                var outputPort = new PortViewModel
                                {
                                    Type = PortType.Output,
                                    Category = message.MediaKind.ToString(),
                                    CustomId = message.OutputMediaId.ToString(),
                                    Icon = outPortIcon
                                };

                                node.AddPortAndRefresh(outputPort);
                            }
                        }
                    }

                    // The final message replaces the pending payload, and the processing and
                    // pending visuals are cleared together with the connection style.
                    node.Payload = message;
                    node.IsProcessing = false;
                    node.BorderEffect = NodeBorderEffect.None;
                    EditorApi.Instance.SetAllIncomingConnectionsStyle(node.Id, ConnectionVisualStyle.Plain);
                });

                // Runs outside the dispatcher, and node.Name is read from this background thread.
                if (_preferences.SaveFilesOnComputer)
                {
                    _fileResolver.EnsureGeneratedOutputFile(
                        resolvedOutput.LocalPath, 
                        message.MediaKind, 
                        message.Prompt, 
                        node.Name,
                        message.InferenceAttemptId);
                }
                
                // Any exception earlier in this task is swallowed, so a failed resolve, blur or UI
                // update leaves the node not marked as unwatched.
                _unwatchedService.MarkUnwatched(node.Id);
            }
            catch (Exception)
            {
            }
        });
    }

    /// <inheritdoc cref="IGenerationNodePresenterService.SetFailed"/>
    public void SetFailed(InferenceWorkflowItem message, Guid nodeId)
    {
        // A backend failure still turns the dummy into a real node, keeping the error message as
        // payload and showing a cancel icon with the error text.
        var node = Application.Current.Dispatcher.Invoke(() =>
        {
            var targetNode = FinalizeNode(nodeId);

            if (targetNode == null)
                return null;
            
            EditorApi.Instance.SetAllIncomingConnectionsStyle(targetNode.Id, ConnectionVisualStyle.Plain);
            targetNode.InnerText = $"Credits refunded.\n" + message.Error;
            targetNode.IsProcessing = false;
            targetNode.BorderEffect = NodeBorderEffect.None;
            targetNode.ImageUrl = null;
            targetNode.CenterIcon = NodeIcon.Cancel;
            targetNode.Payload = message;

            return targetNode;
        });

        if (node != null)
        {
            // Marked after the dispatcher call returns, and only when a node was found.
            _unwatchedService.MarkUnwatched(node.Id);
        }
    }

    /// <inheritdoc cref="IGenerationNodePresenterService.SetFailedInternal"/>
    public void SetFailedInternal(Guid nodeId, string error)
    {
        // A client-side failure keeps the dummy node instead of converting it, clears its payload
        // and styles its incoming connections for removal.
        Application.Current.Dispatcher.Invoke(() =>
        {
            var targetNode = RestoreDummyNode(nodeId);

            if (targetNode == null)
                return;

            EditorApi.Instance.SetAllIncomingConnectionsStyle(targetNode.Id, ConnectionVisualStyle.Removal);
            targetNode.InnerText = $"Client error. Please try again\n" + error;
            targetNode.ImageUrl = null;
            targetNode.CenterIcon = NodeIcon.Cancel;
            targetNode.Payload = null;
        });
    }

    /// <inheritdoc cref="IGenerationNodePresenterService.Reset"/>
    public void Reset(Guid nodeId)
    {
        // Same restore as SetFailedInternal, but without touching text, image, icon or payload.
        Application.Current.Dispatcher.Invoke(() =>
        {
            var targetNode = RestoreDummyNode(nodeId);

            if (targetNode == null)
                return;

            EditorApi.Instance.SetAllIncomingConnectionsStyle(targetNode.Id, ConnectionVisualStyle.Removal);
        });
    }

    /// <summary>
    /// Only dummy nodes match, so a node already converted to a real media node is left alone and
    /// null is returned.
    /// </summary>
    private static DummyMediaNodeViewModel? RestoreDummyNode(Guid nodeId)
    {
        var targetNode = EditorApi.Instance.Nodes
            .OfType<DummyMediaNodeViewModel>()
            .FirstOrDefault(candidate => candidate.Id == nodeId);

        if (targetNode == null)
            return null;

        // The dummy-node delete call is made while the target still has its processing flag set,
        // and the flag is cleared only afterwards.
        EditorApi.Instance.DeleteDummyMediaNodes(isProcessing: false);
        targetNode.IsProcessing = false;
        targetNode.BorderEffect = NodeBorderEffect.None;

        return targetNode;
    }

    /// <summary>
    /// Returns a real media node unchanged, returns null when no media node has this id, and
    /// otherwise returns whatever the editor API gives back for converting the dummy.
    /// </summary>
    private static MediaNodeViewModel? FinalizeNode(Guid nodeId)
    {
        var targetNode = EditorApi.Instance.Nodes
            .OfType<MediaNodeViewModel>()
            .FirstOrDefault(candidate => candidate.Id == nodeId);

        if (targetNode is not DummyMediaNodeViewModel)
            return targetNode;

        return EditorApi.Instance.ConvertDummyMediaNodeToMediaNode(nodeId);
    }
}
