/*
 * Maintains the placeholder dummy media node in the node editor that shows where a generation
 * result will go, and keeps it in step with the current engine settings. AddOrUpdate, serialized
 * by a semaphore, either reuses or creates a standalone dummy node, reuses or creates one wired to
 * the selected source node, or deletes every dummy node. RequestDummyMediaNodeSync stores the
 * latest state and applies it to idle dummy nodes: port categories and icons, the number of
 * additional input ports, labels, and the engines view model's additional media list. A node
 * flagged IsProcessing is skipped by sync and by FindBestRenderCandidate. Every editor change goes
 * through EditorApi.Instance.
 */
using Microsoft.Extensions.Logging;
using NodeEditor.Api;
using NodeEditor.Models;
using NodeEditor.ViewModels;
using NodeEditor.Wpf.Enums;
using Options.Wpf.ViewModels.Fields;
using NorbeTo.Core.ClientConfiguration.Enums;
using NorbeTo.Core.Services.Abstractions;
using NorbeTo.Domain;
using NorbeTo.Helpers.Linq;
using NorbeTo.ViewModels;
using NorbeTo.ViewModels.Renderer;
using NorbeTo.ViewModels.Renderer.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NorbeTo.Services.Nodes
{
    public class DummyMediaNodeService : ViewModelBase
    {
        #region Fields

        private readonly IUserPreferencesService _userPreferencesService;
        private readonly ILogger<DummyMediaNodeService> _logger;
        private readonly EnginesViewModel _enginesViewModel;
        /// <summary>
        /// Lets only one AddOrUpdate call, including those made through AcquireForGeneration, run
        /// at a time. Without it, two concurrent calls could each find no dummy node and both
        /// create one.
        /// </summary>
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim _semaphoreSync = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Holds the last state passed to RequestDummyMediaNodeSync. AddOrUpdate reuses it when
        /// acquiring a node, so the acquired node gets the latest labels before it is frozen.
        /// </summary>
        private DummyMediaNodeState _currentState = new DummyMediaNodeState();

        #endregion

        public DummyMediaNodeService(
            IUserPreferencesService userPreferencesService,
            ILogger<DummyMediaNodeService> logger,
            EnginesViewModel enginesViewModel)
        {
            _userPreferencesService = userPreferencesService ?? throw new ArgumentNullException(nameof(userPreferencesService));
            _enginesViewModel = enginesViewModel ?? throw new ArgumentNullException(nameof(enginesViewModel));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// An Unknown role always gives a standalone node, even when a node is passed. Otherwise a
        /// non-null node gives a connected dummy, and a null node deletes all dummy nodes and
        /// yields null. The connected path can also return null.
        /// </summary>
        public async Task<DummyMediaNodeViewModel> AddOrUpdate(
            MediaNodeViewModel? node,
            EngineRole selectedEngineRole,
            MediaKind engineInput,
            bool acquireForGeneration = false)
        {
            await _semaphore.WaitAsync();
            try
            {
                DummyMediaNodeViewModel? dummyNode;
                if (selectedEngineRole == EngineRole.Unknown)
                    dummyNode = await AddStandaloneDummyMediaNode();
                else if (node != null)
                    dummyNode = await AddConnectedDummyMediaNode(node, engineInput);
                else
                {
                    DeleteDummyMediaNodes();
                    dummyNode = null;
                }
                if (acquireForGeneration && dummyNode != null)
                {
                    // This has to run before IsProcessing is set, because sync ignores processing
                    // nodes. The sync may also delete the node if its connections cannot be kept.
                    DummyMediaNodeSync(_currentState, dummyNode);

                    // Covers the case where the sync just deleted the node. Returning it would
                    // hand the caller a node that is no longer in the editor.
                    if (!EditorApi.Instance.Nodes.Contains(dummyNode))
                        return null;

                    // Freezes the node: later syncs and FindBestRenderCandidate leave it alone
                    // from now on.
                    dummyNode.IsProcessing = true;
                }
                return dummyNode;
            }
            finally
            {
                // Releasing in finally means an exception from the editor calls cannot leave the
                // semaphore held and block every later call.
                _semaphore.Release();
            }
        }

        public Task<DummyMediaNodeViewModel> AcquireForGeneration(
            MediaNodeViewModel? node,
            EngineRole selectedEngineRole,
            MediaKind engineInput)
        {
            return AddOrUpdate(node, selectedEngineRole, engineInput, true);
        }

        #region Request / sync

        /// <summary>
        /// A null state is replaced by a default one. The state is stored before the sync runs, so
        /// it is kept even when the sync throws. Any exception is caught and dropped, and the
        /// caller sees nothing.
        /// </summary>
        public void RequestDummyMediaNodeSync(DummyMediaNodeState state, DummyMediaNodeViewModel? specifiedDummyMediaNode = null)
        {
            try
            {
                _currentState = state ?? new DummyMediaNodeState();
                DummyMediaNodeSync(_currentState, specifiedDummyMediaNode);
            }
            catch (Exception)
            {

            }
        }

        private void DummyMediaNodeSync(
            DummyMediaNodeState state,
            DummyMediaNodeViewModel? specifiedDummyMediaNode = null)
        {
            var dummyNodes = new List<DummyMediaNodeViewModel>();

            // The target set is either the given node, if it is idle, or every idle dummy node in
            // the editor.
            if (specifiedDummyMediaNode == null)
            {
                var foundDummyNodes = NodesHelper.FindDummyMediaNodes(EditorApi.Instance.Nodes)
                    .Where(dummyNode => !dummyNode.IsProcessing);

                dummyNodes.AddRange(foundDummyNodes);
            }
            else
            {
                if (!specifiedDummyMediaNode.IsProcessing)
                    dummyNodes.Add(specifiedDummyMediaNode);
            }

            // With nothing to update, the additional media list is still cleared so it never shows
            // media for a node that is gone or frozen.
            if (!dummyNodes.Any())
            {
                _enginesViewModel.AdditionalImages = Array.Empty<ImagesListItem>();
                return;
            }

            // Any kind outside the four media kinds falls back to the FubuccioSmiley icon. The
            // output icon is used only as the node's center icon.
            var inputIcon = state.InputMediaKind switch
            {
                MediaKind.Text => NodeIcon.Text,
                MediaKind.Image => NodeIcon.Image,
                MediaKind.Audio => NodeIcon.Audio,
                MediaKind.Video => NodeIcon.Video,
                _ => NodeIcon.FubuccioSmiley
            };

            var outputIcon = state.OutputMediaKind switch
            {
                MediaKind.Text => NodeIcon.Text,
                MediaKind.Image => NodeIcon.Image,
                MediaKind.Audio => NodeIcon.Audio,
                MediaKind.Video => NodeIcon.Video,
                _ => NodeIcon.FubuccioSmiley
            };

            var additionalIcon = state.AdditionalMediaKind switch
            {
                MediaKind.Text => NodeIcon.Text,
                MediaKind.Image => NodeIcon.Image,
                MediaKind.Audio => NodeIcon.Audio,
                MediaKind.Video => NodeIcon.Video,
                _ => NodeIcon.FubuccioSmiley
            };

            foreach (var dummyNode in dummyNodes)
            {
                if (dummyNode.IsProcessing)
                    continue;

                // All three lists are built before any port is added or removed below, so the
                // count checks and the media list use the ports as they were when the loop reached
                // this node. inputPorts also counts additional ports with no CustomId;
                // additionalPortIds keeps only the filled ones.
                var inputPorts = dummyNode.Ports
                    .Where(p => p.Type == PortType.Input && p.Description == PortDescription.Additional)
                    .ToList();

                var additionalPortIds = dummyNode.Ports
                    .Where(p =>
                        p.Type == PortType.Input &&
                        p.Description == PortDescription.Additional &&
                        !string.IsNullOrWhiteSpace(p.CustomId))
                    .Select(p => p.CustomId)
                    .ToList();

                var allInputPortIds = dummyNode.Ports
                    .Where(p => p.Type == PortType.Input && !string.IsNullOrWhiteSpace(p.CustomId))
                    .Select(p => p.CustomId!)
                    .ToList();

                if (dummyNode.Ports.Any())
                {
                    foreach (var port in dummyNode.Ports)
                    {
                        // The Additional description marks an additional-media port. Any other port
                        // takes the main input kind and icon.
                        var isAdditionalPort = port.Description == PortDescription.Additional;

                        // The category is the enum name, for example "Image", taken from the
                        // additional kind for additional ports and from the input kind for all
                        // others.
                        port.Category = (isAdditionalPort
                            ? state.AdditionalMediaKind
                            : state.InputMediaKind).ToString();

                        port.Icon = isAdditionalPort ? additionalIcon : inputIcon;
                    }
                }

                // Applies when any connection touching the node fails api.CanKeepConnection. The
                // node is deleted, the media list is cleared, and the loop moves on to the next
                // node.
                if (!CanKeepDummyNodeConnections(dummyNode))
                {
                    EditorApi.Instance.DeleteNode(dummyNode.Id);
                    _enginesViewModel.AdditionalImages = Array.Empty<ImagesListItem>();
                    continue;
                }

                // An empty slot is added only when every port on the node is an input port with a
                // non-blank CustomId, so no empty slot exists yet, and there are fewer filled
                // additional ports than AdditionalImagesMaxFiles. Example: with a max of 3, two
                // filled ports and nothing else on the node, a third, empty port is appended. With
                // three filled ports, none is added.
                if (dummyNode.Ports.Count == allInputPortIds.Count &&
                    additionalPortIds.Count < state.AdditionalImagesMaxFiles)
                {
                    // A null CustomId marks this port as an empty slot. That keeps it out of
                    // additionalPortIds and out of the media list until something fills it.
                    var newPort = new PortViewModel
                    {
                        Type = PortType.Input,
                        Category = state.AdditionalMediaKind.ToString(),
                        CustomId = null,
                        Description = PortDescription.Additional,
                        Icon = additionalIcon,
                        AllowDisconnection = true
                    };

                    dummyNode.AddPortAndRefresh(newPort);
                }

                // Example: with a max of 2 and four additional ports counted before any add, the
                // editor is asked to trim the ports above 2.
                if (inputPorts.Count > state.AdditionalImagesMaxFiles)
                {
                    EditorApi.Instance.RemoveAdditionalPortsAboveLimit(
                        dummyNode.Id,
                        state.AdditionalImagesMaxFiles);
                }

                // Each node in the loop overwrites this list, so when several nodes are synced,
                // the last one processed decides what is shown.
                _enginesViewModel.AdditionalImages = BuildAdditionalMedia(additionalPortIds);

                dummyNode.Name = state.SelectedEngineName;
                dummyNode.Subname = state.Prompt;
                dummyNode.Info = state.RenderOptionsInfo;
                // The top icon follows private mode, matching the icon a new standalone node gets.
                dummyNode.TopIcon = _userPreferencesService.PrivateMode ? NodeIcon.GhostSmiley : NodeIcon.FubuccioSmiley;
                dummyNode.CenterIcon = outputIcon;
            }
        }

        #endregion

        #region Node factory

        /// <summary>
        /// Returns the existing standalone dummy node if there is one. Otherwise it deletes all
        /// dummy nodes first, so at most one remains, then creates a centered 280 by 300 node and
        /// adds it to the editor.
        /// </summary>
        private async Task<DummyMediaNodeViewModel> AddStandaloneDummyMediaNode()
        {
            var existingDummyNode = NodesHelper.FindStandaloneDummyMediaNode(
                EditorApi.Instance.Nodes,
                EditorApi.Instance.Connections);

            if (existingDummyNode != null)
                return existingDummyNode;

            DeleteDummyMediaNodes();

            var node = await EditorApi.Instance.CreateDummyMediaNodeAsync(
                "Source",
                "Prompt node",
                "",
                null,
                width: 280,
                height: 300,
                inPortCustomId: null,
                outPortCustomId: null,
                inPortCategory: null,
                outPortCategory: null,
                imageUrl: null,
                nodePosition: NodePosition.Center,
                topIcon: _userPreferencesService.PrivateMode ? NodeIcon.GhostSmiley : NodeIcon.FubuccioSmiley,
                inPortIcon: NodeIcon.FubuccioSmiley,
                outPortIcon: NodeIcon.FubuccioSmiley,
                centerIcon: NodeIcon.FubuccioSmiley,
                nearNodeId: null,
                colorHex: "#252525",
                payload: null
            );

            await EditorApi.Instance.AddNodeAsync(node, false);
            return node;
        }

        /// <summary>
        /// Returns null in several cases: the start node is not selected; the start node is itself
        /// a dummy, in which case all dummy nodes are also deleted; the start node has no output
        /// port with a CustomId; or the start node's payload kind differs from engineInput.
        /// </summary>
        private async Task<DummyMediaNodeViewModel?> AddConnectedDummyMediaNode(
            MediaNodeViewModel startNode,
            MediaKind engineInput)
        {
            if (!startNode.IsSelected)
                return null;

            if (startNode is DummyMediaNodeViewModel)
            {
                DeleteDummyMediaNodes();
                return null;
            }

            var existingDummyNode = NodesHelper.FindAvailableConnectedDummyMediaNode(
                EditorApi.Instance.Nodes,
                EditorApi.Instance.Connections,
                startNode);

            if (existingDummyNode != null)
            {
                // The existing connected dummy is kept only if all its connections can still be
                // kept. If not, it is deleted and a fresh one is built.
                if (CanKeepDummyNodeConnections(existingDummyNode))
                    return existingDummyNode;

                EditorApi.Instance.DeleteNode(existingDummyNode.Id);
            }

            // Clears any other dummy nodes, such as a standalone one, before creating the new
            // node.
            DeleteDummyMediaNodes();

            // The new node's output port takes this port's CustomId and Category.
            var outPort = startNode.Ports.FirstOrDefault(p => p.Type == PortType.Output);
            if (outPort?.CustomId == null)
                return null;

            var startNodeKind = NodesHelper.GetMediaKindFromPayload(startNode.Payload);
            if (startNodeKind != engineInput)
                return null;

            // Past the check above, startNodeKind equals engineInput, so this icon and the one
            // below resolve to the same value.
            var dummyNodeInputIcon = startNodeKind switch
            {
                MediaKind.Text => NodeIcon.Text,
                MediaKind.Image => NodeIcon.Image,
                MediaKind.Audio => NodeIcon.Audio,
                MediaKind.Video => NodeIcon.Video,
                _ => NodeIcon.FubuccioSmiley
            };

            var dummyNodeOutputIcon = engineInput switch
            {
                MediaKind.Text => NodeIcon.Text,
                MediaKind.Image => NodeIcon.Image,
                MediaKind.Audio => NodeIcon.Audio,
                MediaKind.Video => NodeIcon.Video,
                _ => NodeIcon.FubuccioSmiley
            };

            // The node is sized like the start node and placed explicitly near it through
            // nearNodeId.
            var node = await EditorApi.Instance.CreateDummyMediaNodeAsync(
                "New node",
                "New node",
                "",
                null,
                width: (int)startNode.Width,
                height: (int)startNode.Height,
                inPortCustomId: null,
                outPortCustomId: outPort.CustomId,
                inPortCategory: null,
                outPortCategory: outPort.Category,
                imageUrl: null,
                nodePosition: NodePosition.Explicit,
                topIcon: NodeIcon.FubuccioSmiley,
                inPortIcon: NodeIcon.FubuccioSmiley,
                outPortIcon: dummyNodeInputIcon,
                centerIcon: dummyNodeOutputIcon,
                nearNodeId: startNode.Id,
                colorHex: "#252525",
                payload: null
            );

            await EditorApi.Instance.AddNodeAsync(node, false);

            // The new node's first port is taken as its input port and wired from the start node's
            // output. If no port exists or the editor rejects the connection, the node is deleted
            // so no unconnected dummy is left behind.
            var inputPortId = node.Ports.FirstOrDefault()?.Id;

            if (!inputPortId.HasValue ||
                !EditorApi.Instance.AddConnection(startNode.Id, outPort.Id, node.Id, inputPortId.Value))
            {
                EditorApi.Instance.DeleteNode(node.Id);
                return null;
            }

            return node;
        }

        #endregion

        #region Utility

        /// <summary>
        /// Returns true when the node has no connections at all, since All over an empty sequence
        /// is true.
        /// </summary>
        private static bool CanKeepDummyNodeConnections(DummyMediaNodeViewModel dummyNode)
        {
            var api = EditorApi.Instance;

            return api.Connections
                .Where(connection => connection.StartNodeId == dummyNode.Id || connection.EndNodeId == dummyNode.Id)
                .All(api.CanKeepConnection);
        }

        /// <summary>
        /// Does nothing when NodesHelper finds no dummy node connected to sourceNode. Otherwise it
        /// deletes that node and clears the media list.
        /// </summary>
        public void DeleteConnectedDummyMediaNode(MediaNodeViewModel sourceNode)
        {
            var dummyNode = NodesHelper.FindAvailableConnectedDummyMediaNode(
                EditorApi.Instance.Nodes,
                EditorApi.Instance.Connections,
                sourceNode);

            if (dummyNode != null)
            {
                EditorApi.Instance.DeleteNode(dummyNode.Id);
                _enginesViewModel.AdditionalImages = Array.Empty<ImagesListItem>();
            }
        }

        public void DeleteDummyMediaNodes()
        {
            EditorApi.Instance.DeleteDummyMediaNodes(false);
            _enginesViewModel.AdditionalImages = Array.Empty<ImagesListItem>();
        }

        /// <summary>
        /// Picks the most recently created idle dummy node by CreatedAt. Returns null when every
        /// dummy node is processing or none exists.
        /// </summary>
        public DummyMediaNodeViewModel? FindBestRenderCandidate()
        {
            return NodesHelper.FindDummyMediaNodes(EditorApi.Instance.Nodes)
                .Where(node => !node.IsProcessing)
                .OrderByDescending(node => node.CreatedAt)
                .FirstOrDefault();
        }

        /// <summary>
        /// Blank ids are filtered out here, so BuildAdditionalMediaItem never receives one.
        /// </summary>
        private IReadOnlyList<ImagesListItem> BuildAdditionalMedia(IEnumerable<string?> customIds)
        {
            return customIds
                .Where(customId => !string.IsNullOrWhiteSpace(customId))
                .Select(BuildAdditionalMediaItem)
                .ToList();
        }

        /// <summary>
        /// A preview bitmap found in the editor's nodes is used first. Otherwise the item takes a
        /// resolved preview path, and if no path resolves, the CustomId itself is used as the path.
        /// </summary>
        private ImagesListItem BuildAdditionalMediaItem(string customId)
        {
            var nodes = EditorApi.Instance.Nodes;
            var previewBitmap = NodesHelper.ResolvePreviewBitmapFromCustomId(nodes, customId);
            if (previewBitmap != null)
                return new ImagesListItem(customId, null, previewBitmap);

            return new ImagesListItem(
                customId,
                NodesHelper.ResolvePreviewPathFromCustomId(nodes, customId) ?? customId);
        }

        #endregion
    }
}
