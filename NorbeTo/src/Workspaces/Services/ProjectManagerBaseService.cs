using CommunityToolkit.Mvvm.Messaging;
using NodeEditor.Api;
using NodeEditor.Enums;
using NodeEditor.Models;
using NodeEditor.ViewModels;
using NorbeTo.Core.Services;
using NorbeTo.Core.ExternalClients.Server;
using NorbeTo.Core.ImageGeneration.Dto;
using NorbeTo.Core.Workspaces;
using NorbeTo.Domain.ImageGeneration;
using NorbeTo.Helpers.Linq;
using NorbeTo.Messages;
using NorbeTo.Services;
using NorbeTo.Services.Generation;
using NorbeTo.UserControls.Painter.Application;
using NorbeTo.Views.Pages;
using NorbeTo.Workspaces.Legacy;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace NorbeTo.Workspaces.Services;

public sealed class ProjectManagerBaseService : IProjectManagerService
{
    private readonly ServerHttpClient _serverHttpClient;
    private readonly ApplicationUpdateManager _applicationUpdateManager;
    private readonly IContentDialogManager _dialogManager;
    private readonly INavigationService _navigationService;
    private readonly IGenerationNodePresenterService _generationNodePresenterService;
    private readonly IProjectServiceFactory _projectServiceFactory;

    public ProjectDefinition CurrentProject { get; private set; } = new();
    /// <summary>
    /// A project counts as open once it has a save origin or a non-blank name, so a fresh
    /// ResetProject state reports no current project.
    /// </summary>
    internal bool HasCurrentProject => CurrentProject.Source.HasValue || !string.IsNullOrWhiteSpace(CurrentProject.Name);
    internal bool IsUnsaved { get; private set; }
    /// <summary>
    /// Incremented whenever the document is replaced or its save origin changes, so async work
    /// started under an older value can tell it no longer targets the same project.
    /// </summary>
    internal int ActiveProjectContextId { get; private set; }
    /// <summary>
    /// Single-slot gate: at most one holder runs a guarded project operation at a time.
    /// </summary>
    internal SemaphoreSlim OperationLock { get; } = new(1, 1);

    public ProjectManagerBaseService(
        ServerHttpClient serverHttpClient,
        ApplicationUpdateManager applicationUpdateManager,
        IContentDialogManager dialogManager,
        INavigationService navigationService,
        IGenerationNodePresenterService generationNodePresenterService,
        IProjectServiceFactory projectServiceFactory)
    {
        _serverHttpClient = serverHttpClient ?? throw new ArgumentNullException(nameof(serverHttpClient));
        _applicationUpdateManager = applicationUpdateManager ?? throw new ArgumentNullException(nameof(applicationUpdateManager));
        _dialogManager = dialogManager ?? throw new ArgumentNullException(nameof(dialogManager));
        _navigationService = navigationService ?? throw new ArgumentNullException(nameof(navigationService));
        _generationNodePresenterService = generationNodePresenterService ?? throw new ArgumentNullException(nameof(generationNodePresenterService));
        _projectServiceFactory = projectServiceFactory ?? throw new ArgumentNullException(nameof(projectServiceFactory));
    }

    public void ResetProject()
    {
        ReplaceProject(new ProjectDefinition());
        MarkUnsaved(false);
    }

    public void SetCurrentProject(string projectName)
    {
        ReplaceProject(new ProjectDefinition
        {
            Name = projectName
        });
    }

    private void ReplaceProject(ProjectDefinition project)
    {
        CurrentProject = project;
        // Bumped on every replacement, even when the new definition looks identical, so pending
        // work tied to the old document is always invalidated.
        ActiveProjectContextId++;
        PublishProjectTitle();
    }

    private void PublishProjectTitle() =>
        WeakReferenceMessenger.Default.Send(new AppTitleProjectName(CurrentProject.Name, CurrentProject.Source));

    internal void RenameCurrentProject(string name, DateTime updatedAt)
    {
        CurrentProject.Name = name;
        CurrentProject.UpdatedAt = updatedAt;
        PublishProjectTitle();
    }

