/*
 * Decides whether a generation may start and launches it from the node editor. The rule methods
 * map an engine role and the UI state to what the screen should show or allow. The two render
 * methods resolve the source media, obtain a server media id, build a MediaGenerationRequest and
 * hand it to the generation service for the target node. Render resolves the primary input through
 * the node graph, reuses a server id when the port's custom id names existing media and otherwise
 * uploads the local file, then gathers additional media and an optional drawing mask. Failures are
 * reported through the node presenter and sometimes a snackbar, and a successful start marks the
 * project unsaved.
 */
using System;
using System.Buffers;
using System.Buffers.Text;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Configuration.UserSecrets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Xaml.Behaviors;
using NodeEditor.Api;
using NodeEditor.Enums;
using NodeEditor.ViewModels;
using NodeEditor.Wpf.Enums;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;
using NorbeTo.Core.ClientConfiguration;
using NorbeTo.Core.ClientConfiguration.Enums;
using NorbeTo.Core.ExternalClients.Server;
using NorbeTo.Core.Extensions;
using NorbeTo.Core.Generation.Models;
using NorbeTo.Core.ImageGeneration;
using NorbeTo.Core.ImageGeneration.Dto;
using NorbeTo.Core.Models;
using NorbeTo.Core.Services.Abstractions;
using NorbeTo.Core.Utils;
using NorbeTo.Domain;
using NorbeTo.Domain.Generation.Enums;
using NorbeTo.Domain.ImageGeneration;
using NorbeTo.Helpers.Linq;
using NorbeTo.ViewModels.Renderer.Models;
using NorbeTo.Workspaces.Services;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace NorbeTo.Services.Generation;

/// <summary>
/// Holds no state of its own beyond the injected services; the rule methods take all UI state as
/// arguments and return plain values.
/// </summary>
public class GenerationNodeStartService
{
    // Core
    private readonly ISnackbarService _snackbarService;
    private readonly IFileResolver _fileResolver;
    private readonly IUserPreferencesService _userPreferencesService;
    private readonly IProjectManagerService _projectManager;

    // Services
    private readonly IGenerationService _generationService;

    // Modules
    private readonly ServerHttpClient _serverHttpClient;
    /// <summary>
    /// Used for both image and video uploads.
    /// </summary>
    private readonly MediaTransfer _imageUpload;

    // Loggers
    private readonly ILogger<GenerationNodeStartService> _logger;

    // Jobs
    private readonly IGenerationNodePresenterService _nodePresenter;

    public GenerationNodeStartService(
        ISnackbarService snackbarService,
        IFileResolver fileResolver,
        IUserPreferencesService userPreferencesService,
        IGenerationService generationService,
        IProjectManagerService projectManager,
        MediaTransfer imageUpload,
        ServerHttpClient serverHttpClient,
        ILogger<GenerationNodeStartService> logger,
        IGenerationNodePresenterService nodePresenter)
    {
        _snackbarService = snackbarService;
        _fileResolver = fileResolver;
        _userPreferencesService = userPreferencesService;
        _generationService = generationService;
        _projectManager = projectManager;
        _imageUpload = imageUpload;
        _serverHttpClient = serverHttpClient;
        _logger = logger;
        _nodePresenter = nodePresenter;
    }

    // ----------------------------
    // UI rules (no INotifyPropertyChanged, no OnUI calls)
    // ----------------------------

    public bool IsPromptVisible(EngineRole? selectedRole)
        => !(selectedRole is EngineRole.VideoUpscaler or EngineRole.ImageTraining or EngineRole.TrainingTrigger or EngineRole.TrainingDataInput);

    /// <summary>
    /// Hides the same roles as IsPromptVisible plus ImageUpscaler, so an image upscaler shows the
    /// prompt box but may run with it empty. A null role matches none of these, so it requires a
    /// prompt.
    /// </summary>
    public bool IsPromptRequired(EngineRole? selectedRole)
        => !(selectedRole is EngineRole.ImageUpscaler or EngineRole.VideoUpscaler or EngineRole.ImageTraining or EngineRole.TrainingTrigger or EngineRole.TrainingDataInput);

