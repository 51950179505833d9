/*
 * Extension and static helpers for a node editor graph. They read media payloads (inference
 * workflow items, local media items, drawing payloads) from node view models and resolve file
 * paths, thumbnails and bitmaps by node id, port custom id or drawing key. They also find dummy
 * media nodes through the connection list and wire nodes to them. Payload readers prefer a
 * workflow item's output URL and fall back to its input URL. Some methods read EditorApi.Instance
 * directly and see whatever nodes and connections the shared editor holds at call time. Others
 * take node and connection lists as arguments.
 */
using NodeEditor.Api;
using NodeEditor.Models;
using NodeEditor.ViewModels;
using NodeEditor.Wpf.Enums;
using NorbeTo.Core.ImageGeneration.Dto;
using NorbeTo.Domain;
using NorbeTo.Models;
using NorbeTo.ViewModels.Renderer.Models;
using System.Collections;
using System.Linq;
using System.Windows.Media.Imaging;

namespace NorbeTo.Helpers.Linq
{
    public static class NodesHelper
    {
        /// <summary>
        /// Dispatches on the two known payload types, and null or any other type yields null. For a
        /// workflow item the output URL wins; the input URL is used only when the output is null,
        /// so an empty output string is still returned.
        /// </summary>
        public static (string Source, MediaKind MediaKind)? GetMediaPayload(this object payload)
        {
            switch (payload)
            {
                case null: return null;
                case InferenceWorkflowItem item: return (item.OutputFileUrl ?? item.InputFileUrl, item.MediaKind);
                case NodeMediaItem media: return (media.FileLocation, media.MediaKind);
                default: return null;
            }
        }
        /// <summary>
        /// Same type dispatch as GetMediaPayload, returning only the kind; a null payload falls
        /// through to the discard arm.
        /// </summary>
        public static MediaKind? GetMediaKindFromPayload(this object payload)
        {
            return payload switch
            {
                InferenceWorkflowItem item => item.MediaKind,
                NodeMediaItem media => media.MediaKind,
                _ => null
            };
        }
        /// <summary>
        /// Media nodes are tested first, then bitmap nodes; any other node type carries no payload
        /// here and gives null.
        /// </summary>
        public static object? GetNodePayload(this NodeViewModel node)
        {
            return node switch
            {
                MediaNodeViewModel media => media.Payload,
                BitmapNodeViewModel bitmap => bitmap.Payload,
                _ => null
            };
        }

