/*
 * Adds media nodes to the node editor graph, either from a local file or from workflow items
 * fetched from the server, working through the shared EditorApi.Instance and marking the project
 * unsaved. For a local file it resolves the path, builds a NodeMediaItem payload, creates a node
 * whose size and icons depend on the media kind, adds it, zooms to it and, for video, runs a
 * preview, convert and metadata pass that updates the node while it flashes. For a workflow it may
 * ask the user how much to load, skips items already on the graph, creates one node per remaining
 * item, then may auto-connect and arrange them before zooming to the clicked media.
 */
using System.IO;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows;
using NodeEditor.ViewModels;
using NodeEditor.Wpf.Enums;
using NorbeTo.Core.Extensions;
using NodeEditor.Api;
using NorbeTo.Core.ImageGeneration.Dto;
using NorbeTo.Core.Media.Video;
using NorbeTo.Core.Media.Video.Ffmpeg;
using NorbeTo.Core.Models;
using NorbeTo.Core.Services.Abstractions;
using NorbeTo.Core.Utils;
using NorbeTo.Domain;
using NorbeTo.Models;
using NorbeTo.Services.Video;
using NorbeTo.ViewModels;
using NorbeTo.Workspaces.Services;
using NorbeTo.Core.ExternalClients.Server;
using NodeEditor.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui;
using MediaKind = NorbeTo.Domain.MediaKind;

namespace NorbeTo.Services.Nodes
{
    /// <summary>
    /// Single entry-point for adding any kind of <see cref="MediaNodeViewModel"/> to the graph.
    /// </summary>
    public class MediaNodeService : ViewModelBase
    {
        private readonly IFileResolver _fileResolver;
        private readonly IProjectManagerService _projectManager;
        private readonly ServerHttpClient _serverHttpClient;
        private readonly IContentDialogManager _dialogManager;
        private readonly ISnackbarService _snackbarService;
        private readonly IVideoConverterPluginService _videoConverterPluginService;
        private readonly IFfmpegVideoProcessor _videoProcessor;
        private readonly IFfprobeMetadataReader _videoMetadataReader;
        private readonly VideoOptions _videoOptions;

        /// <summary>
        /// Every dependency is required; a null argument throws ArgumentNullException here instead
        /// of failing on first use.
        /// </summary>
        public MediaNodeService(IFileResolver fileResolver,
            IProjectManagerService projectManager,
            ServerHttpClient serverHttpClient,
            IContentDialogManager dialogManager,
            ISnackbarService snackbarService,
            IVideoConverterPluginService videoConverterPluginService,
            IFfmpegVideoProcessor videoProcessor,
            IFfprobeMetadataReader videoMetadataReader,
            VideoOptions videoOptions)
        {
            _fileResolver = fileResolver ?? throw new ArgumentNullException(nameof(fileResolver));
            _projectManager = projectManager ?? throw new ArgumentNullException(nameof(projectManager));
            _serverHttpClient = serverHttpClient ?? throw new ArgumentNullException(nameof(serverHttpClient));
            _dialogManager = dialogManager ?? throw new ArgumentNullException(nameof(dialogManager));
            _snackbarService = snackbarService ?? throw new ArgumentNullException(nameof(snackbarService));
            _videoConverterPluginService = videoConverterPluginService ?? throw new ArgumentNullException(nameof(videoConverterPluginService));
            _videoProcessor = videoProcessor ?? throw new ArgumentNullException(nameof(videoProcessor));
            _videoMetadataReader = videoMetadataReader ?? throw new ArgumentNullException(nameof(videoMetadataReader));
            _videoOptions = videoOptions ?? throw new ArgumentNullException(nameof(videoOptions));
        }

        /// <summary>
        /// Resolves to null when the file cannot be resolved, when the kind has no branch below, or
        /// when video processing fails or is cancelled; a null nodeSubname falls back to the file
        /// name.
        /// </summary>
        public Task<MediaNodeViewModel?> AddLocalMediaNode(
            string filePath,
            MediaKind mediaKind,
            string? nodeSubname)
        {
            return AddLocalMediaNodeCore(filePath, mediaKind, nodeSubname, renderedVideo: false);
        }