    public void MarkUnsaved(bool isUnsaved = true)
    {
        // Repeated calls with the same state send no message, so title listeners only see real
        // transitions.
        if (IsUnsaved == isUnsaved)
        {
            return;
        }

        IsUnsaved = isUnsaved;
        WeakReferenceMessenger.Default.Send(new AppTitleProjectIsUnsaved(isUnsaved));
    }

    /// <summary>
    /// Resolves the current project's destination. Normal save reuses its stored origin. Save As asks even when one origin already exists.
    /// </summary>
    public async Task<IProjectService?> SelectServiceAsync(bool chooseDestination = false)
    {
        // Use a local snapshot so asynchronous dialogs cannot operate on a replacement document after a new project starts.
        var document = CurrentProject;
        // Save As discards the stored origin so the destination dialog always opens; a null dialog
        // result leaves the source null and the method returns null.
        var source = chooseDestination ? null : document.Source;
        source ??= await _dialogManager.ShowProjectSaveDestinationAsync();

        // If another project replaced the document while the dialog was open, nothing is returned
        // rather than a service for the wrong project.
        return source is not null && ReferenceEquals(document, CurrentProject) ? _projectServiceFactory.Get(source.Value) : null;
    }

    public async Task<bool> UnsavedInfo()
    {
        // Drawings are confirmed first; declining them aborts before the unsaved-project dialog
        // ever appears.
        if (!await ConfirmDiscardUnsavedDrawingsAsync())
        {
            return false;
        }

        if (!IsUnsaved)
        {
            return true;
        }

        var result = await _dialogManager.ShowAsync(DialogKey.UnsavedChanges);
        // Secondary means discard, so the caller may proceed without saving.
        if (result == ContentDialogResult.Secondary)
        {
            return true;
        }

        // Any other result, a cancelled destination choice, or a failed save all report false,
        // keeping the current project open.
        return result == ContentDialogResult.Primary
            && await SelectServiceAsync() is { } service
            && await service.SaveAsync();
    }

    public async Task<bool> ConfirmDiscardUnsavedDrawingsAsync()
    {
        if (!PainterSession.HasUnsavedDrawings())
            return true;

        var result = await _dialogManager.ShowAsync(DialogKey.UnsavedDrawings);
        if (result != ContentDialogResult.Primary)
            return false;

        // Project state may still reference bitmaps. Clear that state before the cache is invalidated.
        WeakReferenceMessenger.Default.Send(new DiscardUnsavedDrawingsMessage());
        PainterSession.DiscardUnsavedDrawings();
        return true;
    }

    /// <summary>
    /// Builds a consistent versioned project snapshot from the current editor state.
    /// </summary>
    internal ProjectDefinition CaptureProject(
        string name,
        ProjectDefinition.ProjectSource? source)
    {
        // The current project's Id is reused so a capture for a save stays the same project rather
        // than a new one.
        var project = ProjectMapper.FromClient(
            EditorApi.Instance,
            CurrentProject.Id,
            name,
            _applicationUpdateManager.Version);
        project.Source = source;
        // A committed open keeps its authoritative timestamps even when the user immediately saves the opened project back.
        if (CurrentProject.CreatedAt != default)
        {
            project.CreatedAt = CurrentProject.CreatedAt;
        }

        return project;
    }

