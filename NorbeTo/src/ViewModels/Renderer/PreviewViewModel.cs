/*
 * Shows the media behind a selected editor node in a preview pane and tracks drawing state for
 * image media. ShowPreviewAsync turns the node payload into a PreviewModel. PreviewMediaAsync then
 * resolves the file off the UI thread and publishes CurrentMedia on the dispatcher, guarded by a
 * version counter so only the newest request lands. Assigning CurrentMedia resets every drawing
 * and selection field. The view plugs in render delegates that the IfNeeded methods call lazily
 * and cache, and receives tab, painter and save-state callbacks. A messenger subscription updates
 * node thumbnails when a 3D viewport preview is ready.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using NodeEditor.Api;
using NodeEditor.ViewModels;
using NorbeTo.Core;
using NorbeTo.Core.Extensions;
using NorbeTo.Core.ExternalClients.Server;
using NorbeTo.Core.Generation.Dto;
using NorbeTo.Core.ImageGeneration.Dto;
using NorbeTo.Core.ImageGeneration.Models;
using NorbeTo.Core.Models;
using NorbeTo.Core.Services.Abstractions;
using NorbeTo.Core.Utils;
using NorbeTo.Domain;
using NorbeTo.Messages;
using NorbeTo.Models;
using NorbeTo.Services.Files;
using NorbeTo.Services.Video;
using NorbeTo.ViewModels.Renderer.Models;
using NorbeTo.Views.Windows;
using Wpf.Ui;
using ISnackbarService = Wpf.Ui.ISnackbarService;

namespace NorbeTo.ViewModels.Renderer;

public partial class PreviewViewModel : ViewModelBase
{
    private readonly ISnackbarService _snackbarService;
    private readonly IFileResolver _fileResolver;
    private readonly Workspaces.Services.IProjectManagerService _projectManager;
    private readonly ILogger<PreviewViewModel> _logger;
    private readonly ServerHttpClient _serverHttpClient;
    private readonly LinksService _linksService;
    private readonly IFilesSaver _filesSaver;
    private readonly IVideoEditorWindowService _videoEditorWindowService;
    /// <summary>
    /// Incremented by every preview request and by every clear; an async resolve whose captured
    /// value no longer matches is dropped. Example: request A takes 1, request B takes 2, and when
    /// A's resolve finishes 1 != 2, so A is discarded.
    /// </summary>
    private int _previewVersion;

    /// <summary>
    /// A change raises the dependent availability properties and re-queries
    /// OpenVideoEditorCommand's CanExecute.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMediaLoaded))]
    [NotifyPropertyChangedFor(nameof(IsDrawAvailable))]
    [NotifyPropertyChangedFor(nameof(IsVideoEditAvailable))]
    [NotifyCanExecuteChangedFor(nameof(OpenVideoEditorCommand))]
    private CurrentMediaModel? _currentMedia;

    /// <summary>
    /// Backed by a hand-written property so that changes can also raise the derived tab properties
    /// and the index-changed event.
    /// </summary>
    private int _selectedImageSourceTabIndex;

    [ObservableProperty]
    private System.Windows.Media.Imaging.BitmapSource? _drawingCombined;

    [ObservableProperty]
    private System.Windows.Media.Imaging.BitmapSource? _drawingSource;

    [ObservableProperty]
    private System.Windows.Media.Imaging.BitmapSource? _drawingInk;

    [ObservableProperty]
    private System.Windows.Media.Imaging.BitmapSource? _drawingPreviewBitmap;

    [ObservableProperty]
    private System.Windows.Media.Imaging.BitmapSource? _selectedBitmap;

    [ObservableProperty]
    private int? _selectedAreaPixelWidth;

    [ObservableProperty]
    private int? _selectedAreaPixelHeight;

    [ObservableProperty]
    private bool _isSelectedAreaActive;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsReferenceImagePickerAvailable))]
    private bool _isMarqueToolActive;

    /// <summary>
    /// Hand-written property so that a real change runs OnHasUnsavedDrawingChanged.
    /// </summary>
    private bool _hasUnsavedDrawing;

    [ObservableProperty]
    private bool _hasVisibleInkLayerContent;

    [ObservableProperty]
    private bool _hasVisibleAddedDrawingImage;

    [ObservableProperty]
    private bool _hasVisibleArrowTextContent;

    public PreviewViewModel(
        ISnackbarService snackbarService,
        IFileResolver fileResolver,
        ServerHttpClient serverHttpClient,
        Workspaces.Services.IProjectManagerService projectManager,
        LinksService linksService,
        IFilesSaver filesSaver,
        IVideoEditorWindowService videoEditorWindowService,
        ILogger<PreviewViewModel> logger)
    {
        _snackbarService = snackbarService ?? throw new ArgumentNullException(nameof(snackbarService));
        _fileResolver = fileResolver ?? throw new ArgumentNullException(nameof(fileResolver));
        _serverHttpClient = serverHttpClient ?? throw new ArgumentNullException(nameof(serverHttpClient));
        _projectManager = projectManager ?? throw new ArgumentNullException(nameof(projectManager));
        _linksService = linksService ?? throw new ArgumentNullException(nameof(linksService));
        _filesSaver = filesSaver ?? throw new ArgumentNullException(nameof(filesSaver));
        _videoEditorWindowService = videoEditorWindowService ?? throw new ArgumentNullException(nameof(videoEditorWindowService));

        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // The delegates read the events at call time, so handlers subscribed after construction
        // still receive the calls.
        PainterOpened = drawingKey => OnPainterOpened?.Invoke(drawingKey);
        PainterClosed = drawingKey => OnPainterClosed?.Invoke(drawingKey);

        // WeakReferenceMessenger holds the recipient weakly, so this registration alone does not
        // keep the view model alive.
        WeakReferenceMessenger.Default.Register<Model3dPreviewReadyMessage>(this, (_, msg) =>
        {
            OnModel3dPreviewReadyMessage(msg);
        });
    }

    public event Action<int>? OnSelectedImageSourceTabIndexChanged;
    public event Action<Guid?>? OnPainterOpened;
    public event Action<Guid?>? OnPainterClosed;

    public int SelectedImageSourceTabIndex
    {
        get => _selectedImageSourceTabIndex;
        set
        {
            // SetProperty returns false for an equal value; returning here suppresses the
            // dependent notifications and the event.
            if (!SetProperty(ref _selectedImageSourceTabIndex, value))
            {
                return;
            }

            // These properties are computed from the index, so they need manual notifications.
            OnPropertyChanged(nameof(SelectedImageSourceTab));
            OnPropertyChanged(nameof(IsDrawTabActive));
            OnPropertyChanged(nameof(IsReferenceImagePickerAvailable));
            OnSelectedImageSourceTabIndexChanged?.Invoke(value);
        }
    }

    public bool HasUnsavedDrawing
    {
        get => _hasUnsavedDrawing;
        set
        {
            if (!SetProperty(ref _hasUnsavedDrawing, value))
            {
                return;
            }

            OnHasUnsavedDrawingChanged(value);
        }
    }

    /// <summary>
    /// Supplied by the view. A null result leaves the cached DrawingCombined untouched.
    /// </summary>
    public Func<Task<System.Windows.Media.Imaging.BitmapSource?>>? RenderDrawingAsync { get; set; }

    public Func<Task<System.Windows.Media.Imaging.BitmapSource?>>? RenderSelectedBitmapAsync { get; set; }

    public Func<Task<NorbeTo.UserControls.Painter.PainterAiGenerationSelection?>>? AiGenerateSelectionAsync { get; set; }

    public Action<Guid?, bool>? DrawingSaveStateChanged { get; set; }

    public Action<Guid?, System.Windows.Media.Imaging.BitmapSource?>? DrawingPreviewChanged { get; set; }

    public Action<Guid?> PainterOpened { get; }

    public Action<Guid?> PainterClosed { get; }

    partial void OnCurrentMediaChanged(CurrentMediaModel? value)
    {
        // IsDrawAvailable is also false when value is null, so clearing media or switching to
        // video moves the tab off Draw to index 0.
        if (!IsDrawAvailable && SelectedImageSourceTab == ImageSourceTab.Draw)
        {
            SelectedImageSourceTabIndex = 0;
        }

        // Clear old data
        DrawingCombined = null;
        DrawingSource = null;
        DrawingInk = null;
        DrawingPreviewBitmap = null;
        SelectedBitmap = null;
        SelectedAreaPixelWidth = null;
        SelectedAreaPixelHeight = null;
        // Until the view supplies a new delegate, RenderSelectedBitmapIfNeededAsync returns null.
        RenderSelectedBitmapAsync = null;
        IsSelectedAreaActive = false;
        IsMarqueToolActive = false;
        HasUnsavedDrawing = false;
        HasVisibleInkLayerContent = false;
        HasVisibleAddedDrawingImage = false;
        HasVisibleArrowTextContent = false;

        // Keep SelectedImageSourceTabIndex persistent so user can work with canvas preview.
    }

    partial void OnDrawingPreviewBitmapChanged(System.Windows.Media.Imaging.BitmapSource? value)
    {
        // Reports against the node that is current when the bitmap changes.
        DrawingPreviewChanged?.Invoke(CurrentMedia?.NodeId, value);
    }

    partial void OnSelectedBitmapChanged(System.Windows.Media.Imaging.BitmapSource? value)
    {
    }

    partial void OnIsSelectedAreaActiveChanged(bool value)
    {
        // Only deactivation clears the size; activation keeps whatever values the view sets.
        if (!value)
        {
            SelectedAreaPixelWidth = null;
            SelectedAreaPixelHeight = null;
        }
    }

    private void OnHasUnsavedDrawingChanged(bool value)
    {
        var nodeId = CurrentMedia?.NodeId;
        // Callbacks need a real node id, so null or empty ids are ignored.
        if (nodeId is null || nodeId == Guid.Empty)
        {
            return;
        }

        // A dirty state is always reported, but a clean state only while the Draw tab is active.
        if (value || IsDrawTabActive)
        {
            DrawingSaveStateChanged?.Invoke(nodeId, value);
        }
    }

    /// <summary>
    /// Returns the cached composite unless the Draw tab is active and the drawing is dirty or not
    /// yet rendered. It does not clear HasUnsavedDrawing.
    /// </summary>
    public async Task<System.Windows.Media.Imaging.BitmapSource?> RenderDirtyDrawingIfNeededAsync()
    {
        if (!IsDrawTabActive)
        {
            return DrawingCombined;
        }

        if (!HasUnsavedDrawing && DrawingCombined is not null)
        {
            return DrawingCombined;
        }

        if (RenderDrawingAsync is null)
        {
            return DrawingCombined;
        }

        // ConfigureAwait(true) resumes on the UI context, so the observable property is set on the
        // dispatcher thread.
        var rendered = await RenderDrawingAsync().ConfigureAwait(true);
        if (rendered is not null)
        {
            DrawingCombined = rendered;
        }

        return DrawingCombined;
    }

    /// <summary>
    /// Returns null without an active selection. The first successful render is cached in
    /// SelectedBitmap until that property is cleared, as happens on a media change.
    /// </summary>
    public async Task<System.Windows.Media.Imaging.BitmapSource?> RenderSelectedBitmapIfNeededAsync()
    {
        if (!IsSelectedAreaActive)
        {
            return null;
        }

        if (SelectedBitmap is not null)
        {
            return SelectedBitmap;
        }

        if (RenderSelectedBitmapAsync is null)
        {
            return null;
        }

        var rendered = await RenderSelectedBitmapAsync().ConfigureAwait(true);
        if (rendered is not null)
        {
            SelectedBitmap = rendered;
        }

        return SelectedBitmap;
    }

    public bool IsMediaLoaded => !string.IsNullOrWhiteSpace(CurrentMedia?.LocalPath);

    public bool IsDrawAvailable => CurrentMedia?.MediaKind == MediaKind.Image;
    public bool IsVideoEditAvailable => CurrentMedia?.MediaKind == MediaKind.Video;

    /// <summary>
    /// Plain cast without a range check: an index outside the enum yields an unnamed value that
    /// simply is not Draw.
    /// </summary>
    public ImageSourceTab SelectedImageSourceTab => (ImageSourceTab)SelectedImageSourceTabIndex;

    public bool IsDrawTabActive => SelectedImageSourceTab == ImageSourceTab.Draw;

    public bool IsReferenceImagePickerAvailable => IsDrawTabActive && IsMarqueToolActive;

    public void ClearMedia()
    {
        CurrentMedia = null;
    }

    // ----------------------------
    // Preview logic
    // ----------------------------

    public async Task ShowPreviewAsync(MediaNodeViewModel node)
    {
        // Null covers unknown payload types and payloads with no usable path.
        var model = TryResolveNodeMedia(node);

        if (model is null)
        {
            // Bumping the version makes any in-flight PreviewMediaAsync drop its result instead of
            // overwriting the cleared state.
            Interlocked.Increment(ref _previewVersion);
            ClearMedia();
            return;
        }

        await PreviewMediaAsync(model);
    }

    private PreviewModel? TryResolveNodeMedia(MediaNodeViewModel node)
    {
        switch (node.Payload)
        {
            case NodeMediaItem item:
                var filePath = item.FileLocation?.Trim();

                if (string.IsNullOrWhiteSpace(filePath))
                {
                    return null;
                }

                return new PreviewModel
                {
                    Kind = item.MediaKind,
                    FilePath = filePath,
                    ShareUrl = _linksService.GetWorldShareUrl(filePath, item.MediaKind),
                    SourceNodeId = node.Id,
                    Width = item.Width,
                    Height = item.Height,
                    Metadata = item.Metadata
                };

            case InferenceWorkflowItem item:
                // The first non-null of output file, input file, output thumbnail and input
                // thumbnail wins. Example: OutputFileUrl "" is taken over a set InputFileUrl and
                // then fails the whitespace check below.
                var filePathItem = item.OutputFileUrl ?? item.InputFileUrl ?? item.OutputThumbnailUrl ?? item.InputThumbnailUrl;

                if (string.IsNullOrWhiteSpace(filePathItem))
                {
                    return null;
                }

                return new PreviewModel
                {
                    Kind = item.MediaKind,
                    FilePath = filePathItem,
                    ShareUrl = _linksService.GetWorldShareUrl(filePathItem, item.MediaKind),
                    SourceNodeId = node.Id,
                    Width = item.Width,
                    Height = item.Height,
                    Metadata = item.Metadata
                };

            default:
                return null;
        }
    }

    // ----------------------------
    // Core preview
    // ----------------------------

    private async Task PreviewMediaAsync(PreviewModel model)
    {
        // Returns without bumping the version, so an earlier in-flight preview can still complete.
        if (string.IsNullOrWhiteSpace(model.FilePath))
        {
            return;
        }

        var version = Interlocked.Increment(ref _previewVersion);
        // No cancellation is passed; stale results are filtered by the version checks instead.
        var resolvedLocalFile = await Task.Run(async () =>
            await _fileResolver.ResolveAsync(model.FilePath, model.Kind, true, CancellationToken.None));

        // Checked before the snackbar so a superseded request shows no missing-file warning.
        if (version != Volatile.Read(ref _previewVersion))
        {
            return;
        }

        if (resolvedLocalFile is null)
        {
            // A missing file leaves the previous CurrentMedia in place.
            _snackbarService.Caution(
                "File missing",
                "This file is no longer available on the server.");

            return;
        }

        // The version is checked again inside the callback because a newer request can start while
        // this Background-priority work is queued.
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            if (version != Volatile.Read(ref _previewVersion))
            {
                return;
            }

            CurrentMedia = new CurrentMediaModel
            {
                NodeId = model.SourceNodeId,
                LocalPath = resolvedLocalFile.LocalPath,
                MediaKind = model.Kind,
                ShareUrl = model.ShareUrl,
                Width = model.Width,
                Height = model.Height,
                DurationSeconds = (model.Metadata as VideoMetadata)?.DurationSeconds,
                Fps = (model.Metadata as VideoMetadata)?.Fps
            };
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    private bool CanOpenVideoEditor()
    {
        return IsVideoEditAvailable && IsMediaLoaded;
    }

    [RelayCommand(CanExecute = nameof(CanOpenVideoEditor))]
    private async Task OpenVideoEditorAsync()
    {
        // Guards direct calls that bypass CanExecute, which is what makes the null-forgiving
        // access below hold.
        if (!CanOpenVideoEditor())
        {
            return;
        }

        try
        {
            await _videoEditorWindowService.ShowAsync(CurrentMedia!.LocalPath!).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Failures are logged and shown, not rethrown to the command.
            _logger.LogError(ex, "Could not open the video editor");
            _snackbarService.Error("Video editor", ex.Message);
        }
    }

    [RelayCommand]
    private void OpenFullscreen()
    {
        // Queued on the dispatcher without waiting; exceptions raised inside are caught and not
        // reported.
        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                if (CurrentMedia?.MediaKind == MediaKind.Image)
                {
                    if (string.IsNullOrEmpty(CurrentMedia?.LocalPath))
                    {
                        return;
                    }

                    // Images open in a separate topmost window centred over the main window.
                    var fullScreenWindow = new FullScreenImageWindow
                    {
                        Owner = System.Windows.Application.Current.MainWindow,
                        LocalPath = CurrentMedia.LocalPath,
                        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                        Topmost = true,
                    };
                    fullScreenWindow.Show();
                }

                if (CurrentMedia?.MediaKind == MediaKind.Video)
                {
                    // Video takes over the main window itself. The state is set to Normal before
                    // the style change and back to Maximized after, so the maximize is applied
                    // with the borderless style.
                    System.Windows.Application.Current.MainWindow.WindowState = System.Windows.WindowState.Normal;
                    System.Windows.Application.Current.MainWindow.WindowStyle = System.Windows.WindowStyle.None;
                    System.Windows.Application.Current.MainWindow.Topmost = true;
                    System.Windows.Application.Current.MainWindow.WindowState = System.Windows.WindowState.Maximized;
                    // Tells the video player to enter full-screen mode; the main window is not
                    // restored here.
                    WeakReferenceMessenger.Default.Send(
                        new VideoPlayerFullScreenMessage(true));
                }
            }
            catch (Exception)
            {
            }
        }));
    }

    [RelayCommand]
    private async Task SaveCurrentMedia()
    {
        // A null CurrentMedia gives a null kind, so it also returns here, which is why the
        // dereference below holds.
        if (CurrentMedia?.MediaKind != MediaKind.Image && CurrentMedia?.MediaKind != MediaKind.Video)
        {
            return;
        }

        await _filesSaver.SaveMedia(CurrentMedia.LocalPath).ConfigureAwait(true);
    }

    /// <summary>
    /// As an async void handler nothing awaits it, so every failure must be caught inside.
    /// </summary>
    private async void OnModel3dPreviewReadyMessage(Model3dPreviewReadyMessage msg)
    {
        try
        {
            var nodeId = msg.Value.NodeId;
            var previewPath = msg.Value.ViewportPreviewPath;

            // Messages without a node id or preview path are ignored.
            if (nodeId == Guid.Empty || string.IsNullOrWhiteSpace(previewPath))
                return;

            // Awaited through the returned task, so failures in the upload or file reach the catch.
            await Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                // Runs inside the dispatcher callback, so the editor node collection and node
                // properties are touched on the UI thread.
                var node = EditorApi.Instance.Nodes
                    .OfType<MediaNodeViewModel>()
                    .FirstOrDefault(n => n.Id == nodeId);

                // A server upload happens only for workflow items that already have an output
                // media id and a thumbnail URL.
                if (node?.Payload is InferenceWorkflowItem item &&
                    item.OutputMediaId.HasValue && item.OutputThumbnailUrl is not null)
                {
                    // await using keeps the file open until the upload call completes and then
                    // disposes it.
                    await using var stream = System.IO.File.OpenRead(previewPath);

                    var result = await _serverHttpClient.UpdateThumbnail(
                        item.OutputMediaId.Value,
                        new StreamContent(stream));

                    if (result.Succeeded)
                    {
                        // Local fields switch to a file URI of the preview only after the server
                        // accepts the upload.
                        node.ImageUrl = new Uri(previewPath).AbsoluteUri;
                        item.OutputThumbnailUrl = new Uri(previewPath).AbsoluteUri;
                    }
                }
                else if (node?.Payload is NodeMediaItem nodeMedia)
                {
                    // Plain media nodes store the local path directly without any upload.
                    nodeMedia.ThumbnailLocation = previewPath;
                }

                // Runs for every message that passes the guard, even when no node matches or the
                // upload fails.
                _projectManager.MarkUnsaved(true);
            }).Task.Unwrap();
        }
        catch (Exception ex)
        {
            // Covers file, upload and dispatcher failures, which reach here through the unwrapped
            // task.
            _logger.LogError(ex, "Error handling preview");
        }
    }
}
