/*
 * Starts a painter AI generation for a selected region. It checks that the engine accepts a
 * reference image, uploads the selection bitmap and an optional reference image through
 * MediaTransfer, and builds a MediaGenerationRequest that the generation service runs against the
 * selection's layer. Each failure found before the request is sent, and any exception, both calls
 * FailPainterGeneration for the layer and returns a failed Result with the same message. That way
 * the painter layer and the caller see the same outcome. Only a successful start marks the project
 * unsaved.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using NorbeTo.Core;
using NorbeTo.Core.ClientConfiguration;
using NorbeTo.Core.ImageGeneration;
using NorbeTo.Core.ImageGeneration.Dto;
using NorbeTo.Core.Services.Abstractions;
using NorbeTo.Core.Utils;
using NorbeTo.Domain;
using NorbeTo.Domain.Generation.Enums;
using NorbeTo.UserControls.Painter;
using NorbeTo.Workspaces.Services;

namespace NorbeTo.Services.Generation;

public sealed class GenerationPainterStartService
{
    private readonly IUserPreferencesService _userPreferencesService;
    private readonly IProjectManagerService _projectManager;
    private readonly IGenerationService _generationService;
    private readonly MediaTransfer _imageUpload;
    private readonly ILogger<GenerationPainterStartService> _logger;

    /// <summary>
    /// All five dependencies are required, and a null one throws ArgumentNullException when the
    /// service is built.
    /// </summary>
    public GenerationPainterStartService(
        IUserPreferencesService userPreferencesService,
        IGenerationService generationService,
        IProjectManagerService projectManager,
        MediaTransfer imageUpload,
        ILogger<GenerationPainterStartService> logger)
    {
        _userPreferencesService = userPreferencesService ?? throw new ArgumentNullException(nameof(userPreferencesService));
        _generationService = generationService ?? throw new ArgumentNullException(nameof(generationService));
        _projectManager = projectManager ?? throw new ArgumentNullException(nameof(projectManager));
        _imageUpload = imageUpload ?? throw new ArgumentNullException(nameof(imageUpload));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }


    /// <summary>
    /// The result comes from GenerateOnPainter when the request is sent, and from a local
    /// Result.Failure otherwise. Uploads use the user's PrivateMode preference, which is read once
    /// for each upload and again for the request.
    /// </summary>
    public async Task<Result> RenderPainterSelection(PainterAiGenerationSelection selection
        , ClientInferenceEngineResponse engine
        , string? prompt
        , bool isPromptVisible
        , IReadOnlyCollection<GenerationInstruction>? instructions
        , Dictionary<string, JsonElement>? args
        , string? referenceImagePath
        , CancellationToken ct = default)
    {
        // The try block covers the uploads, the file checks and the generation call. Any exception
        // from them, including the cancellation thrown when ct is already cancelled before
        // Task.Run starts its work, becomes a layer failure.
        try
        {
            // Checked before any upload, so an engine without image side media costs no transfer.
            if (!string.IsNullOrWhiteSpace(referenceImagePath) && engine.AdditionalMediaKind != MediaKind.Image)
            {
                _generationService.FailPainterGeneration(selection.LayerId,
                    "This engine does not accept reference images as additional media.");

                return Result.Failure("This engine does not accept reference images as additional media.");
            }

            // The selection upload runs on the thread pool; ct only stops the work from starting,
            // not an upload already under way.
            var mediaId = await Task.Run(async () => await _imageUpload.SendImageGetId(selection.SelectedBitmap,
                    "painter_selection",
                    _userPreferencesService.PrivateMode),
                ct
            );

            // A null id means the selection upload produced nothing. The layer is failed before
            // the reference image is checked or uploaded.
            if (mediaId == null)
            {
                _generationService.FailPainterGeneration(selection.LayerId,
                    "Image upload failed");
                return Result.Failure("Image upload failed");
            }

            // With no reference path this stays null, so the request carries a null
            // AdditionalMediaId rather than an empty list.
            List<Guid>? additionalMedias = null;
            if (!string.IsNullOrWhiteSpace(referenceImagePath))
            {
                // A missing file gets the same message as a failed upload, so the user sees one
                // reason for both.
                if (!File.Exists(referenceImagePath))
                {
                    _generationService.FailPainterGeneration(selection.LayerId,
                        "Reference image upload failed");
                    return Result.Failure("Reference image upload failed");
                }

                var referenceImage = ImageProcessing.FilePathToBitmapImage(referenceImagePath);

                // An unreadable reference file yields no id and takes the upload-failure path
                // below.
                var referenceMediaId = referenceImage != null
                    ? await _imageUpload.SendImageGetId(referenceImage,
                        "referenceImage",
                        _userPreferencesService.PrivateMode)
                    : null;

                if (referenceMediaId == null)
                {
                    _generationService.FailPainterGeneration(selection.LayerId,
                        "Reference image upload failed");
                    return Result.Failure("Reference image upload failed");
                }

                // Only one reference image is ever sent, as the single additional media id.
                additionalMedias = [referenceMediaId.Id];
            }

            // The prompt is sent only when isPromptVisible is true, so hidden prompt text goes as
            // null. Instructions are copied into a new list, and ShowInHistory is always false for
            // painter generations.
            var request = new MediaGenerationRequest
            {
                EngineId = engine.Id,
                OutputMediaKind = engine.OutputMediaKind,
                InputMediaKind = engine.InputMediaKind,
                MediaId = mediaId.Id,
                AdditionalMediaId = additionalMedias,
                Prompt = isPromptVisible ? prompt : null,
                Instructions = instructions?.ToList(),
                ShowInHistory = false,
                PrivateMode = _userPreferencesService.PrivateMode,
                Args = args
            };

            // The project is marked unsaved only when generation starts, not when an upload fails.
            var result = await Task.Run(async () => await _generationService.GenerateOnPainter(request, selection.LayerId, ct), ct);
            // A failed Result from GenerateOnPainter is returned as it is, and
            // FailPainterGeneration is not called for it here.
            if (result.Succeeded)
                _projectManager.MarkUnsaved();
            return result;
        }
        catch (Exception exception)
        {
            // The exception is logged with its stack trace, while the layer and the caller receive
            // only its message.
            _logger.LogError(exception, "Error starting painter generation");
            _generationService.FailPainterGeneration(selection.LayerId, exception.Message);
            return Result.Failure(exception.Message);
        }
    }
}