    /// <summary>
    /// The cover of a cloud save: the newest node output (or input) with a thumbnail, as its URL
    /// and media id; null when no node has one.
    /// </summary>
    internal Task<(string? Url, Guid? BlobId)?> CaptureProjectCoverAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var cover = NodesHelper.GetLatestProjectCover(EditorApi.Instance);
        return Task.FromResult<(string? Url, Guid? BlobId)?>(
            cover is { } found ? (found.ThumbnailUrl, found.WorkId) : null);
    }

    /// <summary>
    /// Takes a finished cloud save into the current project, as a local save does: clean only when
    /// the editor still holds the saved content.
    /// </summary>
    internal bool AcceptSaved(ProjectDefinition document, ProjectDefinition saved)
    {
        var finalized = IsCurrentContent(document);
        UpdateProjectInfo(saved, !finalized);
        return finalized;
    }

    /// <summary>
    /// Compares source-relevant project content. Metadata owned by the active service remains outside the comparison.
    /// </summary>
    internal bool IsCurrentContent(ProjectDefinition snapshot)
    {
        var current = CaptureProject(snapshot.Name, snapshot.Source);
        // Copying the snapshot's timestamps keeps them out of the comparison; otherwise every
        // capture would differ from a saved snapshot.
        current.CreatedAt = snapshot.CreatedAt;
        current.UpdatedAt = snapshot.UpdatedAt;
        // Equality is by serialized JSON, so it depends on identical property order and values,
        // including collection order.
        return JsonSerializer.Serialize(current) == JsonSerializer.Serialize(snapshot);
    }

    internal void UpdateProjectInfo(ProjectDefinition snapshot, bool isUnsaved)
    {
        // A changed origin means a different save target, so in-flight work bound to the old one
        // is invalidated as if the project were replaced.
        if (CurrentProject.Source != snapshot.Source)
        {
            ActiveProjectContextId++;
        }

        CurrentProject.Source = snapshot.Source;
        CurrentProject.Name = snapshot.Name;
        CurrentProject.CreatedAt = snapshot.CreatedAt;
        CurrentProject.UpdatedAt = snapshot.UpdatedAt;
        CurrentProject.CoverUrl = snapshot.CoverUrl;
        PublishProjectTitle();
        MarkUnsaved(isUnsaved);
    }

    /// <summary>
    /// Applies a freshly downloaded cloud project as an undoable update to the current graph. Nodes and connections are reconciled
    /// by ID so selections can survive, while repeated IDs or dangling references are rejected before editor state changes.
    /// </summary>
    internal void UpdateFromCloud(ProjectDefinition project, Action onUndo, Action onRedo)
    {
        var editor = EditorApi.Instance;
        project = LegacyProjectConverter.ConvertToCurrent(project);
        // Starts from the ports of the current editor state; downloaded ports with the same Id
        // overwrite them, new ones are added.
        var ports = CaptureProject(CurrentProject.Name, CurrentProject.Source).Ports
            .ToDictionary(port => port.Id);
        foreach (var port in project.Ports)
        {
            ports[port.Id] = port;
        }

        // CreateNodes requires the complete port list because preserved source ports may be referenced by newly rebuilt nodes.
        var downloadedNodes = ProjectMapper.CreateNodes(new ProjectDefinition
        {
            Nodes = project.Nodes,
            Ports = ports.Values.ToList()
        })
            .ToDictionary(node => node.Id);

        var nodes = new List<NodeViewModel>();
        foreach (var node in editor.Nodes)
        {
            // Removing matches leaves only nodes absent from the editor in downloadedNodes, which
            // are appended afterwards; existing order is kept and local-only nodes survive.
            if (downloadedNodes.Remove(node.Id, out var updated))
            {
                updated.IsSelected = node.IsSelected;
                nodes.Add(updated);
            }
            else
            {
                nodes.Add(node);
            }
        }

        // This is the only editor-wide validation pass. It intentionally completes before UpdateGraphWithHistory mutates state.
        nodes.AddRange(downloadedNodes.Values);

        // ToDictionary throws if two nodes share an Id, which also stops the merge before any
        // editor change.
        var nodePorts = nodes.ToDictionary(
            node => node.Id,
            node => node.Ports.Select(port => port.Id).ToHashSet());
        var allPortIds = new HashSet<Guid>();
        // HashSet.Add returns false on a repeat, so a port Id listed under two nodes fails fast.
        if (nodes.SelectMany(node => node.Ports).Any(port => !allPortIds.Add(port.Id)))
        {
            throw new InvalidDataException("The cloud project contains a port assigned to more than one node.");
        }

        var downloadedConnections = project.Connections
            .Select(ProjectMapper.CreateConnection)
            .ToDictionary(connection => connection.Id);

        var connections = new List<Connection>();
        foreach (var connection in editor.Connections)
        {
            if (downloadedConnections.Remove(connection.Id, out var updated))
            {
                updated.IsSelected = connection.IsSelected;
                connections.Add(updated);
            }
            else
            {
                connections.Add(connection);
            }
        }

        connections.AddRange(downloadedConnections.Values);

        foreach (var connection in connections)
        {
            // Every connection, local or downloaded, must point at an existing node that owns the
            // named port on both ends.
            if (!nodePorts.TryGetValue(connection.StartNodeId, out var startPorts)
                || !startPorts.Contains(connection.StartPortId)
                || !nodePorts.TryGetValue(connection.EndNodeId, out var endPorts)
                || !endPorts.Contains(connection.EndPortId))
            {
                throw new InvalidDataException("The cloud project contains a connection with a missing node or port.");
            }
        }

        editor.UpdateGraphWithHistory(
            nodes,
            connections,
            () =>
            {
                onUndo();
                // Undo and redo both leave the graph differing from any stored copy, so the
                // project is always marked unsaved afterwards.
                MarkUnsaved(true);
            },
            () =>
            {
                onRedo();
                MarkUnsaved(true);
            });
    }

    internal async Task ApplyToEditorAsync(ProjectDefinition project, bool merge, CancellationToken ct)
    {
        // Node creation, graph mutation, and selection all belong on the UI thread.
        await Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            // Checked inside the dispatcher callback because cancellation may arrive while the
            // work waits in the Background queue.
            ct.ThrowIfCancellationRequested();
            project = LegacyProjectConverter.ConvertToCurrent(project);

            _navigationService.Navigate(typeof(RendererPage));

            var editor = EditorApi.Instance;
            var added = await ProjectMapper.ApplyToClient(editor, project, merge);
            // Job status is refreshed after the nodes exist so restored processing nodes can be
            // resolved against the server. The graph is applied by now, so a cancelled refresh
            // leaves the nodes as they are and the load still completes.
            try
            {
                await RefreshProcessingNodesAsync(editor, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
            }
            var focus = added.GetSelectedOrLatestNode() ?? added.FirstOrDefault();
            if (focus is not null)
            {
                editor.ZoomToNode(focus.Id, targetScale: 0.8, padding: 20, durationMs: 400);
            }

            // A merge adds content into the current project, so its identity and origin are kept
            // and it becomes unsaved; a full load becomes the new clean project.
            if (!merge)
            {
                ReplaceProject(project);
            }

            MarkUnsaved(merge);
            // History is cleared last so the load itself cannot be undone.
            editor.ResetHistory();
        }, DispatcherPriority.Background).Task.Unwrap();
    }

    private async Task RefreshProcessingNodesAsync(EditorApi editor, CancellationToken ct)
    {
        // Only media nodes still processing or glowing with a recorded attempt Id are queried; an
        // empty Guid has no server job.
        var processingNodes = editor.Nodes
            .OfType<MediaNodeViewModel>()
            .Where(node => node.IsProcessing || node.BorderEffect == NodeBorderEffect.Glow)
            .Select(node => new
            {
                NodeId = node.Id,
                WorkflowItem = node.Payload as InferenceWorkflowItem
            })
            .Where(item => item.WorkflowItem != null && item.WorkflowItem.InferenceAttemptId != Guid.Empty)
            .ToList();

        // No request is made when nothing is pending.
        if (processingNodes.Count == 0)
        {
            return;
        }

        var request = new InferenceAttemptsStatusRequest
        {
            InferenceAttemptIds = processingNodes.Select(item => item.WorkflowItem!.InferenceAttemptId).Distinct().ToList(),
        };

        // The HTTP call runs off the UI thread; the await returns to the dispatcher before nodes
        // are updated.
        var result = await Task.Run(async () => await _serverHttpClient.GetInferenceAttemptsStatus(request, ct), ct);
        // A failed or empty status reply leaves nodes as they were and raises no error.
        if (!result.Succeeded || result.Value is null)
        {
            return;
        }

        foreach (var workflowItem in result.Value)
        {
            // If several nodes share one attempt Id, only the first listed node receives the
            // result.
            var processingNode = processingNodes.FirstOrDefault(item => item.WorkflowItem!.InferenceAttemptId == workflowItem.InferenceAttemptId);
            if (processingNode == null)
            {
                continue;
            }

            if (workflowItem.Status == InferenceJobStatus.Succeeded)
            {
                _generationNodePresenterService.SetSucceeded(workflowItem, processingNode.NodeId);
            }
            else if (workflowItem.Status is InferenceJobStatus.Failed or InferenceJobStatus.Cancelled or InferenceJobStatus.ReviewRejected)
            {
                _generationNodePresenterService.SetFailed(workflowItem, processingNode.NodeId);
            }
        }
    }
}