        /// <summary>
        /// Always treated as video with a fixed subname, and the renderedVideo flag makes
        /// processing skip conversion and use the file as it is.
        /// </summary>
        public Task<MediaNodeViewModel?> AddRenderedVideoNode(string filePath)
        {
            return AddLocalMediaNodeCore(filePath, MediaKind.Video, "Video edit", renderedVideo: true);
        }

        private async Task<MediaNodeViewModel?> AddLocalMediaNodeCore(
            string filePath,
            MediaKind mediaKind,
            string? nodeSubname,
            bool renderedVideo)
        {
            // The subname wins over the path, e.g. a null subname with "C:\clips\a.mp4" gives
            // "a.mp4".
            var fileName = nodeSubname ?? Path.GetFileName(filePath);
            var resolvedMedia = await _fileResolver.ResolveAsync(filePath, mediaKind);

            // Without a resolved file no node is created and nothing in the graph changes.
            if (resolvedMedia == null)
                return null;

            var payload = new NorbeTo.Models.NodeMediaItem
            {
                FileLocation = resolvedMedia.LocalPath,
                MediaKind = mediaKind,
                ThumbnailLocation = null,
                DisplayName = fileName
            };

            // For images the bitmap is decoded on the thread pool so the payload carries the full
            // pixel size; the image branch below decodes it again to get the display size.
            if (mediaKind == MediaKind.Image)
            {
                var bmp = await Task.Run(() => ImageProcessing.FilePathToBitmapImage(resolvedMedia.LocalPath));
                payload.Width = bmp.PixelWidth;
                payload.Height = bmp.PixelHeight;
            }

            {
                MediaNodeViewModel? node = null;

                // 3D models and splats get a fixed 280 by 280 node with the payload attached at
                // creation, while video gets a 280 by 158 placeholder with no payload until
                // processing assigns one.
                if (mediaKind == MediaKind.Model3d)
                {
                    node = await EditorApi.Instance.CreateMediaNodeAsync(
                        "3d model",
                        "Local 3D model",
                        fileName,
                        null,
                        280,
                        280,
                        null,
                        null,
                        null,
                        null,
                        null,
                        NodePosition.Nowhere,
                        NodeIcon.None,
                        NodeIcon.Code3d,
                        NodeIcon.None,
                        NodeIcon.None,
                        null,
                        false,
                        20,
                        20,
                        600,
                        600,
                        "#252525",
                        payload,
                        mediaKind
                    );
                }
                else if (mediaKind == MediaKind.Splats)
                {
                    node = await EditorApi.Instance.CreateMediaNodeAsync(
                        "splats",
                        "Local splats",
                        fileName,
                        null,
                        280,
                        280,
                        null,
                        null,
                        null,
                        null,
                        null,
                        NodePosition.Nowhere,
                        NodeIcon.None,
                        NodeIcon.Visual3d,
                        NodeIcon.None,
                        NodeIcon.None,
                        null,
                        false,
                        20,
                        20,
                        600,
                        600,
                        "#252525",
                        payload,
                        mediaKind
                    );
                }
                else if (mediaKind == MediaKind.Video)
                {
                    node = await EditorApi.Instance.CreateMediaNodeAsync(
                        "Local Video",
                        "Local Video",
                        fileName,
                        null,
                        280,
                        158,
                        null,
                        null,
                        null,
                        null,
                        MediaKind.Video.ToString(),
                        NodePosition.Nowhere,
                        NodeIcon.None,
                        NodeIcon.VideoCameraBack,
                        NodeIcon.None,
                        NodeIcon.VideoCameraBack,
                        null,
                        false,
                        20,
                        20,
                        600,
                        600,
                        "#252525",
                        null,
                        mediaKind
                        );
                }
                else if (mediaKind == MediaKind.Image)
                {
                    var bmp = ImageProcessing.FilePathToBitmapImage(resolvedMedia.LocalPath);
                    // The node size comes from the pixel size passed through RecalculateDimensions
                    // with 300, while the payload keeps the full pixel size set above.
                    var (imageWidth, imageHeight) = Calculations.RecalculateDimensions(bmp.PixelWidth, bmp.PixelHeight, 300);

                    node = await EditorApi.Instance.CreateMediaNodeAsync("Local Source",
                        "Local Source",
                        fileName,
                        null,
                        imageWidth,
                        imageHeight,
                        resolvedMedia.LocalPath,
                        null,
                        resolvedMedia.LocalPath,
                        null,
                        nameof(MediaKind.Image),
                        NodePosition.Nowhere,
                        NodeIcon.None,
                        NodeIcon.None,
                        NodeIcon.None,
                        NodeIcon.Photo,
                        null,
                        false,
                        20,
                        20,
                        600,
                        600,
                        "#252525",
                        payload,
                        mediaKind);
                }

                // Any media kind without a branch above leaves node null, so nothing is added.
                if (node == null)
                    return null;

                await EditorApi.Instance.AddNodeAsync(node, false);

                // Invoke waits for the zoom, and ContextIdle priority runs it after pending layout
                // and render work, so the new node's position exists before zooming.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    EditorApi.Instance.ZoomToNode(node.Id);
                }, System.Windows.Threading.DispatcherPriority.ContextIdle);

