/*
 * Keeps the node editor's graph in step with the drawing tab. For a drawing identified by a Guid
 * key, it creates or reuses a bitmap "Preview" node, wires that node's output into the newest idle
 * dummy media node, and updates node icons and labels as the drawing's save state changes. When a
 * dirty drawing is rendered, the bitmap is written to a temp file and the preview node is
 * converted into a media node for that file. Every graph change re-syncs the dummy node from the
 * current prompt and engine selection, and most changes mark the project unsaved.
 */
using System.Windows.Media.Imaging;
using NodeEditor.Api;
using NodeEditor.ViewModels;
using NodeEditor.Wpf.Enums;
using NorbeTo.Core.Utils;
using NorbeTo.Domain;
using NorbeTo.Helpers.Linq;
using NorbeTo.ViewModels;
using NorbeTo.ViewModels.Renderer;
using NorbeTo.ViewModels.Renderer.Models;
using NorbeTo.Workspaces.Services;

namespace NorbeTo.Services.Nodes;

public class BitmapNodeService : ViewModelBase
{
    /// <summary>
    /// MarkUnsaved writes this label on a drawing media node. MarkSaved clears or replaces a label
    /// only while it still equals this text, compared case-insensitively, so other labels are left
    /// alone.
    /// </summary>
    private const string UnsavedDrawingInnerText = "drawing";
    /// <summary>
    /// Used for both width and height when no drawing media node with a positive size exists.
    /// </summary>
    private const int FallbackNodeSize = 280;

    private readonly IProjectManagerService _projectManager;
    private readonly PreviewViewModel _previewViewModel;
    private readonly RendererPromptState _rendererPromptState;
    private readonly DummyMediaNodeService _dummyMediaNodeService;
    private readonly EnginesViewModel _enginesViewModel;

    public BitmapNodeService(
        IProjectManagerService projectManager,
        PreviewViewModel previewViewModel,
        RendererPromptState rendererPromptState,
        DummyMediaNodeService dummyMediaNodeService,
        EnginesViewModel enginesViewModel)
    {
        // All five dependencies are required, and a null one throws at construction.
        _projectManager = projectManager ?? throw new ArgumentNullException(nameof(projectManager));
        _previewViewModel = previewViewModel ?? throw new ArgumentNullException(nameof(previewViewModel));
        _rendererPromptState = rendererPromptState ?? throw new ArgumentNullException(nameof(rendererPromptState));
        _dummyMediaNodeService = dummyMediaNodeService ?? throw new ArgumentNullException(nameof(dummyMediaNodeService));
        _enginesViewModel = enginesViewModel ?? throw new ArgumentNullException(nameof(enginesViewModel));
    }

    /// <summary>
    /// Returns the reused or newly created preview node. Returns null when the key is null or
    /// empty, when no idle dummy node exists, when the dummy has no free image input, or when the
    /// connection fails.
    /// </summary>
    public async Task<BitmapNodeViewModel?> AddDrawingMediaNode(DrawingNodePayload payload)
    {
        if (payload.DrawingKey is null ||
            payload.DrawingKey == Guid.Empty)
        {
            return null;
        }

        EditorApi editorApi = EditorApi.Instance;
        // Picks the most recently created dummy node that is not processing. LINQ ordering is
        // stable, so among equal timestamps the earliest one in Nodes wins.
        DummyMediaNodeViewModel? dummyNode = editorApi.Nodes
            .OfType<DummyMediaNodeViewModel>()
            .Where(a => !a.IsProcessing)
            .OrderByDescending(n => n.CreatedAt)
            .FirstOrDefault();
        
        if (dummyNode == null)
        {
            return null;
        }

        // Syncs the dummy with the current prompt and engine state even if the graph ends up
        // unchanged.
        RequestDummyMediaNodeSync(dummyNode);
        BitmapNodeViewModel? node = editorApi.Nodes.FindDrawingBitmapNode(payload.DrawingKey);

        if (node != null)
        {
            // A reused node keeps its own bitmap and takes the preview bitmap only when it has
            // none.
            node.Bitmap ??= _previewViewModel.DrawingPreviewBitmap;
            node.CenterIcon = NodeIcon.Media;
            node.InnerText = "Preview";
            
            // The second sync, the visual refresh, the cost estimate and the unsaved mark run only
            // when this call returns true. Otherwise the reused node is returned unchanged apart
            // from its icon and label.
            if (node.EnsureConnectedToDummy(dummyNode, MediaKind.Image))
            {
                RequestDummyMediaNodeSync(dummyNode);
                editorApi.RefreshConnectionsVisuals();
                _rendererPromptState.RefreshCostEstimate?.Invoke(true, false);
                _projectManager.MarkUnsaved();
            }
            
            return node;
        }

        // The free port is looked up before the node is created, so a dummy without an image input
        // never leaves a stray preview node behind.
        PortViewModel? inputPort = dummyNode.FindAvailableInputPort(MediaKind.Image);
        if (inputPort == null)
        {
            return null;
        }

        (int width, int height) = ResolveDrawingNodeSize(editorApi.Nodes, payload.DrawingKey);
        // The output port carries the drawing key as its custom id and "Image" as its category.
        // The dummy's id is passed positionally. The node cannot be resized and is bounded to
        // 20–600 in each dimension.
        node = await editorApi.CreateBitmapNodeAsync(
            innerText: "Preview",
            width: width,
            height: height,
            bitmap: _previewViewModel.DrawingPreviewBitmap,
            inPortCustomId: null,
            outPortCustomId: payload.DrawingKey.ToString(),
            inPortCategory: null,
            outPortCategory: MediaKind.Image.ToString(),
            nodePosition: NodePosition.Top,
            centerIcon: NodeIcon.Media,
            inPortIcon: NodeIcon.None,
            outPortIcon: NodeIcon.Featured,
            dummyNode.Id,
            canResize: false,
            minWidth: 20,
            minHeight: 20,
            maxWidth: 600,
            maxHeight: 600,
            payload: payload);

        await editorApi.AddNodeAsync(node);
        
        PortViewModel? outputPort = node.Ports.FirstOrDefault(port => 
            port.Type == PortType.Output);

        // If the new node has no output port or the link is refused, the node is deleted again so
        // that no unconnected preview remains.
        if (outputPort == null || !editorApi.AddConnection(
            node.Id, outputPort.Id, 
            dummyNode.Id, inputPort.Id))
        {
            editorApi.DeleteNode(node.Id);
            return null;
        }

        // Both ends of the new link are locked against disconnection.
        outputPort.AllowDisconnection = false;
        inputPort.AllowDisconnection = false;
        
        RequestDummyMediaNodeSync(dummyNode);
        editorApi.RefreshConnectionsVisuals();
        _rendererPromptState.RefreshCostEstimate?.Invoke(true, false);
        _projectManager.MarkUnsaved();
        
        return node;
    }