        /// <summary>
        /// GetSelectedOrLatestNode returns only a selected non-dummy media node, so this is null
        /// when nothing is selected or when the selected payload is of neither known type.
        /// </summary>
        public static MediaKind? GetSelectedNodeMediaKind(IReadOnlyList<NodeViewModel> nodes)
        {
            return GetMediaKindFromPayload(GetSelectedOrLatestNode(nodes)?.Payload);
        }
        /// <summary>
        /// Rewrites every reference to a local file path once it has a remote copy: node image
        /// URLs, port custom ids and media payload locations, visiting all nodes. A blank localPath
        /// returns at once, so empty strings never match nodes that lack a path.
        /// </summary>
        public static void ReplaceLocalMediaReferences(
        this IEnumerable<MediaNodeViewModel> nodes,
        string? localPath,
        string fileUrl,
        string thumbnailUrl,
        string customId)
        {
            if (string.IsNullOrWhiteSpace(localPath))
                return;

            foreach (var item in nodes)
            {
                if (item.ImageUrl == localPath)
                {
                    item.ImageUrl = fileUrl;

                    // The rename happens only when the image URL matched and the name is exactly
                    // "Local Source".
                    if (item.Name == "Local Source")
                        item.Name = "Source";
                }

                // Ports match on the local path string itself, so a port whose custom id was the
                // path receives the new customId.
                foreach (var p in item.Ports.Where(x => x.CustomId == localPath))
                    p.CustomId = customId;

                if (item.Payload is NodeMediaItem media
                    && media.FileLocation == localPath)
                {
                    media.FileLocation = fileUrl;
                    media.ThumbnailLocation = thumbnailUrl;

                    // For video the image URL ends up as the thumbnail rather than fileUrl,
                    // overriding the earlier assignment when both applied; a blank thumbnail
                    // leaves the image URL as it was.
                    if (media.MediaKind == MediaKind.Video
                        && !string.IsNullOrWhiteSpace(thumbnailUrl))
                    {
                        item.ImageUrl = thumbnailUrl;
                    }
                }
            }
        }
        /// <summary>
        /// Returns every dummy node regardless of processing state or connections, unlike the
        /// finders below.
        /// </summary>
        public static List<DummyMediaNodeViewModel> FindDummyMediaNodes(
            IReadOnlyList<NodeViewModel> nodes)
        {
            return nodes
                .OfType<DummyMediaNodeViewModel>()
                .ToList();
        }
        /// <summary>
        /// 対象ノードに接続されており、処理中でない透明ノードを返す。
        /// </summary>
        public static DummyMediaNodeViewModel? FindAvailableConnectedDummyMediaNode(
            IReadOnlyList<NodeViewModel> nodes,
            IEnumerable<Connection> connections,
            NodeViewModel node)
        {
            if (nodes is null || connections is null || node is null)
                return null;

            // Only idle dummy nodes are indexed; ToDictionary throws if two of them share an Id.
            var dummyNodesById = nodes
                .OfType<DummyMediaNodeViewModel>()
                .Where(dummyNode => !dummyNode.IsProcessing)
                .ToDictionary(x => x.Id);

            // Only connections starting at the node count, so a dummy feeding into the node is
            // ignored; the first end node that is an idle dummy wins, in connection order.
            var connectedDummyNodeId = connections
                .Where(connection => connection.StartNodeId == node.Id)
                .Select(connection => connection.EndNodeId)
                .FirstOrDefault(dummyNodesById.ContainsKey);

            // FirstOrDefault yields Guid.Empty when nothing matches, so Empty serves as "not
            // found" and a dummy whose Id is Guid.Empty is never returned.
            if (connectedDummyNodeId == Guid.Empty)
                return null;

            return dummyNodesById[connectedDummyNodeId];
        }
        /// <summary>
        /// どのノードにも接続されていない、処理中ではない透明ノードを返す。
        /// </summary>
        public static DummyMediaNodeViewModel? FindStandaloneDummyMediaNode(
     IReadOnlyList<NodeViewModel> nodes,
     IEnumerable<Connection> connections)
        {
            if (nodes is null || connections is null)
                return null;

            // Both ends of every connection are collected, so a dummy counts as connected whether
            // it starts or ends a link; the first idle dummy in node order with no link at all is
            // returned.
            var connectedNodeIds = connections
                .SelectMany(connection => new[] { connection.StartNodeId, connection.EndNodeId })
                .ToHashSet();

            return nodes
                .OfType<DummyMediaNodeViewModel>()
                .FirstOrDefault(dummyNode =>
                    !dummyNode.IsProcessing
                    && !connectedNodeIds.Contains(dummyNode.Id));
        }
        public static MediaNodeViewModel? FindSourceNodeByNode(
    this IReadOnlyList<NodeViewModel> nodes,
    NodeViewModel? node)
        {
            if (nodes is null || node is null)
                return null;

            // The node's first input port described as Source supplies the custom id that links it
            // to its source.
            var sourceCustomId = node.Ports
                .FirstOrDefault(p =>
                    p.Type == PortType.Input &&
                    p.Description == PortDescription.Source)
                ?.CustomId;

            if (string.IsNullOrWhiteSpace(sourceCustomId))
                return null;

            // The node itself is excluded because its own input port carries the same custom id;
            // the first other media node with any port holding that id is the source.
            return nodes
                .OfType<MediaNodeViewModel>()
                .FirstOrDefault(n =>
                    n.Id != node.Id &&
                    n.Ports.Any(p => p.CustomId == sourceCustomId));
        }
        /// <summary>
        /// A null node gives an empty list rather than null, and ports with a null custom id are
        /// skipped. Example: input ports "a" and null plus output port "b" with PortType.Input and
        /// no description give ["a"].
        /// </summary>
        public static List<string> FindNodeCustomIds(
        this NodeViewModel node,
        PortType portType,
        PortDescription? portDescription = null)
        {
            if (node is null)
                return new List<string>();

            return node.Ports
                .Where(p =>
                    p.Type == portType &&
                    (portDescription is null || p.Description == portDescription) &&
                    p.CustomId is not null)
                .Select(p => p.CustomId!)
                .ToList();
        }