                // Marked unsaved before video processing, so the node is already counted even
                // while conversion is still running.
                _projectManager.MarkUnsaved();

                if (mediaKind == MediaKind.Video)
                {
                    // On failure the caller gets null although the node may still be on the graph
                    // showing the failure text; only the cancelled path deletes it.
                    var processed = await ProcessVideoNodeAsync(node, payload, renderedVideo);
                    if (!processed)
                        return null;
                }

                return node;
            }
        }

        /// <summary>
        /// Moves the node through a placeholder state, a preview, a conversion or size check, and a
        /// metadata read, and commits the payload and output port only when every step succeeds;
        /// any exception turns into a snackbar and false.
        /// </summary>
        private async Task<bool> ProcessVideoNodeAsync(
            MediaNodeViewModel node,
            NorbeTo.Models.NodeMediaItem payload,
            bool renderedVideo)
        {
            // Processing state with a flashing border and status text, cleared again in the
            // finally block.
            node.IsProcessing = true;
            node.BorderEffect = NodeBorderEffect.Flashing;
            node.CenterIcon = NodeIcon.None;
            node.InnerText = "Preparing video…";

            try
            {
                // Let the UI paint the placeholder first.
                await System.Windows.Threading.Dispatcher.Yield(
                    System.Windows.Threading.DispatcherPriority.Background);

                // Video conversion v1 depends on the external converter plugin.
                // Instead of silently failing offline, ask the user to download it.
                if (!await _videoConverterPluginService.EnsureAvailableAsync(
                        () => node.InnerText = "Downloading video converter…"))
                {
                    // The user declined or the converter is unavailable, so the node is removed;
                    // the finally block then skips MarkUnsaved because the node is no longer in
                    // Nodes.
                    node.InnerText = "Video conversion cancelled";
                    EditorApi.Instance.DeleteNode(node.Id);
                    return false;
                }
                
                node.InnerText = renderedVideo ? "Preparing rendered video…" : "Converting video…";
                // This icon marks work in progress; if it is still set when the finally block
                // runs, a step below threw.
                node.CenterIcon = NodeIcon.RobotAssistant;

                // The preview runs on the thread pool and gives the source width, height and a
                // thumbnail that becomes the poster.
                var preview = await Task.Run(() => _videoProcessor.CreatePreviewAsync(payload.FileLocation));

                // The payload keeps the preview's full size while the node itself gets the scaled
                // size computed next.
                payload.Width = preview.Width;
                payload.Height = preview.Height;
                payload.ThumbnailLocation = preview.ThumbnailPath;
                node.ImageUrl = preview.ThumbnailPath;

                var (displayWidth, displayHeight) = Calculations.RecalculateDimensions(preview.Width, preview.Height, 300);
                node.Width = displayWidth;
                node.Height = displayHeight;

                // Load poster quickly.
                await System.Windows.Threading.Dispatcher.Yield(
                    System.Windows.Threading.DispatcherPriority.Background);

                string convertedPath;
                // A rendered video only has its file size checked and keeps its path; any
                // exception from the check lands in the catch below.
                if (renderedVideo)
                {
                    _videoOptions.ValidateConvertedSize(new FileInfo(payload.FileLocation).Length);
                    convertedPath = payload.FileLocation;
                }
                else
                {
                    // Other videos are converted at Good quality with the long side capped at
                    // 1920, and the result path replaces the original from here on.
                    convertedPath = await Task.Run(() =>
                        _videoProcessor.ConvertAsync(
                            payload.FileLocation,
                            VideoQuality.Good,
                            maxLongSide: 1920));
                }

                node.InnerText = "Reading video metadata…";

                var metadata = await Task.Run(() =>
                    _videoMetadataReader.GetMetadataAsync(convertedPath));

                // The payload is assigned to the node only now, after conversion and metadata
                // succeeded, so a failed node keeps a null payload.
                payload.FileLocation = convertedPath;
                payload.Metadata = metadata;
                node.Payload = payload;

                // Convention: output port category or Flow type category
                //              must equal Media.Kind.ToString()
                node.AddPortAndRefresh(new PortViewModel
                {
                    Type = PortType.Output,
                    Category = MediaKind.Video.ToString(),
                    CustomId = convertedPath,
                    Icon = NodeIcon.VideoCameraBack
                });

                node.CenterIcon = NodeIcon.VideoCameraBack;
                node.InnerText = null;
                return true;
            }
            catch (Exception ex)
            {
                // The node is left in the graph with this text, and the exception message goes to
                // a snackbar.
                node.InnerText = "Video conversion failed";
                _snackbarService.Error("Video load error", ex.Message);
                return false;
            }
            finally
            {
                // Only a failure after conversion started leaves this icon; success already set
                // VideoCameraBack and is left unchanged.
                if (node.CenterIcon == NodeIcon.RobotAssistant)
                    node.CenterIcon = NodeIcon.None;

                node.IsProcessing = false;
                node.BorderEffect = NodeBorderEffect.None;
                // A node deleted on cancel is no longer in Nodes, so only a node still on the
                // graph marks the project unsaved.
                if (EditorApi.Instance.Nodes.Contains(node))
                {
                    _projectManager.MarkUnsaved();
                }
            }
        }

        /// <summary>
        /// Fetches the workflow around the clicked media, adds nodes for it and zooms to the node
        /// that holds that media; a server error, an empty list or a dismissed dialog ends the call
        /// with no graph changes.
        /// </summary>
        public async Task AddInferenceWorkflow(Guid mediaId)
        {
            var request = new InferenceWorkflowRequest
            {
                MediaId = mediaId
            };
            bool rearrangeNodes;

            // The HTTP call runs on the thread pool so the UI thread is not held while waiting.
            var result = await Task.Run(() => _serverHttpClient.GetWorkflow(request));

            // Covers both a null result and an unsuccessful one; a null result shows the default
            // message.
            if (result is not { Succeeded: true })
            {
                var error = result?.Error ?? "Cannot load workflow";

                _snackbarService.Error("Workflow", error);
                return;
            }

            var inferenceWorkflowsList = result.Value;
            // An empty workflow returns silently, with no refresh and no unsaved mark.
            if (inferenceWorkflowsList == null || inferenceWorkflowsList.Count == 0)
                return;

            rearrangeNodes = false;
            // The dialog is only shown when there is more than one item: null aborts, true loads
            // everything and rearranges, false keeps only the items for the clicked media.
            if (inferenceWorkflowsList.Count > 1)
            {
                var shouldLoad = await _dialogManager.ConfirmLoadWorkflowAsync(
                    inferenceWorkflowsList.Count,
                    CancellationToken.None);

                if (shouldLoad is null)
                    return;

                if (shouldLoad == false)
                {
                    rearrangeNodes = false;
                    // Each item is matched by its output media id, falling back to its input id;
                    // with mediaId X, items with Output X, or Output null and Input X, are kept,
                    // while Output Y and Input X is dropped.
                    inferenceWorkflowsList = inferenceWorkflowsList
                        .Where(x => (x.OutputMediaId ?? x.InputMediaId) == mediaId)
                        .ToList();
                }
                else if (shouldLoad == true)
                {
                    rearrangeNodes = true;
                }
            }

            foreach (var inferenceWorkflow in inferenceWorkflowsList)
            {
                // Make sure source/destination nodes are not loaded every time, when user click on media embeded in workflow. Check via payload.InferenceAttemptId property.
                if (EditorApi.Instance.Nodes.OfType<MediaNodeViewModel>().Any(x =>IsInferenceWorkflowAlreadyAdded(x, inferenceWorkflow)))
                    continue;

                // An empty attempt id marks the source item, which takes its URLs from the input
                // side; every other item uses the output side.
                var isSourceItem = inferenceWorkflow.InferenceAttemptId == Guid.Empty;
                var centerIcon = NodeIcon.None;
                var topIcon = NodeIcon.None;
                string? imageUrl = null;

                if (inferenceWorkflow.MediaKind == Domain.MediaKind.Image)
                {
                    centerIcon = NodeIcon.None;
                    // Images show the file itself as the node picture, while the other kinds show
                    // a thumbnail with a kind icon.
                    imageUrl = isSourceItem ? inferenceWorkflow.InputFileUrl : inferenceWorkflow.OutputFileUrl;
                }
                else if (inferenceWorkflow.MediaKind == Domain.MediaKind.Video)
                {
                    centerIcon = NodeIcon.VideoCameraBack;
                    imageUrl = isSourceItem ? inferenceWorkflow.InputThumbnailUrl : inferenceWorkflow.OutputThumbnailUrl;
                }
                else if (inferenceWorkflow.MediaKind == Domain.MediaKind.Model3d)
                {
                    centerIcon = NodeIcon.Code3d;
                    imageUrl = isSourceItem ? inferenceWorkflow.InputThumbnailUrl : inferenceWorkflow.OutputThumbnailUrl;
                }
                else if (inferenceWorkflow.MediaKind == Domain.MediaKind.Splats)
                {
                    centerIcon = NodeIcon.Visual3d;
                    imageUrl = isSourceItem ? inferenceWorkflow.InputThumbnailUrl : inferenceWorkflow.OutputThumbnailUrl;
                }

                // Only images and videos get a media id, preferring output over input; for other
                // kinds it stays null, and a null Guid? turns into an empty string when passed
                // below.
                Guid? nodeMediaId = inferenceWorkflow.MediaKind switch
                {
                    Domain.MediaKind.Image => inferenceWorkflow.OutputMediaId ?? inferenceWorkflow.InputMediaId,
                    Domain.MediaKind.Video => inferenceWorkflow.OutputMediaId ?? inferenceWorkflow.InputMediaId,
                    _ => null
                };

                Guid? linkedInputMediaId = nodeMediaId != inferenceWorkflow.InputMediaId
                    ? inferenceWorkflow.InputMediaId
                    : null;

                // The resolved file is only used below to choose the icons for media deleted on
                // the server.
                var resolvedMedia = await Task.Run(() => _fileResolver.ResolveAsync(
                    isSourceItem ? inferenceWorkflow.InputFileUrl : inferenceWorkflow.OutputFileUrl,
                    inferenceWorkflow.MediaKind,
                    false,
                    CancellationToken.None));

                // Deleted media that still resolves gets the hazard top icon; media that no longer
                // resolves gets the delete icon and the "File deleted" text.
                if (isSourceItem && inferenceWorkflow.InputIsDeleted ||
                    !isSourceItem && inferenceWorkflow.OutputIsDeleted)
                {
                    if (resolvedMedia != null)
                    {
                        topIcon = NodeIcon.CheckBioHazard;
                        centerIcon = NodeIcon.None;
                    }
                    else
                    {
                        topIcon = NodeIcon.None;
                        centerIcon = NodeIcon.Delete;
                    }
                }

                var outPortIcon = inferenceWorkflow.MediaKind switch
                {
                    Domain.MediaKind.Video => NodeIcon.VideoCameraBack,
                    Domain.MediaKind.Image => NodeIcon.Photo,
                    Domain.MediaKind.Model3d => NodeIcon.Code3d,
                    Domain.MediaKind.Splats => NodeIcon.Visual3d,
                    _ => NodeIcon.None
                };

                
                (int Width, int Height) size;
                // A missing size throws out of the loop, so nodes added earlier stay while
                // arranging, zooming and the unsaved mark are skipped.
                if (inferenceWorkflow.Width != null && inferenceWorkflow.Height != null)
                    size = Calculations.RecalculateDimensions(inferenceWorkflow.Width.Value, inferenceWorkflow.Height.Value, 300);
                else
                    throw new ArgumentNullException("Missing media Width or Height");

                var node = await EditorApi.Instance.CreateMediaNodeAsync(
                    isSourceItem ? "Source" : inferenceWorkflow.EngineName ?? string.Empty,
                    ArgBag.ToInfoString(inferenceWorkflow.Args, 10) ?? string.Empty,
                    inferenceWorkflow.Prompt ?? "",
                    centerIcon == NodeIcon.Delete ? "File deleted" : null,
                    size.Width,
                    size.Height,
                    imageUrl,
                    linkedInputMediaId.ToString(),
                    nodeMediaId.ToString(),
                    MediaKind.Image.ToString(),
                    inferenceWorkflow.MediaKind.ToString(),
                    NodePosition.Spawn,
                    topIcon,
                    centerIcon,
                    NodeIcon.Photo,
                    outPortIcon,
                    null,
                    false,
                    20,
                    20,
                    600,
                    600,
                    "#252525",
                    inferenceWorkflow,
                    inferenceWorkflow.MediaKind);

                await EditorApi.Instance.AddNodeAsync(node, true);
            }

            // Runs synchronously on the UI thread at ContextIdle so connecting, arranging and
            // zooming see the nodes added above laid out.
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (rearrangeNodes)
                {
                    EditorApi.Instance.AutoConnectByPortName(false);
                    EditorApi.Instance.ArrangeFlatSlotsFrom(rootNodeId: null, startX: 100, startY: 100, horizontalGap: 120, verticalGap: 120, groupGap: 120, reserved: null);
                }

                // The first media node whose workflow payload has the clicked media as input or
                // output gets the zoom, whether it was created now or earlier.
                var clickedMediaNode = EditorApi.Instance.Nodes
                    .OfType<MediaNodeViewModel>()
                    .Where(x => (x.Payload is InferenceWorkflowItem inferenceWorkflow) && (inferenceWorkflow.InputMediaId == mediaId || inferenceWorkflow.OutputMediaId == mediaId))
                    .FirstOrDefault();

                if (clickedMediaNode!=null)
                {
                    EditorApi.Instance.ZoomToNode(clickedMediaNode.Id);
                }
            }, System.Windows.Threading.DispatcherPriority.ContextIdle);

            // Keep edge/port visuals in sync with loaded media nodes.
            EditorApi.Instance.RefreshConnectionsVisuals();
            _projectManager.MarkUnsaved();
        }

        /// <summary>
        /// A candidate with an attempt id matches only an existing node with the same non-empty
        /// attempt id; a source candidate matches only an existing source with the same input media
        /// id, so a source never matches a non-source node.
        /// </summary>
        private static bool IsInferenceWorkflowAlreadyAdded(MediaNodeViewModel node, InferenceWorkflowItem inferenceWorkflow)
        {
            if (node.Payload is not InferenceWorkflowItem existingWorkflow)
            {
                return false;
            }

            var inferenceAttemptMissing = inferenceWorkflow.InferenceAttemptId == Guid.Empty;
            var existingInferenceAttemptMissing = existingWorkflow.InferenceAttemptId == Guid.Empty;

            if (!inferenceAttemptMissing)
            {
                return existingWorkflow.InferenceAttemptId != Guid.Empty &&
                       existingWorkflow.InferenceAttemptId == inferenceWorkflow.InferenceAttemptId;
            }

            // Source node often has InferenceAttemptId == Guid.Empty.
            // Match by InputMediaId to avoid recreating the same source after model clear.
            if (existingInferenceAttemptMissing)
            {
                return existingWorkflow.InputMediaId == inferenceWorkflow.InputMediaId;
            }

            return false;
        }
    }
}
