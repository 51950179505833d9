/*
 * Loads media into the renderer from a file dialog, drag-and-drop, clipboard paste and messenger
 * messages sent by plugins, the 3D viewer, the painter and the video editor. Most paths end by
 * invoking one of the public delegate properties, which the host must assign before any load runs
 * because they are called with the null-forgiving operator. Images are either kept as local paths
 * or uploaded first, usually depending on the private-mode preference. Messenger handlers are
 * registered in the constructor, push their work onto the UI dispatcher, and are unregistered once
 * by Close or Dispose.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using NodeEditor.Api;
using NodeEditor.ViewModels;
using NorbeTo.Core.Extensions;
using NorbeTo.Core.ImageGeneration;
using NorbeTo.Core.Services;
using NorbeTo.Core.Services.Abstractions;
using NorbeTo.Core.Utils;
using NorbeTo.Domain;
using NorbeTo.Helpers.Linq;
using NorbeTo.Messages;
using NorbeTo.Pipes.Enums;
using NorbeTo.Pipes.Messages;
using NorbeTo.Services;
using NorbeTo.ViewModels.Renderer.Models;
using NorbeTo.Views.Pages;
using NorbeTo.Views.Windows;
using NorbeTo.Workspaces.Services;
using NorbeTo.Services.Clipboard;
using Wpf.Ui;
using MediaTransfer = NorbeTo.Core.ImageGeneration.MediaTransfer;

namespace NorbeTo.ViewModels.Renderer;

public partial class LoadFileViewModel : ViewModelBase
{
    /// <summary>
    /// Receives a local path, the media kind and a display name (null for video, 3D models and
    /// splats), and returns the created node or null; the instant-render flow needs that node to
    /// rewrite references.
    /// </summary>
    public Func<string, MediaKind, string?, Task<MediaNodeViewModel?>>? LocalMediaReady { get; set; }
    /// <summary>
    /// Receives the rendered video value from the video editor message.
    /// </summary>
    public Func<string, Task<MediaNodeViewModel?>>? RenderedVideoReady { get; set; }
    /// <summary>
    /// Receives the server id of an uploaded image.
    /// </summary>
    public Func<Guid, Task>? OnlineMediaReady { get; set; }
    /// <summary>
    /// Receives the finished instant-render request, built after both the local node and the upload
    /// exist.
    /// </summary>
    public Func<InstantRenderRequestModel, Task>? InstantRenderRequest { get; set; }

    private readonly MediaTransfer _imageUpload;
    private readonly IUserPreferencesService _userPreferencesService;
    private readonly ISnackbarService _snackbarService;
    private readonly RendererLoadingState _rendererLoadingState;
    private readonly IWindowService _windowService;
    private readonly IProjectManagerService _projectManager;
    private readonly IProjectLocalService _localProjects;
    private readonly IClipboardImagePasteService _clipboardImagePasteService;

    /// <summary>
    /// Set by UnregisterMessages so that calling Close and then Dispose unregisters only once.
    /// </summary>
    private bool _isDisposed;
    private static readonly TimeSpan ClipboardPasteCooldown = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Starting at MinValue lets the first paste through; afterwards it holds the earliest UTC time
    /// the next paste may run.
    /// </summary>
    private DateTime _nextAllowedImagePasteUtc = DateTime.MinValue;

    public LoadFileViewModel(
        MediaTransfer imageUpload,
        IUserPreferencesService userPreferencesService,
        ISnackbarService snackbarService,
        RendererLoadingState rendererLoadingState,
        IWindowService windowService,
        IProjectManagerService projectManager,
        IProjectLocalService localProjects,
        IClipboardImagePasteService clipboardImagePasteService)
    {
        _imageUpload = imageUpload ?? throw new ArgumentNullException(nameof(imageUpload));
        _userPreferencesService = userPreferencesService ?? throw new ArgumentNullException(nameof(userPreferencesService));
        _snackbarService = snackbarService ?? throw new ArgumentNullException(nameof(snackbarService));
        _rendererLoadingState = rendererLoadingState ?? throw new ArgumentNullException(nameof(rendererLoadingState));
        _windowService = windowService ?? throw new ArgumentNullException(nameof(windowService));
        _projectManager = projectManager ?? throw new ArgumentNullException(nameof(projectManager));
        _localProjects = localProjects ?? throw new ArgumentNullException(nameof(localProjects));
        _clipboardImagePasteService = clipboardImagePasteService ?? throw new ArgumentNullException(nameof(clipboardImagePasteService));
        // The messenger holds this recipient weakly; these handlers stay active until
        // UnregisterMessages runs.
        WeakReferenceMessenger.Default.Register<PipeSendViewMessage>(this, OnPipeSendView);
        WeakReferenceMessenger.Default.Register<PipeInstantRenderMessage>(this, OnPipeInstantRender);
        WeakReferenceMessenger.Default.Register<Model3dViewerCapturedImageMessage>(this, OnPipeModel3dImageHandler);
        WeakReferenceMessenger.Default.Register<PainterRenderedImageAsNodeMessage>(this, OnPainterRenderedImageAsNodeHandler);
        WeakReferenceMessenger.Default.Register<VideoEditorRenderedVideoAsNodeMessage>(this, OnVideoEditorRenderedVideoAsNodeHandler);
        WeakReferenceMessenger.Default.Register<PipeOpenImageFileMessage>(this, OnPipeOpenImageFile);
    }

    /// <summary>
    /// CanExecute asks the clipboard service whether an image is present, and is re-evaluated only
    /// when RefreshClipboardPasteState raises the change notification.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPasteImageFromClipboard))]
    private async Task PasteImageFromClipboard()
    {
        var now = DateTime.UtcNow;
        // For example, a paste at 10:00:00 sets the next allowed time to 10:00:02, so a second
        // paste at 10:00:01 returns without doing anything.
        if (now < _nextAllowedImagePasteUtc)
            return;

        ClipboardImagePasteResult result = _clipboardImagePasteService.ReadSupportedImages();
        if (!result.IsSuccess)
            return;

        ClipboardImageItem? bitmap = result.Images.FirstOrDefault();
        if (bitmap == null)
            return;

        // The cooldown starts only once an image has actually been found, so a failed or empty
        // read does not block an immediate retry.
        _nextAllowedImagePasteUtc = now.Add(ClipboardPasteCooldown);

        using IDisposable loading = _rendererLoadingState.BeginLoading();
        // Only the first supported clipboard image is used, and it follows private mode like any
        // other image.
        await SetImageAndUploadAsync(bitmap.Bitmap, "pasted", _userPreferencesService.PrivateMode);
    }

    [RelayCommand]
    private async Task LoadImageFromFile()
    {
        // Joins image, video, project (.vm), 3D model and splat patterns into one semicolon list,
        // used both in the label and as the dialog's pattern part after the pipe.
        string supported = string.Join(";",
            FileExtensions.SupportedInputImageDialogPattern,
            FileExtensions.SupportedInputVideoDialogPattern,
            "*.vm",
            "*.glb",
            "*.gltf",
            "*.obj",
            "*.fbx",
            "*.spz");

        System.Windows.Forms.OpenFileDialog dlg = new()
        {
            Title = "Select a File",
            Filter = "Supported Files (" + supported + ")|" + supported,
            Multiselect = false
        };

        // A cancelled dialog loads nothing and shows no message.
        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            await LoadFileFromPath(dlg.FileName, "loaded");
        }
    }

    [RelayCommand]
    private async Task LoadDragDroppedFile(string filePath)
    {
        await LoadFileFromPath(filePath, "draganddropped");
    }

    /// <summary>
    /// Routes by extension in a fixed order: project files, then splats, 3D models, images and
    /// videos; imageSourceName reaches only the image branch.
    /// </summary>
    public async Task LoadFileFromPath(string filePath, string imageSourceName)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            _snackbarService.Error("Load error", "File does not exist");
            return;
        }

        string extension = Path.GetExtension(filePath);

        // The project check ignores case; the splat and 3D checks receive a lower-cased extension,
        // while the image and video checks receive it as written.
        if (extension.Equals(".vm", StringComparison.OrdinalIgnoreCase))
        {
            // The project is loaded from an absolute file Uri and cannot be cancelled.
            await _localProjects.LoadAsync(new Uri(Path.GetFullPath(filePath)), CancellationToken.None);
        }
        else if (FileExtensions.IsSplatExtension(extension.ToLowerInvariant()))
        {
            await SetFileSplatsSource(filePath);
        }
        else if (FileExtensions.Is3dModelExtension(extension.ToLowerInvariant()))
        {
            await SetFileModel3dSource(filePath);
        }
        else if (FileExtensions.IsSupportedInputImageExtension(extension))
        {
            await SetImage(filePath, imageSourceName);
        }
        else if (FileExtensions.IsSupportedInputVideoExtension(extension))
        {
            await SetVideo(filePath);
        }
        else
        {
            _snackbarService.Error("Load error", "This file format is not supported");
        }
    }

    /// <summary>
    /// Lets the view trigger a new CanPasteImageFromClipboard check when the clipboard may have
    /// changed.
    /// </summary>
    public void RefreshClipboardPasteState()
    {
        PasteImageFromClipboardCommand.NotifyCanExecuteChanged();
    }

    private bool CanPasteImageFromClipboard()
    {
        return _clipboardImagePasteService.HasImageInClipboard();
    }

    /// <summary>
    /// With local set, the bitmap is written to a temp file whose path goes to LocalMediaReady;
    /// otherwise it is uploaded and only the returned id goes to OnlineMediaReady.
    /// </summary>
    private async Task SetImageAndUploadAsync(BitmapSource bitmap, string fileName, bool local)
    {
        if (local)
        {
            string? localPath = ImageProcessing.SaveBitmapToTemp(bitmap);
            if (localPath == null)
            {
                _snackbarService.Error("Load error", "Please try to load the image again");
                return;
            }
            await LocalMediaReady!(localPath, MediaKind.Image, fileName);
        }
        else
        {
            // The upload runs on a pool thread so the dispatcher stays responsive; the uploaded
            // name is the given name plus "_SourceImage".
            Core.ImageGeneration.Dto.MediaUploadResponse? send = await Task.Run(async () =>
            {
                return await _imageUpload.SendImageGetId(bitmap, fileName + "_SourceImage", _userPreferencesService.PrivateMode);
            });
            if (send == null)
            {
                _snackbarService?.Error("Upload error", "Cannot upload this image");
                return;
            }

            await OnlineMediaReady!(send.Id);
        }
    }

    /// <summary>
    /// Gives plugin types a display name for media names and upload names; any unlisted type
    /// becomes "Plugin".
    /// </summary>
    private string PluginTypeToName(PluginType pluginType)
    {
        switch (pluginType)
        {
            case PluginType.Revit:
                return "Revit";
            case PluginType.SketchUp:
                return "SketchUp";
            case PluginType.Max:
                return "3dsMax";
            case PluginType.Archicad:
                return "Archicad";
            case PluginType.Rhino:
                return "Rhino";
            case PluginType.Unreal:
                return "Unreal";
            case PluginType.Blender:
                return "Blender";
            default:
                return "Plugin";
        }
    }

    /// <summary>
    /// Plugin views are always kept local (true is passed), regardless of the private-mode
    /// preference.
    /// </summary>
    private void OnPipeSendView(object? recipient, PipeSendViewMessage message)
    {
        if (message?.Value == null) return;

        // move to main (in case when running from 3ds max process)
        Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            await SetImageAndUploadAsync(message.Value!, PluginTypeToName(message.PluginType), true);

            // Navigation and bring-to-front happen only after the image is handed off, and only
            // when the current window is the main window.
            if (_windowService.CurrentWindow is MainWindow mainWindow)
            {
                mainWindow.Navigate(typeof(RendererPage));
                WindowHelper.BringToFront(_windowService.CurrentWindow);
            }
        });
    }

    /// <summary>
    /// Navigates to the renderer first, then saves a temp copy, uploads the bitmap, creates the
    /// local node, rewrites references when not in private mode and finally sends the request; any
    /// failure step shows a message and stops the chain.
    /// </summary>
    private void OnPipeInstantRender(object? recipient, PipeInstantRenderMessage message)
    {
        if (message?.Value == null) return;

        Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            if (_windowService.CurrentWindow is MainWindow mainWindow)
            {
                mainWindow.Navigate(typeof(RendererPage));
                WindowHelper.BringToFront(_windowService.CurrentWindow);
            }

            string? localPath = ImageProcessing.SaveBitmapToTemp(message.Value!);
            if (localPath == null)
            {
                _snackbarService.Error("Load error", "Please try to load the image again");
                return;
            }

            // The upload runs whatever the private-mode setting is; the preference is only
            // forwarded to SendImageGetId.
            Core.ImageGeneration.Dto.MediaUploadResponse? uploaded = await Task.Run(async () =>
            {
                return await _imageUpload.SendImageGetId(message.Value!, PluginTypeToName(message.PluginType) +
                                                    "_InstantRender_SourceImage", _userPreferencesService.PrivateMode);
            });

            if (uploaded == null)
            {
                _snackbarService?.Error("Upload error", "Cannot upload this image");
                return;
            }

            // The node is built from the temp path, so its ImageUrl is the local reference the
            // next step looks for.
            MediaNodeViewModel? localMedia = await LocalMediaReady!(localPath, MediaKind.Image, PluginTypeToName(message.PluginType));
            if (localMedia == null)
            {
                _snackbarService?.Error("Generation error", "Cannot create local media node");
                return;
            }

            // replace all references in other nodes with online version
            if (!_userPreferencesService.PrivateMode)
            {
                // Swaps every media node reference to the local file for the uploaded file URL,
                // thumbnail URL and id.
                NodesHelper.ReplaceLocalMediaReferences(EditorApi.Instance.Nodes.OfType<MediaNodeViewModel>(), localMedia.ImageUrl,
                    uploaded.FileUrl, uploaded.ThumbnailUrl!, uploaded.Id.ToString());
            }

            // The request carries both the local node and the uploaded URL and id.
            InstantRenderRequestModel instantRenderRequest = new()
            {
                SourceNode = localMedia,
                FileUrl = uploaded.FileUrl,
                MediaId = uploaded.Id,
                Prompt = message.Prompt,
                EngineId = message.EngineId
            };
            await InstantRenderRequest!(instantRenderRequest);
        });
    }

    /// <summary>
    /// The message value is a file path, loaded through the same extension routing as the dialog
    /// with the name "opened".
    /// </summary>
    private void OnPipeOpenImageFile(object? recipient, PipeOpenImageFileMessage message)
    {
        if (string.IsNullOrWhiteSpace(message.Value))
            return;

        Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            await LoadFileFromPath(message.Value!, "opened");
        });
    }

    private void OnPipeModel3dImageHandler(object? recipient, Model3dViewerCapturedImageMessage message)
    {
        if (message?.Value == null) return;

        // The redirect to the renderer page happens after the image is handed off, even if that
        // hand-off failed with a message.
        Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            await SetImageAndUploadAsync(message.Value!, "model3dCaptured", _userPreferencesService.PrivateMode);
            _windowService.RedirectToMain(typeof(RendererPage));
        });
    }

    private void OnPainterRenderedImageAsNodeHandler(object? recipient, PainterRenderedImageAsNodeMessage message)
    {
        if (message?.Value == null) return;

        // The loading indicator covers both the hand-off and the redirect, ending when the lambda
        // finishes.
        Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            using IDisposable loading = _rendererLoadingState.BeginLoading();
            await SetImageAndUploadAsync(message.Value!, "Drawing", _userPreferencesService.PrivateMode);
            _windowService.RedirectToMain(typeof(RendererPage));
        });
    }

    /// <summary>
    /// In private mode the original file path is passed on directly; otherwise the file is decoded
    /// and uploaded, both on pool threads, and only the resulting id is passed on.
    /// </summary>
    private async Task SetImage(string localPath, string fileName)
    {
        using IDisposable loading = _rendererLoadingState.BeginLoading();
        try
        {
            if (_userPreferencesService.PrivateMode)
            {
                await LocalMediaReady!(localPath, MediaKind.Image, fileName);
            }
            else
            {
                BitmapImage bitmap = await Task.Run(async () => { return await ImageProcessing.FilePathToBitmapImageAsync(localPath); });

                Core.ImageGeneration.Dto.MediaUploadResponse? uploaded = await Task.Run(async () =>
                {
                    return await _imageUpload.SendImageGetId(bitmap, fileName + "_SourceImage", _userPreferencesService.PrivateMode);
                });

                // A null upload result ends here with no message.
                if (uploaded != null)
                {
                    await OnlineMediaReady!(uploaded.Id);
                }
            }
        }
        catch (Exception e)
        {
            // The message includes the full exception text, not only its message.
            _snackbarService?.Error("Media load error", $"Cannot load this media. {e}");
        }
    }

    /// <summary>
    /// Any exception from RenderedVideoReady is caught on the dispatcher and shown by its message.
    /// </summary>
    private void OnVideoEditorRenderedVideoAsNodeHandler(object recipient, VideoEditorRenderedVideoAsNodeMessage message)
    {
        Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            try
            {
                await RenderedVideoReady!(message.Value!);
            }
            catch (Exception e)
            {
                _snackbarService.Error("Video editor", e.Message);
            }
        });
    }

    /// <summary>
    /// Sets media node to the video source
    /// </summary>
    private async Task SetVideo(string filePath)
    {
        // Videos are always handed over by their original path, with no upload and no loading
        // indicator.
        try
        {
            await LocalMediaReady!(filePath, MediaKind.Video, null);
        }
        catch (Exception e)
        {
            _snackbarService.Error("Video load error", e.Message);
        }
    }

    /// <summary>
    /// Hands the file over as a 3D model and marks the project unsaved only if the hand-off did not
    /// throw.
    /// </summary>
    private async Task SetFileModel3dSource(string filePath)
    {
        if (!File.Exists(filePath))
        {
            _snackbarService?.Error("Load error", "File does not exist");
            return;
        }

        using IDisposable loading = _rendererLoadingState.BeginLoading();
        try
        {
            await LocalMediaReady!(filePath, MediaKind.Model3d, null);

            _projectManager.MarkUnsaved(true);
        }
        catch (Exception e)
        {
            _snackbarService?.Error("Load 3D model", e.Message);
        }
    }

    /// <summary>
    /// Same flow as the 3D model loader but with the splats media kind; the project is marked
    /// unsaved only after a hand-off that did not throw.
    /// </summary>
    private async Task SetFileSplatsSource(string filePath)
    {
        if (!File.Exists(filePath))
        {
            _snackbarService?.Error("Load error", "File does not exist");
            return;
        }

        using IDisposable loading = _rendererLoadingState.BeginLoading();
        try
        {
            await LocalMediaReady!(filePath, MediaKind.Splats, null);

            _projectManager.MarkUnsaved(true);
        }
        catch (Exception e)
        {
            _snackbarService?.Error("Load splats", e.Message);
        }
    }

    /// <summary>
    /// Close and Dispose both unregister, so whichever runs first stops message delivery.
    /// </summary>
    public override void Close()
    {
        UnregisterMessages();
        base.Close();
    }

    public override void Dispose()
    {
        UnregisterMessages();
        base.Dispose();
    }

    /// <summary>
    /// Removes every messenger registration of this instance at most once, guarded by the disposed
    /// flag.
    /// </summary>
    private void UnregisterMessages()
    {
        if (_isDisposed)
            return;

        _isDisposed = true;
        WeakReferenceMessenger.Default.UnregisterAll(this);
    }
}