        /// <summary>
        /// Unlike FindSourceNodeByNode, this returns every matching media node, excludes none and
        /// does not reject a blank id.
        /// </summary>
        public static List<MediaNodeViewModel> FindNodeByCustomId(
            this IReadOnlyList<NodeViewModel> nodes,
            string customId)
        {
            return nodes
                .OfType<MediaNodeViewModel>()
                .Where(n => n.Ports.Any(p => p.CustomId == customId))
                .ToList();
        }

        /// <summary>
        /// A null or empty key returns null up front. A node matches when its DrawingNodePayload
        /// key equals the key or when its own Id does, so a node id also works as a key; the first
        /// match in list order wins.
        /// </summary>
        public static MediaNodeViewModel? FindDrawingNode(
            this IReadOnlyList<NodeViewModel> nodes,
            Guid? drawingKey)
        {
            if (nodes is null || drawingKey is null || drawingKey == Guid.Empty)
                return null;

            return nodes
                .OfType<MediaNodeViewModel>()
                .FirstOrDefault(node =>
                    (node.Payload as DrawingNodePayload)?.DrawingKey == drawingKey ||
                    node.Id == drawingKey);
        }

        /// <summary>
        /// The bitmap variant matches only the payload's drawing key, never the node Id.
        /// </summary>
        public static BitmapNodeViewModel? FindDrawingBitmapNode(
            this IReadOnlyList<NodeViewModel> nodes,
            Guid? drawingKey)
        {
            if (nodes is null || drawingKey is null || drawingKey == Guid.Empty)
                return null;

            return nodes
                .OfType<BitmapNodeViewModel>()
                .FirstOrDefault(node =>
                    node.Payload is DrawingNodePayload payload &&
                    payload.DrawingKey == drawingKey);
        }

        /// <summary>
        /// A bitmap node matches by its Id string (Guid's default lowercase hyphenated form) or by
        /// any port custom id; nodes whose Bitmap is null are skipped, so the first non-null bitmap
        /// wins.
        /// </summary>
        public static BitmapSource? ResolvePreviewBitmapFromCustomId(
            IReadOnlyList<NodeViewModel> nodes,
            string customId)
        {
            if (nodes is null || string.IsNullOrWhiteSpace(customId))
                return null;

            return nodes
                .OfType<BitmapNodeViewModel>()
                .Where(node => node.Id.ToString() == customId ||
                               node.Ports.Any(port => port.CustomId == customId))
                .Select(node => node.Bitmap)
                .FirstOrDefault(bitmap => bitmap is not null);
        }