    /// <summary>
    /// Acts only when the draw tab is active, no area is selected, and the current media has a
    /// non-empty NodeId, which serves as the drawing key. Otherwise it returns an already completed
    /// task holding null.
    /// </summary>
    public Task<BitmapNodeViewModel?> EnsureDrawingMediaNodeForActiveDrawTabAsync()
    {
        if (!_previewViewModel.IsDrawTabActive ||
            _previewViewModel.IsSelectedAreaActive ||
            _previewViewModel.CurrentMedia?.NodeId is not { } drawingKey ||
            drawingKey == Guid.Empty)
        {
            return Task.FromResult<BitmapNodeViewModel?>(null);
        }

        return AddDrawingMediaNode(new DrawingNodePayload { DrawingKey = drawingKey });
    }

    public async Task<BitmapSource?> RenderDirtyDrawingIfActiveAsync()
    {
        // ConfigureAwait(true) resumes on the captured context, so the node updates that follow
        // run where they ran before the await.
        BitmapSource? drawingBitmap = await _previewViewModel
            .RenderDirtyDrawingIfNeededAsync()
            .ConfigureAwait(true);
        
        // Null means nothing was rendered, so no temp file is written and no conversion happens.
        if (drawingBitmap == null)
        {
            return null;
        }
        
        string localUrl = ImageProcessing.SaveBitmapToTemp(drawingBitmap);
        // Uses the current media's NodeId as the key. If that key is missing or has no preview
        // node, conversion is silently skipped, but the bitmap is still returned.
        ConvertDrawingBitmapNodeToMediaNode(_previewViewModel.CurrentMedia?.NodeId, localUrl);
        
        return drawingBitmap;
    }

    /// <summary>
    /// An unsaved change always marks the node with the media icon. A saved state is applied only
    /// while the draw tab is active and is otherwise ignored.
    /// </summary>
    public void HandleDrawingSaveStateChanged(Guid? drawingKey, bool hasUnsavedChanges)
    {
        if (drawingKey is null ||
            drawingKey == Guid.Empty)
        {
            return;
        }

        if (hasUnsavedChanges)
        {
            MarkUnsaved(drawingKey, NodeIcon.Media);
        }
        else if (_previewViewModel.IsDrawTabActive)
        {
            MarkSaved(drawingKey);
        }
    }

    /// <summary>
    /// Replaces the bitmap even when the new one is null, then re-syncs the connected dummy node.
    /// It does not mark the project unsaved.
    /// </summary>
    public void UpdateDrawingPreview(Guid? drawingKey, BitmapSource? bitmap)
    {
        if (drawingKey is null ||
            drawingKey == Guid.Empty)
        {
            return;
        }

        EditorApi editorApi = EditorApi.Instance;
        BitmapNodeViewModel? node = editorApi.Nodes.FindDrawingBitmapNode(drawingKey);
        if (node == null)
        {
            return;
        }

        node.Bitmap = bitmap;
        DummyMediaNodeViewModel? connectedDummyNode = 
            editorApi.Nodes.FindConnectedDummyNode(editorApi.Connections, node);
        if (connectedDummyNode != null)
        {
            RequestDummyMediaNodeSync(connectedDummyNode);
        }
    }