    /// <summary>
    /// Only ImageCreator runs without input media. A null role compares unequal, so it counts as
    /// needing media, and CanGenerate then demands an input port when no engine is selected.
    /// </summary>
    public bool IsMediaRequired(EngineRole? selectedRole)
        => selectedRole != EngineRole.ImageCreator;

    /// <summary>
    /// Runs the checks in a fixed order and returns at the first that fails, putting the reason in
    /// tooltip; the order decides which message the user sees. For example, with the Draw tab empty
    /// and the cost still loading, the drawing hint wins. tooltip is null on success and also when
    /// the cost is stale or missing with no error text.
    /// </summary>
    public bool CanGenerate(
        ClientInferenceEngineResponse? selectedEngine,
        NodeViewModel? selectedNode,
        string? prompt,
        IReadOnlyCollection<GenerationInstruction> instructions,
        bool isCostLoading,
        bool isCostDirty,
        CostResponse? cost,
        string? costEstimateError,
        bool isGenerationLoading,
        ImageSourceTab selectedImageSourceTab,
        bool hasVisibleInkLayerContent,
        bool hasVisibleAddedDrawingImage,
        bool hasVisibleArrowTextContent,
        bool isSelectedAreaActive,
        out string? tooltip,
        bool requireEnoughCredits = true)
    {
        // --- Check if the user is in drawing tab ---
        if (selectedImageSourceTab == ImageSourceTab.Draw &&
            !hasVisibleInkLayerContent &&
            !hasVisibleAddedDrawingImage &&
            !hasVisibleArrowTextContent &&
            !isSelectedAreaActive)
        {
            // Only the Draw tab counts here: any one of ink, added image, arrow text or an active
            // selected area is enough to pass.
            tooltip = "Draw a mark or add a reference image first.";
            return false;
        }
        // --- Existing Validations ---
        if (IsMediaRequired(selectedEngine?.Role) && selectedNode?.Ports.Any(x => x.Type == PortType.Input) != true)
        {
            // Reached when media is needed but the selected node is null or has no input port; the
            // engine's input kind only picks the wording.
            if (selectedEngine is { InputMediaKind: MediaKind.Image })
                tooltip = "Please select the image";
            else if (selectedEngine is { InputMediaKind: MediaKind.Video })
                tooltip = "Please select the video";
            else
                tooltip = "Please select some media";
            return false;
        }

        // A null engine does not match this pattern, so the check runs only for a selected engine
        // whose additional kind is neither Image nor Video. GatherAdditionalMediaId throws on the
        // same kinds.
        if (selectedEngine is { AdditionalMediaKind: not (MediaKind.Image or MediaKind.Video) })
        {
            tooltip = $"Additional {selectedEngine.AdditionalMediaKind} files are not supported by this client.";
            return false;
        }

        if (IsPromptRequired(selectedEngine?.Role) && string.IsNullOrWhiteSpace(prompt))
        {
            // Instructions stand in for a missing prompt: a blank prompt passes when at least one
            // instruction is given.
            if (instructions == null || instructions.Count <= 0)
            {
                tooltip = "You need to enter your prompt";
                return false;
            }
        }

        if (isCostLoading)
        {
            tooltip = "Calculating cost...";
            return false;
        }

        if (isCostDirty || cost == null)
        {
            // The estimate error is shown when there is one; otherwise the tooltip is null, so a
            // merely stale cost disables the action with no message.
            tooltip = string.IsNullOrWhiteSpace(costEstimateError)
                ? null
                : costEstimateError;
            return false;
        }

        if (isGenerationLoading)
        {
            tooltip = "Generation is already in progress";
            return false;
        }

        if (!cost.HasEnoughCredits)
        {
            tooltip = "Not enough credits, top-up to continue";
            // With requireEnoughCredits false this returns true but still sets the credits
            // tooltip. Example: HasEnoughCredits false and requireEnoughCredits false give true
            // together with the top-up message.
            return requireEnoughCredits is false;
        }

        tooltip = null;
        return true;
    }