        public static string? ResolvePreviewPathFromCustomId(
            IReadOnlyList<NodeViewModel> nodes,
            string customId)
        {
            if (nodes is null || string.IsNullOrWhiteSpace(customId))
                return null;

            // First pass: workflow items on any media node, matched by output media id and then
            // input media id, returning the matching thumbnail URL. The second pass runs only when
            // this yields nothing blank-free.
            var workflowPath = nodes
                .OfType<MediaNodeViewModel>()
                .Select(n => n.Payload as InferenceWorkflowItem)
                .Where(item => item is not null)
                .Select(item => item!)
                .Select(item =>
                {
                    // A null OutputMediaId gives a null string, which never equals the non-blank
                    // customId, so the input id is tried next.
                    if ((item.OutputMediaId?.ToString() ?? null) == customId)
                        return item.OutputThumbnailUrl;
                    if (item.InputMediaId.ToString() == customId)
                        return item.InputThumbnailUrl;
                    return null;
                })
                .FirstOrDefault(path => !string.IsNullOrWhiteSpace(path));

            if (!string.IsNullOrWhiteSpace(workflowPath))
                return workflowPath;

            // Second pass: media items on nodes matched by Id string or port custom id, preferring
            // the thumbnail location and falling back to the file location.
            return nodes
                .OfType<MediaNodeViewModel>()
                .Where(node => node.Id.ToString() == customId ||
                               node.Ports.Any(port => port.CustomId == customId))
                .Select(node => node.Payload as NodeMediaItem)
                .Where(item => item is not null)
                .Select(item => item!)
                .Select(item => string.IsNullOrWhiteSpace(item.ThumbnailLocation)
                    ? item.FileLocation
                    : item.ThumbnailLocation)
                .FirstOrDefault(path => !string.IsNullOrWhiteSpace(path));
        }
        /// <summary>
        /// 渡されたノードに対して、接続されている透明ノードを探す。
        /// </summary>
        public static DummyMediaNodeViewModel? FindConnectedDummyNode(
            this IReadOnlyList<NodeViewModel> nodes,
            IEnumerable<Connection> connections,
            NodeViewModel node)
        {
            // Unlike FindAvailableConnectedDummyMediaNode, this follows connections in both
            // directions, takes the opposite end of each, and ignores IsProcessing.
            if (nodes is null || connections is null || node is null)
                return null;

            var dummyNodeId = connections
                .Where(connection => connection.StartNodeId == node.Id || connection.EndNodeId == node.Id)
                .Select(connection => connection.StartNodeId == node.Id ? connection.EndNodeId : connection.StartNodeId)
                .FirstOrDefault(connectedNodeId =>
                    nodes.Any(connectedNode =>
                        connectedNode.Id == connectedNodeId &&
                        connectedNode is DummyMediaNodeViewModel));

            // Guid.Empty again stands for "no connected dummy".
            if (dummyNodeId == Guid.Empty)
                return null;

            return nodes
                .OfType<DummyMediaNodeViewModel>()
                .FirstOrDefault(a => a.Id == dummyNodeId);
        }
        /// <summary>
        /// 指定ノードの出力を透明ノードの入力に接続し、入力ポートの切断を不可にする。
        /// </summary>
        public static bool EnsureConnectedToDummy(this NodeViewModel node, DummyMediaNodeViewModel dummyNode, MediaKind mediaKind)
        {
            // Returns true only when a new connection was added; false when the node has no output
            // port, the link already exists, no free matching input port exists, or AddConnection
            // refuses.
            EditorApi editor = EditorApi.Instance;
            PortViewModel? outputPort = node.Ports.FirstOrDefault(port => port.Type == PortType.Output);

            if (outputPort is null)
                return false;

            // The existing-link check is keyed on the first output port only, while any input port
            // on the dummy counts.
            bool alreadyConnected = editor.Connections.Any(connection =>
                connection.StartNodeId == node.Id &&
                connection.StartPortId == outputPort.Id &&
                connection.EndNodeId == dummyNode.Id);

            if (alreadyConnected)
                return false;

            PortViewModel? inputPort = FindAvailableInputPort(dummyNode, mediaKind);
            if (inputPort is null)
                return false;
            bool added = editor.AddConnection(node.Id, outputPort.Id, dummyNode.Id, inputPort.Id);
            if (!added)
                return false;
            // Both ends are locked only after a successful add, so failed attempts leave the flags
            // unchanged.
            outputPort.AllowDisconnection = false;
            inputPort.AllowDisconnection = false;
            return true;
        }
        /// <summary>
        /// A port qualifies when it is an input, allows connection, has a Category equal to the
        /// kind's name ignoring case (MediaKind.Image matches "image"), and appears as neither
        /// start nor end port of any editor connection. The first in port order is returned.
        /// </summary>
        public static PortViewModel? FindAvailableInputPort(this DummyMediaNodeViewModel dummyNode, MediaKind mediaKind)
        {
            EditorApi editorApi = EditorApi.Instance;
            string expectedCategory = mediaKind.ToString();

            return dummyNode.Ports
                .Where(port =>
                    port.Type == PortType.Input &&
                    port.AllowConnection &&
                    string.Equals(port.Category, expectedCategory, StringComparison.OrdinalIgnoreCase))
                .FirstOrDefault(port =>
                    !editorApi.Connections.Any(connection =>
                        connection.StartPortId == port.Id ||
                        connection.EndPortId == port.Id));
        }
        /// <summary>
        /// workflowノードのpayloadから出力ファイルのパスを取り出す。
        /// </summary>
        public static string? FindOutputFilePathOrUrlByNode(this MediaNodeViewModel node)
        {
            // Same output-then-input fallback as GetMediaPayload.
            if (node.Payload is InferenceWorkflowItem item)
                return item.OutputFileUrl ?? item.InputFileUrl;
            if (node.Payload is NodeMediaItem media)
                return media?.FileLocation;

            return null;
        }
        /// <summary>
        /// Only workflow payloads carry a prompt; media items and other payloads give null.
        /// </summary>
        public static string? GetPrompt(this MediaNodeViewModel node)
        {
            if (node.Payload is InferenceWorkflowItem item)
                return item.Prompt;
            return null;
        }
        /// <summary>
        /// Returns the first selected media node in list order, excluding dummy nodes; when no node
        /// is selected the result is null.
        /// </summary>
        public static MediaNodeViewModel? GetSelectedOrLatestNode(
    this IReadOnlyList<NodeViewModel> nodes)
        {
            var mediaNodes = nodes.OfType<MediaNodeViewModel>()
                            .Select(n => new { Node = n })
                            .Where(x => x.Node is not DummyMediaNodeViewModel)
                            .ToList();

            if (mediaNodes.Count == 0)
                return null;

            var selected = mediaNodes
                .Where(x => x.Node.IsSelected)
                .Select(x => x.Node)
                .FirstOrDefault();

            if (selected is not null)
                return selected;

            return null;
        }
        public static string? GetLatestImage(EditorApi editorApi)
        {
            var cover = GetLatestProjectCover(editorApi);
            return cover?.ThumbnailUrl;
        }