    /// <summary>
    /// A drawing media node takes precedence over a drawing bitmap node. The media node loses its
    /// icon, while the bitmap node gets the media icon back and turns a "drawing" label into
    /// "Preview". Either path marks the project unsaved.
    /// </summary>
    public void MarkSaved(Guid? nodeId)
    {
        MediaNodeViewModel? drawingNode = EditorApi.Instance.Nodes.FindDrawingNode(nodeId);
        if (drawingNode is not null)
        {
            drawingNode.CenterIcon = NodeIcon.None;
            if (string.Equals(drawingNode.InnerText, UnsavedDrawingInnerText, StringComparison.OrdinalIgnoreCase))
            {
                drawingNode.InnerText = null;
            }

            _projectManager.MarkUnsaved();
            return;
        }

        BitmapNodeViewModel? drawingBitmapNode = EditorApi.Instance.Nodes
            .FindDrawingBitmapNode(nodeId);
        if (drawingBitmapNode is null)
        {
            return;
        }

        if (string.Equals(drawingBitmapNode.InnerText, UnsavedDrawingInnerText, 
            StringComparison.OrdinalIgnoreCase))
        {
            drawingBitmapNode.InnerText = "Preview";
        }

        drawingBitmapNode.CenterIcon = NodeIcon.Media;
        _projectManager.MarkUnsaved();
    }

    public void MarkUnsaved(Guid? nodeId, NodeIcon nodeIcon)
    {
        // The media node gets the given icon and the "drawing" label. The bitmap-node branch
        // ignores nodeIcon and always resets to the media icon and "Preview".
        MediaNodeViewModel? drawingNode = EditorApi.Instance.Nodes.FindDrawingNode(nodeId);
        if (drawingNode is not null)
        {
            drawingNode.CenterIcon = nodeIcon;
            drawingNode.InnerText = UnsavedDrawingInnerText;
            _projectManager.MarkUnsaved();
            return;
        }

        BitmapNodeViewModel? drawingBitmapNode = EditorApi.Instance.Nodes
            .FindDrawingBitmapNode(nodeId);
        if (drawingBitmapNode is null)
        {
            return;
        }

        drawingBitmapNode.CenterIcon = NodeIcon.Media;
        drawingBitmapNode.InnerText = "Preview";
        _projectManager.MarkUnsaved();
    }

    /// <summary>
    /// Replaces the preview node for this key with a media node pointing at imageUrl, then marks
    /// the project unsaved. A missing key or node is a no-op.
    /// </summary>
    public void ConvertDrawingBitmapNodeToMediaNode(Guid? drawingKey, string imageUrl)
    {
        if (drawingKey is null ||
            drawingKey == Guid.Empty)
        {
            return;
        }

        BitmapNodeViewModel? node = EditorApi.Instance.Nodes
            .FindDrawingBitmapNode(drawingKey);
        if (node is null)
        {
            return;
        }

        EditorApi.Instance.ConvertBitmapNodeToMediaNode(node.Id, imageUrl);
        _projectManager.MarkUnsaved();
    }

    private void RequestDummyMediaNodeSync(DummyMediaNodeViewModel dummyNode)
    {
        // The prompt is sent as empty while it is hidden. Without a selected engine, the name
        // falls back to "New node", the output to Image and the input to Unknown. Option info is
        // capped at 10 items.
        DummyMediaNodeState state = new()
        {
            Prompt = !_rendererPromptState.IsPromptVisible ? "" : _rendererPromptState.Prompt ?? string.Empty,
            SelectedEngineName = _enginesViewModel.SelectedEngine?.Name ?? "New node",
            AdditionalImagesMaxFiles = _enginesViewModel.AdditionalImagesMaxFiles,
            AdditionalMediaKind = _enginesViewModel.AdditionalMediaKind,
            RenderOptionsInfo =
                _enginesViewModel.OptionsViewModel?.BuildInfoString(maxItems: 10) ?? string.Empty,
            OutputMediaKind = _enginesViewModel.SelectedEngine?.OutputMediaKind ?? MediaKind.Image,
            
            InputMediaKind = _enginesViewModel.SelectedEngine?.InputMediaKind ?? MediaKind.Unknown
        };
        
        _dummyMediaNodeService.RequestDummyMediaNodeSync(state, dummyNode);
    }

    /// <summary>
    /// Copies the size of the matching drawing media node, rounded with banker's rounding and
    /// clamped to at least 1. For example, 320.5 × 0.4 becomes (320, 1). A missing node or a
    /// non-positive dimension yields 280 × 280.
    /// </summary>
    private static (int Width, int Height) ResolveDrawingNodeSize(
        IReadOnlyList<NodeViewModel> nodes, 
        Guid? drawingKey)
    {
        MediaNodeViewModel? mediaNode = nodes.FindDrawingNode(drawingKey);
        if (mediaNode is { Width: > 0, Height: > 0 })
        {
            return (
                Math.Max(1, (int)Math.Round(mediaNode.Width)), 
                Math.Max(1, (int)Math.Round(mediaNode.Height))
                );
        }

        return (FallbackNodeSize, FallbackNodeSize);
    }
}