    /// <summary>
    /// Starts a generation from a prepared model without Render's upload steps: the model already
    /// carries the MediaId, engine and kinds, and the file URL is resolved only for the blurred
    /// thumbnail. There is no try/catch, so exceptions from resolution or GenerateOnNode reach the
    /// caller.
    /// </summary>
    public async Task InstantRender(InstantRenderModel model)
    {
        // The outline is set before any await, so it is in place even when resolution fails and
        // the method returns early.
        model.DummyMediaNode.BorderEffect = NodeBorderEffect.Outline;

        // Resolution runs on the thread pool, so the calling thread is not held while the resolver
        // works.
        var resolvedSource = await Task.Run(
            async () => await _fileResolver.ResolveAsync(
                model.FileUrl,
                MediaKind.Image));

        if (resolvedSource is null)
        {
            _nodePresenter.SetFailedInternal(
                model.DummyMediaNode.Id,
                "Source file path not found for the dummy node");
            
            _snackbarService.Caution(
                "Generation error",
                "Source file path not found for the dummy node");
            
            return;
        }

        // AdditionalMediaId is null, so instant renders send only the primary media; PrivateMode
        // is read from user preferences at request time.
        var request = new MediaGenerationRequest
        {
            EngineId = model.EngineId,
            OutputMediaKind = model.OutputMediaKind,
            InputMediaKind = model.InputMediaKind,
            MediaId = model.MediaId,
            AdditionalMediaId = null,
            Prompt = model.Prompt,
            PrivateMode = _userPreferencesService.PrivateMode,
            Args = model.Args
        };

        var imageDetails = new ImageDetails
        {
            BlurredThumbnailLocalPath = resolvedSource.BlurredThumbnailPath
        };

        // With CancellationToken.None, the start cannot be cancelled from here once requested.
        var startResult = await Task.Run(
            async () => await _generationService.GenerateOnNode(
                request,
                imageDetails,
                model.DummyMediaNode.Id,
                CancellationToken.None));
        if (startResult.Succeeded)
        {
            _projectManager.MarkUnsaved();
        }
        else
        {
            // On failure the node and the snackbar show the same text: the service error, or a
            // fallback when it has none.
            _nodePresenter.SetFailedInternal(
                model.DummyMediaNode.Id,
                startResult.Error ?? "Cannot start the generation");
            
            _snackbarService?.Caution(
                "Cannot generate",
                startResult.Error ?? "Cannot start the generation");
        }

        // Connection visuals are refreshed on both outcomes, after the node state has changed.
        EditorApi.Instance.RefreshConnectionsVisuals(true);
    }
    