        /// <summary>
        /// Walks workflow items newest CreatedAt first and returns on the first usable item. That
        /// makes a newer item's input beat an older item's output. Example: a newer upload-only
        /// item with an input thumbnail is chosen over an older item that has a finished output.
        /// </summary>
        public static (Guid WorkId, string ThumbnailUrl)? GetLatestProjectCover(EditorApi editorApi)
        {
            var items = editorApi.Nodes
                .OfType<MediaNodeViewModel>()
                .Select(n => n.Payload)
                .OfType<InferenceWorkflowItem>();

            var ordered = items
                .OrderByDescending(p => p.CreatedAt);

            foreach (var item in ordered)
            {
                // Output is usable when its id is non-empty, it is not deleted and it has a
                // thumbnail URL.
                if (item.OutputMediaId is Guid outputMediaId
                    && outputMediaId != Guid.Empty
                    && !item.OutputIsDeleted
                    && !string.IsNullOrWhiteSpace(item.OutputThumbnailUrl))
                {
                    return (outputMediaId, item.OutputThumbnailUrl);
                }

                // The input is considered only for items whose InferenceAttemptId is Guid.Empty,
                // and with the same id, deletion and thumbnail checks.
                if (item.InferenceAttemptId == Guid.Empty
                    && item.InputMediaId is Guid inputMediaId
                    && inputMediaId != Guid.Empty
                    && !item.InputIsDeleted
                    && !string.IsNullOrWhiteSpace(item.InputThumbnailUrl))
                {
                    return (inputMediaId, item.InputThumbnailUrl);
                }
            }

            return null;
        }

