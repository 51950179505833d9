/*
 * Backs a tool that turns one to four view images (front, right, back, left) into a panorama.
 * Paths are set from a file dialog or by drop, and every change re-checks whether Make may run.
 * Make starts a preview pulse, then loads, converts and uploads each existing image in turn to
 * collect media ids. It registers a presenter callback that writes the result path into
 * PreviewImagePath, then asks the generation service to run using the same pulse key and window
 * id. If any image fails to resolve, convert or upload, a caution snackbar is shown and Make
 * returns before generation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using NorbeTo.Core.Extensions;
using NorbeTo.Core.ImageGeneration;
using NorbeTo.Core.ImageGeneration.Dto;
using NorbeTo.Core.ExternalClients.Server;
using NorbeTo.Domain;
using NorbeTo.Core;
using NorbeTo.Core.Services.Abstractions;
using NorbeTo.Core.Tools.Contracts;
using NorbeTo.Core.Utils;
using NorbeTo.Services.Generation;
using NorbeTo.Services.Pulse;
using Wpf.Ui;

namespace NorbeTo.ViewModels.Tools;

public partial class PanoramaToolViewModel : ViewModelBase
{
    private readonly MediaTransfer _mediaTransfer;
    private readonly ISnackbarService _snackbarService;
    private readonly IFileResolver _fileResolver;
    private readonly IUserPreferencesService _userPreferencesService;
    private readonly IGenerationService _generationService;
    private readonly IUiPulseService _uiPulseService;
    private readonly IGenerationToolPresenterService _toolPresenter;

    public string MakeDescription => "The more views you load, the better the effect might be. Views need to be consistent.";
    public string ToolDescription => "Upload 1-4 views to generate a seamless 360° panorama";
    public string CostText => "2";
    /// <summary>
    /// The same instance goes to the pulse service, the presenter registration and the generation
    /// call, which ties the preview animation and the result to this tool.
    /// </summary>
    public object PanoramaPreviewPulseKey { get; } = "PanoramaPreviewPulseKey";

    /// <summary>
    /// Set only through the presenter callback registered in Make.
    /// </summary>
    [ObservableProperty]
    private string previewImagePath = string.Empty;

    /// <summary>
    /// Each of the four view paths re-queries CanMake when it changes, so Make is enabled once any
    /// one of them names an existing file.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(MakeCommand))]
    private string frontImagePath = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(MakeCommand))]
    private string rightImagePath = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(MakeCommand))]
    private string backImagePath = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(MakeCommand))]
    private string leftImagePath = string.Empty;

    public PanoramaToolViewModel(
        MediaTransfer mediaTransfer,
        ISnackbarService snackbarService,
        IFileResolver fileResolver,
        IUserPreferencesService userPreferencesService,
        ServerHttpClient serverHttpClient,
        IGenerationService generationService,
        IUiPulseService uiPulseService,
        IGenerationToolPresenterService toolPresenter)
    {
        _mediaTransfer = mediaTransfer ?? throw new ArgumentNullException(nameof(mediaTransfer));
        _snackbarService = snackbarService ?? throw new ArgumentNullException(nameof(snackbarService));
        _fileResolver = fileResolver ?? throw new ArgumentNullException(nameof(fileResolver));
        _userPreferencesService = userPreferencesService ?? throw new ArgumentNullException(nameof(userPreferencesService));
        _generationService = generationService ?? throw new ArgumentNullException(nameof(generationService));
        _uiPulseService = uiPulseService ?? throw new ArgumentNullException(nameof(uiPulseService));
        _toolPresenter = toolPresenter ?? throw new ArgumentNullException(nameof(toolPresenter));
    }

    /// <summary>
    /// When the dialog is cancelled, TryBrowseImage returns false and the current path is kept.
    /// </summary>
    [RelayCommand]
    private void BrowseFront()
    {
        if (TryBrowseImage(out var imagePath))
        {
            FrontImagePath = imagePath;
        }
    }

    [RelayCommand]
    private void BrowseRight()
    {
        if (TryBrowseImage(out var imagePath))
        {
            RightImagePath = imagePath;
        }
    }

    [RelayCommand]
    private void BrowseBack()
    {
        if (TryBrowseImage(out var imagePath))
        {
            BackImagePath = imagePath;
        }
    }

    [RelayCommand]
    private void BrowseLeft()
    {
        if (TryBrowseImage(out var imagePath))
        {
            LeftImagePath = imagePath;
        }
    }

    /// <summary>
    /// The dropped path is stored as given, with no check of extension or existence; a missing file
    /// is left out later by GetExistingImagePaths.
    /// </summary>
    [RelayCommand]
    private void DropFront(string filePath)
    {
        FrontImagePath = filePath;
    }

    [RelayCommand]
    private void DropRight(string filePath)
    {
        RightImagePath = filePath;
    }

    [RelayCommand]
    private void DropBack(string filePath)
    {
        BackImagePath = filePath;
    }

    [RelayCommand]
    private void DropLeft(string filePath)
    {
        LeftImagePath = filePath;
    }

    [RelayCommand(CanExecute = nameof(CanMake))]
    private async Task Make()
    {
        // The pulse starts before any upload, so the preview animates for the whole run, uploads
        // included.
        _uiPulseService.Start(PanoramaPreviewPulseKey);

        // The paths are read again here, so a file deleted since CanMake last ran is skipped. For
        // example, with only front and back set, two uploads run and mediaIds holds [front id,
        // back id].
        var imagePaths = GetExistingImagePaths();
        var mediaIds = new List<Guid>();

        foreach (var imagePath in imagePaths)
        {
            // Resolving, bitmap conversion and upload each run through Task.Run, which keeps that
            // work off the UI thread.
            var resolvedFile = await Task.Run(async () =>
                await _fileResolver.ResolveAsync(imagePath, MediaKind.Image));

            // Any failure stops the loop at once, so no request is built from only some of the
            // views.
            if (resolvedFile is null)
            {
                _snackbarService.Caution("Generation error", "Cannot resolve file path");
                return;
            }

            var bitmap = await Task.Run(() =>
                ImageProcessing.FilePathToBitmapImage(resolvedFile.LocalPath));

            if (bitmap is null)
            {
                _snackbarService.Caution("Generation error", "Cannot process the image");
                return;
            }

            // PrivateMode is read for every upload and again for the request, so a change to it
            // during the loop can give the uploads and the request different values.
            var uploadResponse = await Task.Run(async () =>
                await _mediaTransfer.SendImageGetId(
                    bitmap,
                    "tool_panorama_SourceImage",
                    _userPreferencesService.PrivateMode));

            if (uploadResponse is null)
            {
                _snackbarService.Caution("Generation error", "Failed to upload source image");
                return;
            }

            mediaIds.Add(uploadResponse.Id);
        }

        var request = new PanoramaToolRequest
        {
            PrivateMode = _userPreferencesService.PrivateMode,
            MediaIds = mediaIds
        };

        // A new id for each run keeps this run's presenter registration apart from earlier ones.
        var toolWindowId = Guid.NewGuid();
        // The result comes back through the tool presenter, which shows it in the preview.
        _toolPresenter.RegisterTool(toolWindowId, PanoramaPreviewPulseKey, path => PreviewImagePath = path);

        var result = await Task.Run(async () =>
            await _generationService.GenerateOnTool(
                request,
                PanoramaPreviewPulseKey,
                toolWindowId));

        _ = result.Succeeded;
    }

    private bool CanMake()
    {
        // Calls File.Exists for every filled path each time command state is evaluated.
        return GetExistingImagePaths().Count > 0;
    }

    /// <summary>
    /// Keeps the fixed front, right, back, left order and drops blank paths and paths with no file
    /// on disk.
    /// </summary>
    private List<string> GetExistingImagePaths()
    {
        return new[]
        {
            FrontImagePath,
            RightImagePath,
            BackImagePath,
            LeftImagePath
        }
        .Where(path => !string.IsNullOrWhiteSpace(path))
        .Where(File.Exists)
        .ToList();
    }

    /// <summary>
    /// Allows only png, jpg, jpeg or webp and a single file. ShowDialog returns a nullable bool, so
    /// comparing with true treats null as a cancel.
    /// </summary>
    private static bool TryBrowseImage(out string imagePath)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Images|*.png;*.jpg;*.jpeg;*.webp",
            Multiselect = false
        };

        var selected = dialog.ShowDialog() == true;
        imagePath = selected ? dialog.FileName : string.Empty;
        return selected;
    }
}