    /// <summary>
    /// When the engine role needs media, the primary input is resolved through the graph and turned
    /// into a server media id, and then additional media are gathered and the request is sent.
    /// Every exception is logged and marks the dummy node failed with its message. This includes
    /// the NotSupportedException and InvalidOperationException that GatherAdditionalMediaId throws.
    /// </summary>
    public async Task Render(RenderModel model)
    {
        try
        {
            // Both stay null for roles that need no media, which leaves MediaId null and the
            // thumbnail path unset in the request.
            Guid? primaryMediaId = null;
            string blurredThumbnailPath = null;

            if (IsMediaRequired(model.Engine.Role))
            {
                var selectedNode = model.SelectedNode;

                if (selectedNode is null)
                {
                    _nodePresenter.SetFailedInternal(
                        model.DummyMediaNode.Id,
                        "Input media is required");

                    return;
                }

                var nodeMediaKind = selectedNode.MediaKind;

                // The file comes from the source node found for the dummy node, not from
                // model.SelectedNode; SelectedNode only supplies the media kind and the video
                // thumbnail URL.
                var sourceNode = EditorApi.Instance.Nodes.FindSourceNodeByNode(model.DummyMediaNode);

                if (sourceNode == null)
                {
                    _nodePresenter.SetFailedInternal(
                        model.DummyMediaNode.Id,
                        "Source file path not found for the dummy node");
                    return;
                }

                var filePathOrUrl = sourceNode.FindOutputFilePathOrUrlByNode();
                if (string.IsNullOrWhiteSpace(filePathOrUrl))
                {
                    _nodePresenter.SetFailedInternal(
                        model.DummyMediaNode.Id,
                        "Source file path not found for the dummy node");
                    return;
                }

                // The resolved file supplies the local path used for upload and the blurred
                // thumbnail path for the node.
                ResolvedFile? resolvedFile =
                    await Task.Run(async () =>
                        await _fileResolver.ResolveAsync(
                            filePathOrUrl,
                            nodeMediaKind));

                if (resolvedFile is null)
                {
                    _nodePresenter.SetFailedInternal(
                        model.DummyMediaNode.Id,
                        "Source file path not found for the dummy node");
                    
                    return;
                }

                blurredThumbnailPath = resolvedFile.BlurredThumbnailPath;

                // For a video with an image URL, that image's blurred thumbnail replaces the
                // video's own. If the image resolves to null, the video's thumbnail is kept.
                if (nodeMediaKind == MediaKind.Video &&
                    !string.IsNullOrWhiteSpace(selectedNode.ImageUrl))
                {
                    var resolvedSourceThumb = await Task.Run(async () =>
                        await _fileResolver.ResolveAsync(
                            selectedNode.ImageUrl,
                            MediaKind.Image));

                    if (resolvedSourceThumb is not null)
                    {
                        blurredThumbnailPath = resolvedSourceThumb?.BlurredThumbnailPath;
                    }
                }

                // Only the first custom id among the dummy node's input ports names the primary
                // source.
                var sourcePortIds = model.DummyMediaNode.FindNodeCustomIds(PortType.Input);
                var sourcePortId = sourcePortIds?.FirstOrDefault();

                if (sourcePortId is null)
                {
                    _nodePresenter.SetFailedInternal(
                        model.DummyMediaNode.Id,
                        "Source port not found on the dummy node");
                    return;
                }

                // A custom id that parses as a Guid is reused only if MediaExist succeeds. A
                // non-Guid id, such as a local path, or media the server lacks falls through to
                // upload.
                if (Guid.TryParse(sourcePortId, out var parsedSourceMediaId))
                {
                    var existResult = await Task.Run(async () =>
                        await _serverHttpClient.MediaExist(parsedSourceMediaId));

                    if (existResult.Succeeded)
                    {
                        primaryMediaId = parsedSourceMediaId;
                    }
                }

                // The pattern binds as nodeMediaKind is (Image or Video), so uploading happens
                // only when no server id was found and the kind is one of these two. For any other
                // kind primaryMediaId stays null and the guard below fails the node.
                if (primaryMediaId is null && nodeMediaKind is MediaKind.Image or MediaKind.Video)
                {
                    MediaUploadResponse? primaryUpload;

                    if (nodeMediaKind == MediaKind.Video)
                    {
                        primaryUpload = await _imageUpload.SendVideoGetId(
                            resolvedFile.LocalPath,
                            _userPreferencesService.PrivateMode);
                    }
                    else
                    {
                        // The file is decoded into a bitmap on the thread pool; a null bitmap ends
                        // the render with the node failed.
                        var bitmap = await Task.Run(() =>
                            resolvedFile.LocalPath.FilePathToBitmapImage());

                        if (bitmap is null)
                        {
                            _nodePresenter.SetFailedInternal(
                                model.DummyMediaNode.Id,
                                "Cannot process the bitmap");
                            return;
                        }

                        primaryUpload = await Task.Run(async () =>
                            await _imageUpload.SendImageGetId(
                                bitmap,
                                "lastMinute_SourceImage",
                                _userPreferencesService.PrivateMode));
                    }

                    // A null response from either upload path ends the render with only the node
                    // state set and no snackbar.
                    if (primaryUpload is null)
                    {
                        _nodePresenter.SetFailedInternal(
                            model.DummyMediaNode.Id,
                            "Media upload failed");
                        return;
                    }

                    primaryMediaId = primaryUpload.Id;

                    // Outside private mode, media nodes referring to the local path get the
                    // uploaded URL, thumbnail URL and the id as a string, which is the form the
                    // Guid check above parses.
                    if (!_userPreferencesService.PrivateMode)
                    {
                        EditorApi.Instance.Nodes
                            .OfType<MediaNodeViewModel>()
                            .ReplaceLocalMediaReferences(
                                filePathOrUrl,
                                primaryUpload.FileUrl,
                                primaryUpload.ThumbnailUrl,
                                primaryUpload.Id.ToString());
                    }
                }
            }

            // Rejects a missing id and Guid.Empty alike. This is reached, for example, when the
            // kind was neither image nor video.
            if (IsMediaRequired(model.Engine.Role) &&
                (!primaryMediaId.HasValue || primaryMediaId == Guid.Empty))
            {
                _nodePresenter.SetFailedInternal(
                    model.DummyMediaNode.Id,
                    "Input media is required");
                return;
            }


            // Called for every engine, including roles that need no media, so an engine whose
            // additional kind is neither Image nor Video makes this throw and the catch below
            // fails the node.
            List<Guid> additionalMediaId = await Task.Run(async () =>
                await GatherAdditionalMediaId(
                    model.DummyMediaNode,
                    model.Engine.AdditionalMediaKind,
                    model.DrawingCombined,
                    model.DrawingKey));

            // The prompt is sent only when the prompt box is visible, so hidden-prompt roles send
            // null even if model.Prompt holds text; instructions are sent either way.
            var request = new MediaGenerationRequest
            {
                EngineId = model.Engine.Id,
                OutputMediaKind = model.Engine.OutputMediaKind,
                InputMediaKind = model.Engine.InputMediaKind,
                MediaId = primaryMediaId,
                AdditionalMediaId = additionalMediaId,
                Prompt = model.IsPromptVisible ? model.Prompt : null,
                Instructions = model.Instructions,
                PrivateMode = _userPreferencesService.PrivateMode,
                Args = model.Args,
            };

            var imageDetails = new ImageDetails
            {
                BlurredThumbnailLocalPath = blurredThumbnailPath
            };

            var result = await Task.Run(async () =>
                await _generationService.GenerateOnNode(
                    request,
                    imageDetails,
                    model.DummyMediaNode.Id,
                    CancellationToken.None));

            if (result.Succeeded)
            {
                _projectManager.MarkUnsaved();
            }
            else
            {
                // On a refused start the node is reset rather than marked failed, and the reason
                // appears in a seven-second snackbar posted through the dispatcher.
                _nodePresenter.Reset(model.DummyMediaNode.Id);

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    _snackbarService.Caution(
                        "Info",
                        result.Error ?? "Cannot start the generation",
                        TimeSpan.FromSeconds(7));
                });
            }
        }
        catch (Exception ex)
        {
            // Exceptions from resolution, upload, gathering or the request all land here.
            _logger.LogError(ex, "Error in generation service");

            _nodePresenter.SetFailedInternal(
                model.DummyMediaNode.Id,
                ex.Message);
        }
    }
    
    /// <summary>
    /// Turns the dummy node's additional-port custom ids into server media ids in the order
    /// FindNodeCustomIds returns, then appends the uploaded drawing mask if there is one. An
    /// existing local file is uploaded. A Guid is reused if the server has it and is otherwise
    /// re-uploaded from its node. Anything else is skipped with a snackbar. Per-item failures skip
    /// that item, so the list can be shorter than the ports. This runs under Task.Run, so snackbar
    /// and node work go through the dispatcher.
    /// </summary>
    private async Task<List<Guid>> GatherAdditionalMediaId(
        NodeViewModel dummyNode,
        MediaKind additionalMediaKind,
        BitmapSource? drawingCombined,
        Guid? drawingKey)
    {
        bool isSupportedAdditionalMediaKind = additionalMediaKind switch
        {
            MediaKind.Image or MediaKind.Video => true,
            _ => false
        };
        
        // Throws before any upload, so no media is sent for an engine whose additional kind this
        // client cannot supply.
        if (!isSupportedAdditionalMediaKind)
            throw new NotSupportedException(
                $"Additional {additionalMediaKind} files are not supported by this client.");

        // The drawing is uploaded as an image, so an engine that takes video as additional media
        // cannot accept it.
        if (drawingCombined is not null && additionalMediaKind != MediaKind.Image)
            throw new InvalidOperationException(
                $"This engine does not accept drawings as additional media.");

        var additionalFileIds = dummyNode.FindNodeCustomIds(
            PortType.Input,
            PortDescription.Additional);

        List<Guid> mediaIds = new List<Guid>();
        
        foreach (var customId in additionalFileIds)
        {
            // The file check comes before the Guid parse, so a string that names an existing file
            // is uploaded even if it would also parse as a Guid.
            if (File.Exists(customId))
            {
                try
                {
                    MediaUploadResponse? result = await UploadAdditionalMediaAsync(customId, additionalMediaKind);

                    if (result != null)
                    {
                        mediaIds.Add(result.Id);

                        // Outside private mode the local path is replaced by the uploaded URLs in
                        // every media node that references it, as Render does for the primary
                        // media.
                        if (!_userPreferencesService.PrivateMode)
                        {
                            EditorApi.Instance.Nodes
                                .OfType<MediaNodeViewModel>()
                                .ReplaceLocalMediaReferences(
                                    customId,
                                    result.FileUrl,
                                    result.ThumbnailUrl,
                                    result.Id.ToString());
                        }
                    }
                    else
                    {
                        // A null response skips this id with a warning, and the loop goes on.
                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            _snackbarService?.Caution("Upload error", $"Cannot upload media for '{customId}'");
                        });
                    }
                }
                catch (Exception ex)
                {
                    // An exception during this upload skips the id with an error snackbar.
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        _snackbarService?.Error($"Upload '{customId}'", ex.Message);
                    });
                }
            }
            else if (Guid.TryParse(customId, out Guid mediaId))
            {
                try
                {
                    // This branch runs inside Task.Run, so its snackbar calls go through the
                    // dispatcher as the other branches do.
                    var existResult = await _serverHttpClient.MediaExist(mediaId);
                    if (existResult.Succeeded)
                    {
                        // Media the server already holds is reused without any upload.
                        mediaIds.Add(mediaId);
                        continue;
                    }

                    // Find source node
                    var selectedNode = EditorApi.Instance.Nodes
                        .FindNodeByCustomId(customId)?.FirstOrDefault();

                    // When the server lacks the media, the node carrying this custom id supplies
                    // the file to upload again. A missing node, an empty path or a failed
                    // resolution each skip the id with the same warning.
                    if (selectedNode is null)
                    {
                        await Application.Current.Dispatcher.InvokeAsync(() => _snackbarService.Caution("Generation error",
                            "Additional file path not found for the dummy node"));
                        continue;
                    }

                    // Get file path or URL and resolve
                    var filePathOrUrl = selectedNode.FindOutputFilePathOrUrlByNode();
                    if (string.IsNullOrWhiteSpace(filePathOrUrl))
                    {
                        await Application.Current.Dispatcher.InvokeAsync(() => _snackbarService.Caution("Generation error",
                            "Additional file path not found for the dummy node"));
                        continue;
                    }

                    var resolvedFile = await _fileResolver.ResolveAsync(
                        filePathOrUrl, 
                        additionalMediaKind);

                    if (resolvedFile is null)
                    {
                        await Application.Current.Dispatcher.InvokeAsync(() => _snackbarService.Caution("Generation error",
                            "Additional file path not found for the dummy node"));
                        continue;
                    }

                    // Upload media
                    var result = await UploadAdditionalMediaAsync(resolvedFile.LocalPath, additionalMediaKind);
                    // A null upload skips the id without a message.
                    if (result == null) continue;
                    mediaIds.Add(result.Id);
                }
                catch
                {
                    continue; // silently skip invalid additional files
                }
            }
            else
            {
                // Ids that are neither an existing file nor a Guid are dropped with a generic
                // warning.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    _snackbarService?.Caution("Additional files", "Cannot add any additional file");
                });
            }
        }

        // Append drawing mask if exists
        if (drawingCombined != null)
        {
            try
            {
                // The mask is appended after all port media, so when its upload succeeds it is the
                // last id in the list.
                var combinedMask = await _imageUpload.SendImageGetId(drawingCombined, "drawingCombined", _userPreferencesService.PrivateMode);

                if (combinedMask != null)
                {
                    mediaIds.Add(combinedMask.Id);
                    // Awaited, so the drawing node update on the dispatcher finishes before the id
                    // list goes back to Render.
                    await UpdateDrawingNodeAfterUploadAsync(drawingKey, combinedMask);
                }
                else
                {
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        _snackbarService?.Caution("Upload error", "Cannot upload mask image");
                    });
                }
            }
            catch (Exception ex)
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    _snackbarService?.Error("DrawingCombined", $"Error adding mask image: {ex.Message}");
                });
            }
        }

        return mediaIds;
    }

    /// <summary>
    /// Uploads one additional item by kind: a video by its path, an image by decoding it to a
    /// bitmap first. An image that cannot be decoded returns null, which the caller treats as a
    /// failed upload. Other kinds throw, although GatherAdditionalMediaId has already rejected
    /// them.
    /// </summary>
    private async Task<MediaUploadResponse?> UploadAdditionalMediaAsync(
        string localPath,
        MediaKind mediaKind)
    {
        if (mediaKind == MediaKind.Video)
        {
            return await _imageUpload.SendVideoGetId(
                localPath,
                _userPreferencesService.PrivateMode);
        }

        if (mediaKind != MediaKind.Image)
            throw new NotSupportedException(
                $"Additional {mediaKind} files are not supported by this client.");

        // Decoded on the current thread, which is a pool thread when called from
        // GatherAdditionalMediaId under Task.Run.
        var bitmap = localPath.FilePathToBitmapImage();
        return bitmap is null
            ? null
            : await _imageUpload.SendImageGetId(
                bitmap,
                "additionalMedia",
                _userPreferencesService.PrivateMode);
    }

    /// <summary>
    /// Points the drawing node that produced the mask at the uploaded file. Without a usable key or
    /// file URL it does nothing. Otherwise the lookup and edits run on the dispatcher, and the
    /// returned task completes when they have finished.
    /// </summary>
    private Task UpdateDrawingNodeAfterUploadAsync(Guid? drawingKey, MediaUploadResponse upload)
    {
        if (drawingKey is null || drawingKey == Guid.Empty || string.IsNullOrWhiteSpace(upload.FileUrl))
            return Task.CompletedTask;

        return Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // Only the first media node whose payload is a DrawingNodePayload with this key is
            // updated. If none matches, the graph is left unchanged and the project is not marked
            // unsaved.
            var drawingNode = EditorApi.Instance.Nodes
                .OfType<MediaNodeViewModel>()
                .FirstOrDefault(node => node.Payload is DrawingNodePayload payload &&
                                        payload.DrawingKey == drawingKey);

            if (drawingNode == null)
                return;

            drawingNode.ImageUrl = upload.FileUrl;
            // The drawing payload is swapped for an InferenceWorkflowItem that holds the upload's
            // id, URLs and kind with a succeeded status.
            drawingNode.Payload = new InferenceWorkflowItem
            {
                InferenceAttemptId = Guid.Empty,
                CreatedAt = DateTime.UtcNow,
                InputMediaId = upload.Id,
                InputFileUrl = upload.FileUrl,
                InputThumbnailUrl = upload.ThumbnailUrl,
                MediaKind = upload.Kind,
                Status = InferenceJobStatus.Succeeded
            };

            // Icon and inner text are cleared once the node has an image URL.
            drawingNode.CenterIcon = NodeIcon.None;
            drawingNode.InnerText = null;

            // The project is marked unsaved only when a node was actually changed.
            _projectManager.MarkUnsaved();
        }).Task;
    }
}