        // All = trueで全ノードから。falseで選択されたノードのみ。
        public static List<string> CollectImagesAndVideosMediaUrls(bool all, bool imagesOnly)
        {
            // Reads the shared editor's nodes; all takes every media node, otherwise only selected
            // ones, then delegates to the overload below.
            var nodes = NodeEditor.Api.EditorApi.Instance.Nodes;

            var targetNodes = all
              ? nodes.OfType<MediaNodeViewModel>()
              : nodes.OfType<MediaNodeViewModel>().Where(x => x.IsSelected);

            return CollectImagesAndVideosMediaUrls(targetNodes, imagesOnly);
        }
        /// <summary>
        /// Text and 3D-model payloads are dropped, and imagesOnly keeps only images. Workflow items
        /// give output URL before input URL. Blank results are removed and duplicates collapse
        /// under ordinal string equality.
        /// </summary>
        public static List<string> CollectImagesAndVideosMediaUrls(IEnumerable<MediaNodeViewModel> targetNodes, bool imagesOnly)
        {
            return targetNodes
                .Select(node => node.Payload)
                .Select(payload =>
                {
                    if (payload is InferenceWorkflowItem item)
                    {
                        if (item.MediaKind is MediaKind.Text or MediaKind.Model3d)
                            return null;

                        if (imagesOnly && item.MediaKind != MediaKind.Image)
                            return null;

                        return item.OutputFileUrl ?? item.InputFileUrl;
                    }

                    if (payload is NodeMediaItem mediaItem)
                    {
                        if (mediaItem.MediaKind is MediaKind.Text or MediaKind.Model3d)
                            return null;

                        if (imagesOnly && mediaItem.MediaKind != MediaKind.Image)
                            return null;
                        return mediaItem.FileLocation;
                    }

                    return null;
                })
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct()
                .Select(path => path!)
                .ToList();
        }

        public static List<MediaNodeViewModel> CollectModel3dNodeIds(bool all)
        {
            // Same all-or-selected choice as CollectImagesAndVideosMediaUrls, over the shared
            // editor's nodes.
            var nodes = NodeEditor.Api.EditorApi.Instance.Nodes;

            var targetNodes = all
                ? nodes.OfType<MediaNodeViewModel>()
                : nodes.OfType<MediaNodeViewModel>().Where(x => x.IsSelected);
            return CollectModel3dNodeIds(targetNodes);
        }

        /// <summary>
        /// Keeps nodes whose workflow or media payload is a 3D model and whose Id is non-empty;
        /// Distinct removes repeats of a node under the type's default equality.
        /// </summary>
        public static List<MediaNodeViewModel>  CollectModel3dNodeIds(IEnumerable<MediaNodeViewModel> targetNodes)
        {
            return targetNodes
            .Where(n =>
                (n.Payload is InferenceWorkflowItem item
                 && item.MediaKind == MediaKind.Model3d)
                || (n.Payload is NodeMediaItem media
                    && media.MediaKind == MediaKind.Model3d))
            .Where(node => node.Id != Guid.Empty)
            .Distinct()
            .ToList();
        }
        /// <summary>
        /// Same result as FindOutputFilePathOrUrlByNode, checking NodeMediaItem first; the order
        /// matters only for a payload matching both types.
        /// </summary>
        public static string? OutputPathFromPayload(this MediaNodeViewModel node) =>
            node.Payload switch
            {
                NodeMediaItem media => media.FileLocation,
                InferenceWorkflowItem item => item.OutputFileUrl ?? item.InputFileUrl,
                _ => null
            };
    }
}
