/*
 * Hosts a WebView2 viewer page, served from this assembly's embedded resources under a virtual
 * host, and drives it with JSON web messages in both directions. Models are resolved to a local
 * file (http(s) sources are downloaded first) and copied into a cache folder named by a hash. The
 * page reaches them through a second virtual host mapped onto that cache root. Nothing is posted
 * before EnsureViewerFilesAsync, EnsureWebViewReadyAsync and EnsureViewerLoadedAsync have run;
 * model, status and background messages sent before the page reports viewer-ready wait in single
 * pending slots. Requests that expect a reply (export, capture, model load) park a
 * TaskCompletionSource that OnWebMessageReceived completes, and save requests from the messenger
 * go into a queue that loads each model and then runs the Save As flow, which shares one semaphore
 * with sending to a bridge target.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using NorbeTo.Core;
using NorbeTo.Core.Utils;
using NorbeTo.Core.Services.ModelExport;
using NorbeTo.Domain.Media;
using NorbeTo.Helpers.WebView;
using NorbeTo.Messages;
using NorbeTo.Services;
using NorbeTo.Services.Ui;
using Wpf.Ui.Controls;

namespace NorbeTo.UserControls
{
    public partial class WebModel3dViewer : global::System.Windows.Controls.UserControl
    {
        /// <summary>
        /// One queued save request: the node it came from and the model path that is loaded into
        /// the viewer before the Save As flow runs for it.
        /// </summary>
        private sealed record SaveJob(global::System.Guid NodeId, string ModelPath);
        // --- Concurrency & Queue ---
        private readonly SemaphoreSlim _saveSemaphore = new SemaphoreSlim(1, 1); // BẢO VỆ SaveModelAs
        /// <summary>
        /// Held for the whole of LoadModelAsync, so loads run one at a time and never interleave
        /// their copy and post steps.
        /// </summary>
        private readonly SemaphoreSlim _loadSemaphore = new SemaphoreSlim(1, 1); // BẢO VỆ LoadModel

        // Preview capture semaphore (protect high-res capture + save preview)
        private readonly SemaphoreSlim _previewSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// The single export awaiting an export-result or export-error reply; a new export request
        /// cancels the previous one before taking its place.
        /// </summary>
        private global::System.Threading.Tasks.TaskCompletionSource<string> _exportTcs;
        /// <summary>
        /// Filled by the save-request messenger handler and drained by ProcessSaveQueueAsync;
        /// CancelSaveQueue empties it.
        /// </summary>
        private readonly global::System.Collections.Concurrent.ConcurrentQueue<WebModel3dViewer.SaveJob> _saveQueue = new global::System.Collections.Concurrent.ConcurrentQueue<WebModel3dViewer.SaveJob>();
        /// <summary>
        /// Shared by every instance for model downloads; the static constructor configures it with
        /// gzip/deflate decompression and a 60-second timeout.
        /// </summary>
        private static readonly global::System.Net.Http.HttpClient _http;
        private static readonly global::System.String _downloadModelsDir;
        private static readonly global::System.String _hostedModelsDir;
        /// <summary>
        /// Installed by LoadModelForSaveAsync. A model-loaded reply completes it. It is faulted by
        /// model-error, by js-error, or by a LoadModelAsync that throws.
        /// </summary>
        private global::System.Threading.Tasks.TaskCompletionSource<bool> _modelLoadedTcs;
        /// <summary>
        /// Interlocked.Increment on this field hands out load ids, and _latestLoadRequestId keeps
        /// the newest id sent, so HandleModelLoaded can drop replies that belong to older loads.
        /// </summary>
        private long _loadRequestId = 0L;
        private long _latestLoadRequestId = 0L;
        /// <summary>
        /// Same single-slot pattern as _exportTcs, for capture-result and capture-error replies.
        /// </summary>
        private global::System.Threading.Tasks.TaskCompletionSource<string> _captureTcs;
        /// <summary>
        /// Hash folder name of the most recently loaded model under _hostedModelsDir. Previews are
        /// written into it, and the bridge reads its cached GLB from it.
        /// </summary>
        private string _currentModelFolderForPreview;
        /// <summary>
        /// True while a user background is set. CaptureAndSendToRendererAsync keeps that background
        /// instead of white, and ToggleBackgroundAsync uses the flag to choose between clearing and
        /// picking a new image.
        /// </summary>
        private bool _customBackgroundLoaded = false;
        /// <summary>
        /// Shared by set-background and clear-background, so only the last of them issued before
        /// viewer-ready reaches the page.
        /// </summary>
        private string _pendingBackgroundMsgToSend = null;
        /// <summary>
        /// Created fresh for each run of ProcessSaveQueueAsync and cancelled by CancelSaveQueue.
        /// </summary>
        private CancellationTokenSource? _saveQueueCts;
        /// <summary>
        /// _saveQueueTotal and _saveQueueProcessed are the counts published in
        /// Model3dSaveQueueStatus. The total is the queue length when a run starts, plus every job
        /// enqueued during that run.
        /// </summary>
        private int _saveQueueTotal;
        private int _saveQueueProcessed;
        /// <summary>
        /// Written by the queue processor and the cancel handler and read when status is published,
        /// hence volatile.
        /// </summary>
        private volatile bool _saveQueueWasCancelled;
        private volatile bool _saveQueueIsCancelling;
        private readonly NorbeTo.Services.IProcessingWindowService _processingWindowService;
        private readonly NorbeTo.Core.Services.ModelExport.IModel3dExportService _model3dExportService;
        private readonly IModel3dBridgeService _model3dBridgeService;
        private readonly IContentDialogManager _dialogManager;
        private readonly global::NorbeTo.Services.Ui.UiState _uiState;

        // ------- WebView2 virtual host mapping -------
        private const string AppAssetsOrigin = "https://appassets.ralrovel.localhost/";   // page/js/css
        /// <summary>
        /// Mapped onto _hostedModelsDir in EnsureWebViewReadyAsync; every load URL is this host,
        /// then the cache folder name, then the hosted file name.
        /// </summary>
        private const string ModelAssetsHost = "modelassets.ralrovel.localhost";         // models only
        /// <summary>
        /// Serves the page, scripts and styles under AppAssetsOrigin. It is disposed and recreated
        /// each time the WebView registrations run, and disposed again on the final unload.
        /// </summary>
        private EmbeddedAssetsHost? _appAssetsHost;
        private bool _messengerHooked;

        /// <summary>
        /// An int rather than a bool so Interlocked.Exchange can act as the single-runner gate for
        /// ProcessSaveQueueAsync.
        /// </summary>
        private int _isProcessingSaveQueue = 0; // 0 = false, 1 = true
        private bool _webViewEventsHooked;
        /// <summary>
        /// _isViewerLoaded turns true once index.html has finished navigating. _viewerJsReady turns
        /// true only after the page script posts viewer-ready, and every direct post checks it.
        /// </summary>
        private bool _isViewerLoaded = false;
        private bool _viewerJsReady = false;
        private bool _modelLoadedInJs = false;
        /// <summary>
        /// Model, status and background messages each keep one pending slot that HandleViewerReady
        /// flushes; a later message overwrites an earlier one in the same slot.
        /// </summary>
        private string _pendingModelMsgToSend = null;
        private string _pendingStatusMsgToSend = null;

        // ------- Discovery / caching -------
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Holds a Source set before the control was loaded; OnControlLoaded consumes it.
        /// </summary>
        private Uri? _pendingSource;
        /// <summary>
        /// Keeps OnControlUnloaded from queueing more than one deferred cleanup at a time.
        /// </summary>
        private bool _cleanupScheduled;

        // ------------------ DependencyProperties ------------------
        public static readonly DependencyProperty SourceProperty;

        /// <summary>
        /// Defaults to Guid.Empty; while it is empty, CaptureAndSavePreviewAsync still writes
        /// previews but sends no preview-ready message.
        /// </summary>
        public static readonly DependencyProperty NodeIdProperty;

        public static readonly DependencyProperty IsLoadingProperty;

        public static readonly DependencyProperty ErrorTextProperty;

        public static readonly DependencyProperty HasErrorProperty;

        /// <summary>
        /// Image drops become the viewer background; any other dropped file only produces a debug
        /// line in the page.
        /// </summary>
        public global::System.Windows.Input.ICommand HandleFileDropCommand { get; }

        /// <summary>
        /// Resolves its services from App.Services. GetRequiredService throws if any of them is not
        /// registered, so the control cannot be constructed without them.
        /// </summary>
        public WebModel3dViewer()
        {
            App app = (App)global::System.Windows.Application.Current;
            this._processingWindowService = global::Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<global::NorbeTo.Services.IProcessingWindowService>(app.Services);
            this._model3dExportService = global::Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<global::NorbeTo.Core.Services.ModelExport.IModel3dExportService>(app.Services);
            _model3dBridgeService = global::Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<IModel3dBridgeService>(app.Services);
            _dialogManager = global::Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<IContentDialogManager>(app.Services);
            _uiState = global::Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<global::NorbeTo.Services.Ui.UiState>(app.Services);
            HandleFileDropCommand = new AsyncRelayCommand<string>(HandleFileDropAsync);
            this.InitializeComponent();
            this.InitializeViewer();
        }

        /// <summary>
        /// Takes the same five services directly, then follows the same steps in the same order as
        /// the parameterless constructor.
        /// </summary>
        public WebModel3dViewer(
            NorbeTo.Services.IProcessingWindowService processingWindowService,
            NorbeTo.Core.Services.ModelExport.IModel3dExportService model3dExportService,
            IModel3dBridgeService model3dBridgeService,
            IContentDialogManager dialogManager,
            global::NorbeTo.Services.Ui.UiState uiState)
        {
            this._processingWindowService = processingWindowService;
            this._model3dExportService = model3dExportService;
            _model3dBridgeService = model3dBridgeService;
            _dialogManager = dialogManager;
            _uiState = uiState;
            HandleFileDropCommand = new AsyncRelayCommand<string>(HandleFileDropAsync);
            this.InitializeComponent();
            this.InitializeViewer();
        }

        /// <summary>
        /// Creates both cache directories up front; CreateDirectory is a no-op for existing ones.
        /// Downloads and hosted copies are written under them, and the model host is mapped onto
        /// the hosted one. WebView setup itself waits for Loaded.
        /// </summary>
        private void InitializeViewer()
        {
            Directory.CreateDirectory(_hostedModelsDir);
            Directory.CreateDirectory(_downloadModelsDir);

            Loaded += OnControlLoaded;
            Unloaded += OnControlUnloaded;
        }

        /// <summary>
        /// An async void event handler, so every failure has to be caught here. An exception from
        /// WebView setup ends up in HasError and ErrorText instead of escaping to the dispatcher;
        /// LoadModelAsync handles its own errors.
        /// </summary>
        private async void OnControlLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Safe on every Loaded: the _messengerHooked flag turns repeat calls into no-ops,
                // and the unload cleanup unhooks it again.
                HookMessenger();         // <-- QUAN TRỌNG
                await EnsureViewerFilesAsync();

                // 2) Ensure WebView ready (wwwroot)
                await EnsureWebViewReadyAsync();

                // 3) Load viewer page from virtual host (NOT file://)
                await EnsureViewerLoadedAsync();

                // 4) Load model if already set before Loaded
                if (Source != null && !_modelLoadedInJs)
                    await LoadModelAsync(Source);
                else if (_pendingSource != null)
                {
                    // A Source already set takes priority, and _pendingSource is used only when
                    // Source is null or already shown. The field is cleared before the await, so
                    // the pending value is consumed once even if another Loaded runs during this
                    // load.
                    var pending = _pendingSource;
                    _pendingSource = null;
                    await LoadModelAsync(pending);
                }
            }
            catch (Exception ex)
            {
                // Only setup failures reach here, since LoadModelAsync catches its own exceptions.
                HasError = true;
                ErrorText = "WebView init error:\n" + ex.Message;
            }
        }

        /// <summary>
        /// Unloaded can fire during a transient detach, so this only posts a Background-priority
        /// cleanup, which checks afterwards whether the control really left the visual tree.
        /// </summary>
        private void OnControlUnloaded(object sender, RoutedEventArgs e)
        {
            // A second Unloaded before the posted cleanup runs does not queue another one; the
            // flag is cleared when that cleanup starts.
            if (_cleanupScheduled) return;
            _cleanupScheduled = true;

            // Delay cleanup until the WPF tree has actually detached this control.
            // Navigation wrappers can temporarily unload and remount controls while
            // the outer workspace stays open; those cases must not dispose WebView state.
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new Action(() =>
                {
                    _cleanupScheduled = false;

                    // If control is still connected to a visual source, it was only a
                    // temporary Unload/Loaded cycle. Keep the viewer and WebView alive.
                    if (PresentationSource.FromVisual(this) != null)
                        return;

                    // This cancels any load in flight. The WebView itself is left attached; its
                    // message hook and asset host are registered again on the next load.
                    _cts?.Cancel();
                    // Removes both messenger registrations, so save requests and queue cancels are
                    // no longer received while detached.
                    UnhookMessenger();
                    if (Browser?.CoreWebView2 != null)
                        Browser.CoreWebView2.WebMessageReceived -= OnWebMessageReceived;
                    // Clearing this flag makes EnsureWebViewReadyAsync register the host mapping,
                    // asset host and message handler again. _isViewerLoaded stays true, so the
                    // page already in the WebView is not navigated again.
                    _webViewEventsHooked = false;
                    _appAssetsHost?.Dispose();
                    _appAssetsHost = null;
                }));
        }

        // ------------------ Bindings ------------------
        public Uri? Source
        {
            get => (Uri?)GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        public global::System.Guid NodeId
        {
            get => (global::System.Guid)GetValue(NodeIdProperty);
            set => SetValue(NodeIdProperty, value);
        }

        public bool IsLoading
        {
            get => (bool)GetValue(IsLoadingProperty);
            private set => SetValue(IsLoadingProperty, value);
        }

        public string ErrorText
        {
            get => (string?)GetValue(ErrorTextProperty);
            private set => SetValue(ErrorTextProperty, value);
        }

        public bool HasError
        {
            get => (bool)GetValue(HasErrorProperty);
            private set => SetValue(HasErrorProperty, value);
        }

        /// <summary>
        /// Static change callback for SourceProperty, so it casts d back to the viewer. It is async
        /// void; LoadModelAsync reports its own failures through the error properties.
        /// </summary>
        private static async void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var viewer = (WebModel3dViewer)d;
            var newSrc = (Uri?)e.NewValue;

            // Any earlier error is cleared as soon as a new source is assigned, even before the
            // load starts.
            viewer.HasError = false;
            viewer.ErrorText = string.Empty;

            // A non-null source turns IsLoading on; HandleModelLoaded or HandleViewerFailure turns
            // it off later. A null source turns it off at once.
            viewer.IsLoading = newSrc != null;

            // Before Loaded the WebView is not set up yet, so the value is parked for
            // OnControlLoaded.
            if (!viewer.IsLoaded)
            {
                viewer._pendingSource = newSrc;
                return;
            }

            await viewer.LoadModelAsync(newSrc);
        }

        // ------------------ WebView init ------------------

        private void PublishModel3dBridgeTargets()
        {
            // Answers the page's model-bridge-status-request with every target's status. IconPath
            // is resolved against AppAssetsOrigin, so a relative icon path points into the
            // embedded assets, while an absolute one is used as it is.
            var targets = _model3dBridgeService.GetTargetStatuses().Select(target => new
            {
                id = target.Id,
                displayName = target.DisplayName,
                iconUri = new Uri(new Uri(AppAssetsOrigin), target.IconPath).AbsoluteUri,
                isRunning = target.IsRunning,
                isReady = target.IsReady,
                canSend = target.CanSend
            });
            // Posted as type model-bridge-targets; when CoreWebView2 is null nothing is sent.
            string message = JsonSerializer.Serialize(new { type = "model-bridge-targets", targets });
            Browser.CoreWebView2?.PostWebMessageAsJson(message);
        }

        /// <summary>
        /// Takes _saveSemaphore, so a send never overlaps SaveCurrentModelAsAsync or the Save As
        /// step of a queued save; the release in finally covers every early return and error.
        /// </summary>
        private async Task SendCurrentModelToBridgeAsync(string targetId)
        {
            await _saveSemaphore.WaitAsync();
            string targetName = "selected application";
            try
            {
                // Case-insensitive lookup by id. An unknown id leaves targetStatus null and keeps
                // the generic name "selected application" for the dialogs.
                Model3dBridgeTargetStatus? targetStatus = _model3dBridgeService.GetTargetStatuses()
                    .FirstOrDefault(candidate => candidate.Id.Equals(targetId, StringComparison.OrdinalIgnoreCase));
                targetName = targetStatus?.DisplayName ?? targetName;
                // Only instances reporting IsReady count toward the instance choice below.
                Model3dBridgeInstance[] targetInstances = _model3dBridgeService.GetTargetInstances(targetId)
                    .Where(instance => instance.IsReady)
                    .ToArray();
                // A target that is running but whose plugin is not ready goes to the catch below
                // and is shown as an error dialog; nothing is sent.
                if (targetStatus?.IsRunning == true && targetStatus.IsReady == false)
                {
                    throw new InvalidOperationException(targetName + " is running, but its RalroVel plugin is not ready.");
                }

                // Zero ready instances passes a null instance id to SendAsync, and exactly one is
                // used directly. Two or more ask the user to choose.
                string? targetInstanceId = targetInstances.Length switch
                {
                    0 => null,
                    1 => targetInstances[0].Id,
                    _ => await ShowModel3dBridgeInstanceSelectionAsync(targetName, targetInstances)
                };
                // With several instances, a dismissed selection (null or blank id) ends the send
                // quietly, before the processing window opens.
                if (targetInstances.Length > 1 && string.IsNullOrWhiteSpace(targetInstanceId))
                    return;

                Model3dBridgeSendResult? sendResult = null;
                // The GLB is produced inside the processing window, so its cancel button flows
                // into ct for both the export and the send.
                bool processingCompleted = await _processingWindowService.RunAsync(
                    new ProcessingWindowOptions
                    {
                        Title = "RalroVel 3d Bridge",
                        Subtitle = $"Sending 3d model to {targetName}…",
                        Icon = SymbolRegular.CubeLink24,
                        InfoIcon = SymbolRegular.CubeLink24,
                        ImageUri = "pack://application:,,,/NorbeTo;component/resource/images/3dmodel-banner.jpg",
                        InfoTitle = "3D model",
                        InfoDetails = targetName,
                        CanCancel = true
                    },
                    async (p, ct) =>
                    {
                        p.Indeterminate();
                        p.Message($"Sending 3d model to {targetName}...");

                        // The progress messages run on a linked token, so they stop when the send
                        // finishes and not only when the user cancels.
                        using var progressMessagesCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                        var progressMessagesTask = Model3dBridgeProgressMessages.RunAsync(
                            p,
                            progressMessagesCts.Token);
                        try
                        {
                            // Prefers the cached GLB on disk and otherwise asks the page for an
                            // export; see GetCurrentModelGlbBytesForBridgeAsync.
                            byte[] glbBytes = await GetCurrentModelGlbBytesForBridgeAsync(ct).ConfigureAwait(true);
                            ct.ThrowIfCancellationRequested();
                            sendResult = await _model3dBridgeService.SendAsync(
                                    targetId,
                                    glbBytes,
                                    _currentModelFolderForPreview,
                                    targetInstanceId,
                                    ct)
                                .ConfigureAwait(true);
                            p.Progress(1.0);
                        }
                        finally
                        {
                            // Stops the message loop and awaits it, so it has ended before the
                            // window closes, whether the send succeeded, failed or was cancelled.
                            progressMessagesCts.Cancel();
                            await progressMessagesTask.ConfigureAwait(true);
                        }
                    });

                // The target window is brought forward only when RunAsync reports completion and
                // SendAsync produced a result.
                if (processingCompleted && sendResult is not null)
                {
                    _model3dBridgeService.TryActivateTargetWindow(sendResult);
                }
            }
            catch (OperationCanceledException)
            {
                // User cancelled.
            }
            catch (Exception ex)
            {
                await ShowModel3dBridgeErrorAsync(targetName, ex.Message);
            }
            finally
            {
                _saveSemaphore.Release();
            }
        }

        /// <summary>
        /// Returns the id of the chosen instance, or whatever the dialog returns when it is
        /// dismissed; the caller treats a blank value as a cancel.
        /// </summary>
        private async Task<string?> ShowModel3dBridgeInstanceSelectionAsync(
            string targetName,
            IReadOnlyList<Model3dBridgeInstance> instances)
        {
            // Saves the current viewer visibility so finally can restore it, even if the dialog
            // throws.
            bool wasWebViewVisible = _uiState.IsWebViewVisible;
            try
            {
                // Hides the viewer through the shared UI state, then awaits an empty
                // Render-priority dispatcher operation so that change is processed before the
                // dialog opens.
                _uiState.IsWebViewVisible = false;
                await Dispatcher
                    .InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render)
                    .Task.ConfigureAwait(true);
                Services.ContentDialogManager.SingleSelectionOption[] options = instances
                    .Select(instance => new Services.ContentDialogManager.SingleSelectionOption(
                        instance.Id,
                        instance.DisplayName,
                        instance.Description))
                    .ToArray();
                return await _dialogManager.ShowSingleSelectionAsync(
                    $"Send model to {targetName}",
                    $"Choose the {targetName} window that should receive the model.",
                    options,
                    "Send model",
                    CancellationToken.None).ConfigureAwait(true);
            }
            finally
            {
                _uiState.IsWebViewVisible = wasWebViewVisible;
            }
        }

        /// <summary>
        /// Uses the same hide, yield and restore sequence as the selection dialog, around a dialog
        /// that shows the error text.
        /// </summary>
        private async Task ShowModel3dBridgeErrorAsync(string targetName, string errorMessage)
        {
            bool wasWebViewVisible = _uiState.IsWebViewVisible;
            try
            {
                _uiState.IsWebViewVisible = false;
                await Dispatcher
                    .InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render)
                    .Task.ConfigureAwait(true);
                await _dialogManager.ShowInfoIconCloseAsync(
                    "RalroVel 3d Bridge",
                    $"Cannot send the model to {targetName}:\n{errorMessage}",
                    SymbolRegular.ErrorCircle24,
                    CancellationToken.None).ConfigureAwait(true);
            }
            finally
            {
                _uiState.IsWebViewVisible = wasWebViewVisible;
            }
        }
        /// <summary>
        /// Asks the page to export the current scene in the given format and decodes the base64
        /// reply to bytes.
        /// </summary>
        private async Task<byte[]> RequestModelExportBytesFromJsAsync(
            string format,
            int timeoutMs = 20000,
            CancellationToken cancellationToken = default)
        {
            // RunContinuationsAsynchronously keeps the awaiting code from running inline inside
            // OnWebMessageReceived when a reply completes this source.
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

            await Dispatcher.InvokeAsync(() =>
            {
                if (Browser?.CoreWebView2 == null)
                {
                    tcs.TrySetException(new InvalidOperationException("WebView2 not ready."));
                    return;
                }

                // Only one export is tracked. An earlier export still pending is cancelled, and
                // its caller sees a TaskCanceledException.
                _exportTcs?.TrySetCanceled();
                _exportTcs = tcs;

                var msg = JsonSerializer.Serialize(new
                {
                    type = "export-model",
                    format
                });
                Browser.CoreWebView2.PostWebMessageAsJson(msg);
            });

            // The delay ends on timeout (20 s by default) or when cancellationToken fires; the
            // check below turns the second case into OperationCanceledException and the first into
            // TimeoutException. If WebView2 was not ready, tcs already holds an exception, which
            // the later await rethrows.
            var completed = await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs, cancellationToken)).ConfigureAwait(true);
            if (completed != tcs.Task)
            {
                cancellationToken.ThrowIfCancellationRequested();
                throw new TimeoutException("Export timed out.");
            }

            // An export-error reply faults tcs, so the page's message surfaces here as the
            // exception.
            string b64 = await tcs.Task.ConfigureAwait(true);
            cancellationToken.ThrowIfCancellationRequested();
            return Convert.FromBase64String(b64);
        }

        private async Task<byte[]> GetCurrentModelGlbBytesForBridgeAsync(CancellationToken cancellationToken)
        {
            string? cacheFolder = _currentModelFolderForPreview;
            // The cached name is used only when it is a single file name without invalid
            // characters, so the path below names one folder directly under _hostedModelsDir.
            if (!string.IsNullOrWhiteSpace(cacheFolder) &&
                string.Equals(Path.GetFileName(cacheFolder), cacheFolder, StringComparison.Ordinal) &&
                cacheFolder.IndexOfAny(Path.GetInvalidFileNameChars()) < 0)
            {
                // LoadModelAsync stores the hosted copy as folder name plus the source extension,
                // so this file exists only for a .glb source. Any other source, or a file failing
                // the header check, falls back to an export from the page.
                string viewerGlbPath = Path.Combine(_hostedModelsDir, cacheFolder, cacheFolder + ".glb");
                if (IsValidGlbFile(viewerGlbPath))
                    return await File.ReadAllBytesAsync(viewerGlbPath, cancellationToken).ConfigureAwait(false);
            }

            // Fallback for a model whose source is already a valid GLB.
            return await RequestModelExportBytesFromJsAsync("glb", cancellationToken: cancellationToken)
                .ConfigureAwait(true);
        }

        /// <summary>
        /// A binary glTF on disk: at least its 12-byte header, the "glTF" magic, version 2 and a
        /// declared length equal to the file's.
        /// </summary>
        private static bool IsValidGlbFile(string path)
        {
            // A missing file is rejected before it is opened.
            if (!File.Exists(path))
                return false;

            using var stream = File.OpenRead(path);
            Span<byte> header = stackalloc byte[12];
            // A file shorter than the 12-byte header, or a short read, is rejected before any
            // header byte is inspected.
            if (stream.Length < header.Length || stream.Read(header) != header.Length)
                return false;

            // Example: a 5000-byte file whose header declares 5000 passes, while the same header
            // on a copy cut to 4000 bytes fails the length comparison.
            return header[0] == (byte)'g' && header[1] == (byte)'l' && header[2] == (byte)'T' && header[3] == (byte)'F'
                && BitConverter.ToUInt32(header.Slice(4, 4)) == 2
                && BitConverter.ToUInt32(header.Slice(8, 4)) == stream.Length;
        }

        // ------------------ Save As flow ------------------
        private async Task SaveCurrentModelAsAsync()
        {
            // Also called once per job by ProcessSaveQueueAsync, so every queued model opens its
            // own dialog. The semaphore keeps this flow and the bridge send from overlapping.
            await _saveSemaphore.WaitAsync();
            try
            {
                (string FilePath, Model3dExportFormat Format)? choice = null;

                // ShowDialog phải chạy trên STA / UI thread
                await Dispatcher.InvokeAsync(() =>
                {
                    // With AddExtension, a name typed without an extension gets the selected
                    // filter's extension; for example "chair" with the second filter becomes
                    // chair.zip and maps to ObjZip.
                    var dlg = new SaveFileDialog
                    {
                        Title = "Save 3D model as...",
                        Filter = "glTF Binary (*.glb)|*.glb|Wavefront OBJ with textures (*.zip)|*.zip|Autodesk FBX (*.fbx)|*.fbx",
                        FilterIndex = 1,
                        AddExtension = true,
                        OverwritePrompt = true,
                        FileName = "model"
                    };

                    var result = dlg.ShowDialog();
                    if (result == true)
                    {
                        // The format comes from the final extension, not from FilterIndex. An
                        // extension outside the three throws NotSupportedException out of the
                        // dispatcher call, and the generic catch shows it in a message box.
                        string extension = Path.GetExtension(dlg.FileName).ToLowerInvariant();
                        Model3dExportFormat format = extension switch
                        {
                            ".glb" => Model3dExportFormat.Glb,
                            ".zip" => Model3dExportFormat.ObjZip,
                            ".fbx" => Model3dExportFormat.Fbx,
                            _ => throw new NotSupportedException($"Unsupported model export extension: {extension}")
                        };
                        choice = (dlg.FileName, format);
                    }
                }).Task.ConfigureAwait(true);
                // A cancelled dialog leaves choice null and ends without a processing window; in
                // the save queue that job still counts as processed.
                if (!choice.HasValue) 
                    return;

                // ProcessingWindowService tự xử lý việc chạy UI trên STA thread
                await _processingWindowService.RunAsync(
                    new ProcessingWindowOptions
                    {
                        Title = "Saving 3D model",
                        Subtitle = "Preparing export…",
                        CanCancel = true,
                        Icon = Wpf.Ui.Controls.SymbolRegular.CubeLink24,
                        InfoIcon = Wpf.Ui.Controls.SymbolRegular.CubeLink24,
                        ImageUri = "pack://application:,,,/NorbeTo;component/resource/images/3dmodel-banner.jpg",
                        InfoTitle = Path.GetFileName(choice.Value.FilePath),
                        InfoDetails = choice.Value.Format.ToString()
                    },
                    async (p, ct) =>
                    {
                        // The export has no measurable progress, so the window stays indeterminate
                        // until the end.
                        p.Indeterminate();
                        p.Message("Exporting model from viewer...");

                        // JS export chỉ trả glbBytes (base64 on the wire)
                        byte[] glbBytes = await RequestModelExportBytesFromJsAsync("glb", cancellationToken: ct).ConfigureAwait(true);
                        ct.ThrowIfCancellationRequested();

                        // Dùng service để xuất file trực tiếp
                        p.Message(choice.Value.Format switch
                        {
                            Model3dExportFormat.Glb => "Writing GLB...",
                            Model3dExportFormat.ObjZip => "Converting to OBJ and packaging textures...",
                            Model3dExportFormat.Fbx => "Converting to FBX...",
                            _ => "Saving model..."
                        });
                        // The page always exports GLB; the export service converts those bytes to
                        // OBJ zip or FBX when that format was chosen.
                        await _model3dExportService.ExportAsync(glbBytes, choice.Value.FilePath, choice.Value.Format, ct).ConfigureAwait(true);

                        p.Progress(1.0);
                    }).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                // User cancelled.
            }
            catch (Exception ex)
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    System.Windows.MessageBox.Show("Cannot save 3D model:\n" + ex.Message, "Save failed",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }).Task.ConfigureAwait(true);
            }
            finally
            {
                _saveSemaphore.Release();
            }
        }
/// <summary>
/// Runs behind HandleFileDropCommand, and every failure, including a file that cannot be read, is
/// swallowed.
/// </summary>
private async Task HandleFileDropAsync(string filePath)
        {
            try
            {
                // Blank paths, and paths that no longer exist at drop time, are ignored without a
                // message.
                if (string.IsNullOrWhiteSpace(filePath)) return;
                if (!File.Exists(filePath)) return;
                var ext = Path.GetExtension(filePath).ToLowerInvariant();
                // background image support (png/jpg/jpeg)
                if (ext == ".png" || ext == ".jpg" || ext == ".jpeg")
                {
                    // Only .png maps to image/png; .jpg and .jpeg both map to image/jpeg. The
                    // whole file goes into a base64 data URL, so the message is about four thirds
                    // the size of the image.
                    string mime = ext == ".png" ? "image/png" : "image/jpeg";
                    byte[] localBytes = await File.ReadAllBytesAsync(filePath);
                    string base64 = Convert.ToBase64String(localBytes);
                    string dataUrl = $"data:{mime};base64,{base64}";
                    await SetBackgroundAsync(dataUrl);
                    await PostDebugToViewerAsync($"Background loaded: {Path.GetFileName(filePath)}");
                    return;
                }
                // model formats: KHÔNG drop để load. Giữ route load model gốc từ VizHub.
                if (ext == ".glb" || ext == ".gltf" || ext == ".fbx" || ext == ".obj" || ext == ".vm")
                {
                    // Model files are recognised but not loaded: models reach the viewer only
                    // through Source or the save queue.
                    await PostDebugToViewerAsync($"Model dropped: {Path.GetFileName(filePath)} (ignored)");
                    return;
                }

                await PostDebugToViewerAsync($"Unsupported file: {Path.GetFileName(filePath)}");
            }
            catch (Exception)
            {
                // swallow (optional log)
            }
        }
        /// <summary>
        /// Debug lines are dropped rather than queued while the page script is not ready, and any
        /// error is ignored.
        /// </summary>
        private async Task PostDebugToViewerAsync(string message)
        {
            try
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    if (Browser?.CoreWebView2 == null) return;
                    if (!_viewerJsReady) return; // chưa module listener

                    var msg = JsonSerializer.Serialize(new { type = "debug", message });
                    Browser.CoreWebView2.PostWebMessageAsJson(msg);
                });
            }
            catch { }
        }
        // ------------------ status ------------------
        private async Task PostStatusToViewerAsync(bool visible, string? text = null)
        {
            // Serialized before the dispatcher call, so only the ready check and the post happen
            // on the UI thread.
            var msg = JsonSerializer.Serialize(new { type = "status", visible, text });

            await Dispatcher.InvokeAsync(() =>
            {
                if (Browser?.CoreWebView2 == null) return;

                // Unlike debug lines, a status sent early waits in _pendingStatusMsgToSend; only
                // the most recent one survives until viewer-ready.
                if (_viewerJsReady)
                {
                    Browser.CoreWebView2.PostWebMessageAsJson(msg);
                }
                else
                {
                    _pendingStatusMsgToSend = msg; // giữ đến viewer-ready
                }
            });
        }

        // ------------------ URI helpers ------------------
        private static Uri CreateModelUri(string pathOrUrl)
        {
            // Absolute strings, including http(s) URLs, file URIs and rooted Windows paths, become
            // a Uri directly.
            if (Uri.TryCreate(pathOrUrl, UriKind.Absolute, out var abs))
                return abs;
            // Anything else is resolved against the process's current directory and turned into a
            // file URI.
            var full = System.IO.Path.GetFullPath(pathOrUrl);
            return new Uri(full);
        }

        // ------------------ Load model ------------------
        private async Task LoadModelAsync(Uri uri)
        {
            // load requests are serialized
            await _loadSemaphore.WaitAsync();

            // The inner try reports failures to the page and the error properties; this outer try
            // only guarantees that the semaphore is released.
            try
            {
                // Replaces the load token. CancelSaveQueue and the unload cleanup cancel _cts to
                // stop a load that is still resolving or downloading.
                _cts?.Cancel();
                _cts = new CancellationTokenSource();
                var ct = _cts.Token;

                ErrorText = string.Empty;
                HasError = false;

                // A null uri only resets the error state; the token source above has already been
                // replaced by then.
                if (uri is null) return;

                IsLoading = true;

                try
                {
                    await EnsureViewerFilesAsync();
                    await EnsureWebViewReadyAsync();
                    await EnsureViewerLoadedAsync();
                    await PostStatusToViewerAsync(true, "Loading...");

                    // With ConfigureAwait(false) the rest may continue off the UI thread, which is
                    // why the later dependency-property and WebView work goes through Dispatcher.
                    string localPath = await ResolveLocalFileAsync(uri, ct).ConfigureAwait(false);
                    ct.ThrowIfCancellationRequested();

                    // Reported through the generic catch below as ErrorText and a faulted save
                    // wait.
                    if (string.IsNullOrWhiteSpace(localPath) || !File.Exists(localPath))
                        throw new FileNotFoundException("Model file not found.", localPath);

                    // (VizHub gửi model khác sẽ tạo folder khác)
                    // Hash theo stable cache key, không dùng path/URL do expiry sẽ đổi liên tục
                    string modelFolderName = GetModelCacheFolderName(localPath);
                    // Set before the copy, so previews and the bridge already point at this folder
                    // even if the copy below fails.
                    _currentModelFolderForPreview = modelFolderName;

                    string targetFolder = Path.Combine(_hostedModelsDir, modelFolderName);
                    Directory.CreateDirectory(targetFolder);

                    // A source without an extension is hosted as .glb; for example a download
                    // named chair becomes the hash plus .glb.
                    string ext = Path.GetExtension(localPath);
                    if (string.IsNullOrWhiteSpace(ext)) ext = ".glb";
                    string destFileName = modelFolderName + ext;

                    // Skips the copy when the hosted file already matches the source in length and
                    // last write time.
                    CopyModelFolder(localPath, targetFolder, destFileName);

                    // URL: model/<folder>/<fileName>
                    var jsUrl = $"https://{ModelAssetsHost}/{modelFolderName}/{destFileName}";

                    // Reset model-loaded flag before sending new model to JS
                    _modelLoadedInJs = false;

                    // gửi model mới tới JS
                    // JS có nhiệm vụ xóa model cũ nếu có khi nhận model mới.
                    {
                        // tạo requestId duy nhất cho lần load này
                        var requestId = Interlocked.Increment(ref _loadRequestId);
                        // Ids increase with every load. Recording the newest one lets
                        // HandleModelLoaded ignore a model-loaded reply for a load that this one
                        // has replaced.
                        Interlocked.Exchange(ref _latestLoadRequestId, requestId);

                        var msg = JsonSerializer.Serialize(new
                        {
                            type = "load",
                            url = jsUrl,
                            requestId
                        });


                        // If the WebView is gone, the message is dropped. Before viewer-ready it
                        // waits in _pendingModelMsgToSend and replaces any load already pending
                        // there.
                        await Dispatcher.InvokeAsync(() =>
                        {
                            if (Browser?.CoreWebView2 == null) return;

                            if (_viewerJsReady)
                                Browser.CoreWebView2.PostWebMessageAsJson(msg);
                            else
                                _pendingModelMsgToSend = msg; // giữ đến viewer-ready
                        });

                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation hides the status overlay but sets no error and leaves
                    // _modelLoadedTcs untouched.
                    await PostStatusToViewerAsync(false);
                }
                catch (Exception ex)
                {
                    await PostStatusToViewerAsync(false);
                    await Dispatcher.InvokeAsync(() =>
                    {
                        HasError = true;
                        ErrorText = "Cannot load 3D model (web):\n" + ex.Message;
                    }).Task.ConfigureAwait(true);
                    // Faulting the wait lets LoadModelForSaveAsync fail at once instead of running
                    // into its timeout.
                    _modelLoadedTcs?.TrySetException(ex);
                }
            }
            finally
            {
                _loadSemaphore.Release();
            }
        }

        // Resolve file local (download nếu là http(s))
        private static async Task<string> ResolveLocalFileAsync(Uri uri, CancellationToken token)
        {
            // File URIs are used in place, without a copy into the download cache.
            if (uri.IsFile)
                return uri.LocalPath;

            // The extension only matters for the random name below; a URL path without one gets
            // .glb.
            string ext = System.IO.Path.GetExtension(uri.AbsolutePath);
            if (string.IsNullOrWhiteSpace(ext)) ext = ".glb";

            Directory.CreateDirectory(_downloadModelsDir);

            // dùng tên file từ URL; không dùng Guid để cache/dedupe
            string nameFromUrl = Path.GetFileName(uri.AbsolutePath);
            // AbsolutePath excludes the query string, so a URL whose query changes (for example a
            // new signature) maps to the same cached name. A path ending in a slash has no name
            // and gets a random one, which a later request will not find.
            if (string.IsNullOrWhiteSpace(nameFromUrl))
                nameFromUrl = $"{Guid.NewGuid():N}{ext}";

            // The cache key is the file name alone: a file already present under that name is
            // returned without contacting the server.
            string localPath = Path.Combine(_downloadModelsDir, nameFromUrl);

            // Nếu tồn tại rồi thì dùng luôn (cache đúng ngay trong media_cache)
            if (File.Exists(localPath))
                return localPath;

            // ResponseHeadersRead streams the body to disk instead of buffering it first. A
            // non-success status throws HttpRequestException, which LoadModelAsync turns into
            // ErrorText.
            using var resp = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();

            // The body goes to a .part file that is moved into place only after the copy and flush
            // finish, so a download interrupted part-way leaves no file under the final name for
            // the existence check above.
            string part = localPath + ".part";
            await using (var fs = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await resp.Content.CopyToAsync(fs, token).ConfigureAwait(false);
                await fs.FlushAsync(token).ConfigureAwait(false);
            }

            File.Move(part, localPath, overwrite: true);
            return localPath;
        }

        /// <summary>
        /// Writes two JPEG previews of the current model into its cache folder and announces them
        /// for NodeId. Every failure ends silently in the catch.
        /// </summary>
        private async Task CaptureAndSavePreviewAsync(bool force = false)
        {
            try
            {
                // Snapshot of the folder name, compared again after the delay and the semaphore
                // wait.
                var folder = _currentModelFolderForPreview;
                if (string.IsNullOrWhiteSpace(folder)) return;

                string folderPath = Path.Combine(_hostedModelsDir, folder);
                Directory.CreateDirectory(folderPath);
                string viewportDest = Path.Combine(folderPath, $"viewportPreview_{folder}.jpg");
                string polishedDest = Path.Combine(folderPath, $"polishedPreview_{folder}.jpg");
                // Either preview file already being present skips both captures unless force is
                // set.
                if (!force)
                {
                    if (File.Exists(viewportDest) || File.Exists(polishedDest))
                        return;
                }
                // chờ để ThreeJS có thể cập nhật model render xong
                await Task.Delay(300);

                // Serialize preview (capture + save jpg)
                await _previewSemaphore.WaitAsync();
                // A different folder means another model was loaded during the wait, and capturing
                // now would store that model's image under this folder.
                try
                {
                    // nếu model/folder đã khác trong lúc chờ semaphore → bỏ (vẫn giữ semantics cũ)
                    if (!string.Equals(folder, _currentModelFolderForPreview, StringComparison.OrdinalIgnoreCase))
                        return;

                    // Chụp 2 bản: viewport (nếu user có background thì dùng background user)
                    // + polished white + grid (giống cũ)
                    var viewportPng = await RequestHighResPngFromJsAsync(1024, whiteBackground: false, hideGrid: false);
                    // The two captures run one after the other, so the second does not cancel the
                    // first. The viewport capture keeps the current background and grid; the
                    // polished one asks for white with the grid hidden.
                    var polishedPng = await RequestHighResPngFromJsAsync(1024, whiteBackground: true, hideGrid: true);

                    // Save on background to keep UI snappy
                    await Task.Run(() =>
                    {
                        // JPEG encoding runs on the thread pool; each image is passed 1024 by 1024
                        // and quality 95.
                        if (viewportPng != null)
                        {
                            using var ms = new MemoryStream(viewportPng);
                            ImageProcessing.SaveJpegFromStream(ms, viewportDest, 1024, 1024, 95);
                        }
                        if (polishedPng != null)
                        {
                            using var ms = new MemoryStream(polishedPng);
                            ImageProcessing.SaveJpegFromStream(ms, polishedDest, 1024, 1024, 95);
                        }
                    });

                    // publish previews (2 ảnh)
                    if (NodeId != Guid.Empty)
                    {
                        // Sent only after both files are written; a capture timeout or an encoding
                        // error skips it through the catch.
                        WeakReferenceMessenger.Default.Send(
                            new Model3dPreviewReadyMessage(new Model3dPreviewReady(NodeId, viewportDest, polishedDest)));
                    }
                }
                finally
                {
                    _previewSemaphore.Release();
                }
            }
            catch (Exception)
            {
                return;
            }
        }

        //============ Capture and Send To Renderer ==============

        /// <summary>
        /// Capture high-res image (respect aspect ratio) and send via messenger to Renderer.
        /// Keeps background handling consistent with SaveModelAs (if user added a background image, we export that).
        /// </summary>
        private async Task CaptureAndSendToRendererAsync()
        {
            // Captures with the grid hidden, on white unless a user background is loaded, decodes
            // the PNG into a BitmapImage and sends it through the messenger. A failure anywhere
            // means nothing is sent.
            try
            {
                // Request high-res PNG bytes from JS.
                var pngBytes = await RequestHighResPngFromJsAsync(
                    maxSide: 1024,
                    whiteBackground: !_customBackgroundLoaded,
                    hideGrid: true);

                // Decode to BitmapImage (UI thread safe-ish; BitmapImage is fine on UI thread).
                var bmp = ImageProcessing.PngBytesToBitmapImage(pngBytes);

                // Publish to Renderer via messenger.
                WeakReferenceMessenger.Default.Send(new Model3dViewerCapturedImageMessage(bmp));
            }
            catch (Exception)
            {
                // swallow
            }
        }

        // ------------------ previews / save image ------------------
        private async Task ToggleBackgroundAsync()
        {
            try
            {
                // Works as a toggle: with a background loaded, this clears it; otherwise it asks
                // for an image.
                if (_customBackgroundLoaded)
                {
                    await ClearBackgroundAsync();
                    return;
                }

                string? filePath = null;
                // The file dialog is shown on the UI thread through the dispatcher; a cancelled
                // dialog leaves filePath null.
                await Dispatcher.InvokeAsync(() =>
                {
                    var dlg = new OpenFileDialog
                    {
                        Title = "Select background image",
                        Filter = "Image files (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",
                        Multiselect = false,
                        CheckFileExists = true
                    };
                    if (dlg.ShowDialog() == true)
                        filePath = dlg.FileName;
                });

                // nếu user cancel file dialog thì khỏi làm gì hết
                if (string.IsNullOrWhiteSpace(filePath)) return;

                // Same data URL encoding as HandleFileDropAsync: .png becomes image/png, and
                // anything else the filter allows becomes image/jpeg.
                var ext = Path.GetExtension(filePath).ToLowerInvariant();
                var mime = ext == ".png" ? "image/png" : "image/jpeg";
                var bytes = await File.ReadAllBytesAsync(filePath);
                var b64 = Convert.ToBase64String(bytes);
                var dataUrl = $"data:{mime};base64,{b64}";
                await SetBackgroundAsync(dataUrl);
            }
            catch (Exception)
            {
                return;
            }
        }

        /// <summary>
        /// Requests a PNG capture from the viewer whose longest side is <c>maxSide</c>,
        /// keeping the aspect ratio of the on-screen viewport.
        /// </summary>
        private async Task<byte[]> RequestHighResPngFromJsAsync(
            int maxSide,
            bool whiteBackground = false,
            bool hideGrid = false,
            int timeoutMs = 8000)
        {
            // Sizes the request from the on-screen viewer so the captured image has the viewer's
            // aspect ratio.
            int w, h;
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

            // Tỉ lệ hiển thị Browser: ảnh capture phải trùng viewport trên màn hình (không kéo co)
            double viewW = Math.Max(1, Browser?.ActualWidth ?? 1);
            // With no Browser, or before layout has given it a size, both sides fall back to 1,
            // which yields a 1024 by 1024 request.
            double viewH = Math.Max(1, Browser?.ActualHeight ?? 1);
            double viewAspect = viewW / viewH;

            // Example: a 1600 by 900 viewer gives an aspect of about 1.778, so w = 1024 and h =
            // round(1024 / 1.778) = 576.
            if (viewAspect >= 1.0)
            {
                // Landscape or square: width = maxSide
                w = maxSide;
                h = (int)Math.Round(maxSide / viewAspect);
            }
            else
            {
                // Portrait: height = maxSide
                h = maxSide;
                // Example: a 600 by 1200 viewer gives an aspect of 0.5, so h = 1024 and w = 512.
                w = (int)Math.Round(maxSide * viewAspect);
            }
            // Minimum 16 px per side
            w = Math.Max(16, w);
            // Very thin viewers are clamped: 2000 by 10 gives h = round(5.12) = 5, which is raised
            // to 16.
            h = Math.Max(16, h);

            await Dispatcher.InvokeAsync(() =>
            {
                if (Browser?.CoreWebView2 == null)
                {
                    tcs.TrySetException(new InvalidOperationException("WebView2 not ready."));
                    return;
                }

                // Only one capture is tracked. A previous pending capture is cancelled and its
                // caller gets TaskCanceledException, and a capture-result completes whichever
                // source is current when it arrives.
                _captureTcs?.TrySetCanceled();
                _captureTcs = tcs;

                var msg = JsonSerializer.Serialize(new
                {
                    type = "capture",
                    width = w,
                    height = h,
                    whiteBackground = whiteBackground,
                    hideGrid = hideGrid
                });

                Browser.CoreWebView2.PostWebMessageAsJson(msg);
            });

            // The timeout takes no cancellation token. A capture-error reply surfaces as an
            // exception on the await below.
            if (await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs)) != tcs.Task)
                throw new TimeoutException("Capture timed out.");

            var dataUrl = await tcs.Task;

            // The page replies with a data URL. Everything after the first comma is the base64
            // payload, and a reply without a comma is decoded whole.
            var comma = dataUrl.IndexOf(',');
            var b64 = comma >= 0 ? dataUrl.Substring(comma + 1) : dataUrl;
            return Convert.FromBase64String(b64);
        }


        // ------------------ background ------------------
        private async Task SetBackgroundAsync(string dataUrl)
        {
            // Serialized before the dispatcher call, so only the ready check and the post need the
            // UI thread.
            var msg = JsonSerializer.Serialize(new { type = "set-background", dataUrl });

            await Dispatcher.InvokeAsync(() =>
            {
                if (Browser?.CoreWebView2 == null) return;

                // Posted now if the page script is ready; otherwise it waits in the slot shared
                // with ClearBackgroundAsync.
                if (_viewerJsReady)
                {
                    Browser.CoreWebView2.PostWebMessageAsJson(msg);
                }
                else
                {
                    _pendingBackgroundMsgToSend = msg;
                }

                // The flag changes only when a WebView exists; with no CoreWebView2 the lambda
                // returns first and the background state stays as it was.
                _customBackgroundLoaded = true;
            });
        }

        /// <summary>
        /// Mirror of SetBackgroundAsync. A clear issued before viewer-ready overwrites a pending
        /// set, so the page starts without a background.
        /// </summary>
        private async Task ClearBackgroundAsync()
        {
            var msg = JsonSerializer.Serialize(new { type = "clear-background" });

            await Dispatcher.InvokeAsync(() =>
            {
                if (Browser?.CoreWebView2 == null) return;

                if (_viewerJsReady)
                {
                    Browser.CoreWebView2.PostWebMessageAsJson(msg);
                }
                else
                {
                    _pendingBackgroundMsgToSend = msg;
                }

                _customBackgroundLoaded = false;
            });
        }
        // ------------------ JS interop messenger ------------------
        private void HookMessenger()
        {
            // Guarded so repeated Loaded events register only once; WeakReferenceMessenger throws
            // when the same recipient registers the same message type twice.
            if (_messengerHooked) return;
            _messengerHooked = true;

            // Save requests without a node id or a model path are ignored.
            WeakReferenceMessenger.Default.Register<Model3dViewerSaveModelRequestedMessage>(this, (r, msg) =>
            {
                if (msg?.Value == null) return;
                if (msg.Value.NodeId == global::System.Guid.Empty) return;
                if (string.IsNullOrWhiteSpace(msg.Value.modelLocalPath)) return;

                // enqueue SaveJob
                _saveQueue.Enqueue(new SaveJob(msg.Value.NodeId, msg.Value.modelLocalPath));
                // A run already in progress took its total from the queue length at start, so jobs
                // added during the run are counted here. Example: a run starts with 3 queued, so
                // the total is 3; two more arrive and it becomes 5.
                if (Volatile.Read(ref _isProcessingSaveQueue) == 1)
                {
                    Interlocked.Increment(ref _saveQueueTotal);
                    PublishSaveQueueStatus(isRunning: true);
                }

                // fire-and-forget start queue processor
                _ = ProcessSaveQueueAsync();
            });
            // Queue cancel requests from elsewhere in the app go straight to CancelSaveQueue.
            WeakReferenceMessenger.Default.Register<Model3dSaveQueueCancelRequestedMessage>(
                this,
                (_, _) => CancelSaveQueue());
        }

        /// <summary>
        /// Counts are clamped at zero before they are published.
        /// </summary>
        private void PublishSaveQueueStatus(bool isRunning)
        {
            var status = new Model3dSaveQueueStatus(
                isRunning,
                _saveQueueIsCancelling,
                _saveQueueWasCancelled,
                Math.Max(0, Volatile.Read(ref _saveQueueTotal)),
                Math.Max(0, Volatile.Read(ref _saveQueueProcessed)));
            WeakReferenceMessenger.Default.Send(
                new Model3dSaveQueueStatusChangedMessage(status));
        }

        /// <summary>
        /// A no-op when no run has started yet or cancellation was already requested.
        /// </summary>
        private void CancelSaveQueue()
        {
            if (_saveQueueCts == null || _saveQueueCts.IsCancellationRequested)
                return;

            // Published with isRunning true: the run is still unwinding, and it reports false
            // itself from its finally block.
            _saveQueueIsCancelling = true;
            PublishSaveQueueStatus(isRunning: true);
            // Cancels both the queue token and the current load token; exceptions from Cancel are
            // ignored. A Save As already in progress uses its own token from the processing window
            // and is not stopped by these.
            try { _saveQueueCts.Cancel(); } catch { }
            try { _cts?.Cancel(); } catch { }

            // Drops every waiting job; the job in progress ends at its next cancellation check.
            while (_saveQueue.TryDequeue(out _))
            {
            }
        }

        /// <summary>
        /// UnregisterAll removes both of this control's registrations at once.
        /// </summary>
        private void UnhookMessenger()
        {
            if (!_messengerHooked) return;
            _messengerHooked = false;
            WeakReferenceMessenger.Default.UnregisterAll(this);
        }
        private async Task ProcessSaveQueueAsync()
        {
            // Exchange returns the previous value, so only the caller that turns 0 into 1 runs.
            // The others return at once, and the running loop picks up their jobs.
            if (Interlocked.Exchange(ref _isProcessingSaveQueue, 1) == 1) 
                return;

            // Each run gets a fresh token and clean counters, and its total starts as the current
            // queue length.
            _saveQueueCts?.Cancel();
            _saveQueueCts = new CancellationTokenSource();
            _saveQueueWasCancelled = false;
            _saveQueueIsCancelling = false;
            Interlocked.Exchange(ref _saveQueueProcessed, 0);
            // Published before the viewer setup below, so listeners see the run start at once.
            Interlocked.Exchange(ref _saveQueueTotal, _saveQueue.Count);
            PublishSaveQueueStatus(isRunning: true);

            try
            {
                // Ensure viewer/web stack ready once (reuse)
                await EnsureViewerFilesAsync().ConfigureAwait(true);
                await EnsureWebViewReadyAsync().ConfigureAwait(true);
                await EnsureViewerLoadedAsync().ConfigureAwait(true);

                var token = _saveQueueCts.Token;

                // For each job, the model is loaded and the page's model-loaded reply is awaited
                // (up to 30 s), then the Save As flow runs on that model.
                while (_saveQueue.TryDequeue(out var job))
                {
                    token.ThrowIfCancellationRequested();

                    try
                    {
                        // Load đúng model của job
                        await LoadModelForSaveAsync(job.ModelPath, token, 30000).ConfigureAwait(true);
                        // Checked between load and save, so a cancel during the load does not open
                        // the save dialog for this job.
                        token.ThrowIfCancellationRequested();

                        await SaveCurrentModelAsAsync().ConfigureAwait(true);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown to leave the loop. Any other failure of a job
                        // is swallowed so the next job still runs.
                        _saveQueueWasCancelled = true;
                        throw;
                    }
                    catch (Exception)
                    {
                        // swallow (log nếu cần)
                    }
                    finally
                    {
                        // Every dequeued job counts as processed, whether it succeeded, failed or
                        // was cancelled.
                        Interlocked.Increment(ref _saveQueueProcessed);
                        PublishSaveQueueStatus(isRunning: true);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                _saveQueueWasCancelled = true;
                // cancelled: dừng luôn
            }
            finally
            {
                // Runs on every exit, so listeners always receive a final status with isRunning
                // false.
                _saveQueueIsCancelling = false;
                PublishSaveQueueStatus(isRunning: false);
                // The gate is released before the emptiness check. A job enqueued while the loop
                // was finishing found the gate still set and started no run, so the check below
                // starts one.
                Interlocked.Exchange(ref _isProcessingSaveQueue, 0);

                // Nếu có thêm job được enqueue trong lúc đang finalize -> chạy tiếp
                if (!_saveQueue.IsEmpty)
                    _ = ProcessSaveQueueAsync();
            }
        }
        /// <summary>
        /// Loads a model for the save queue and waits until the page confirms it, so Save As
        /// exports the right model.
        /// </summary>
        private async Task LoadModelForSaveAsync(string modelPath, CancellationToken token, int timeoutMs = 30000)
        {
            // reset await
            _modelLoadedTcs?.TrySetCanceled();
            // A new wait is installed before the load, so replies to this load complete it; any
            // previous wait is cancelled.
            _modelLoadedTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            token.ThrowIfCancellationRequested();

            // LoadModelAsync sẽ update _currentModelFolderForPreview theo localPath
            var uri = CreateModelUri(modelPath);
            await LoadModelAsync(uri).ConfigureAwait(true);

            // wait model-loaded
            var completed = await Task.WhenAny(_modelLoadedTcs.Task, Task.Delay(timeoutMs, token)).ConfigureAwait(true);
            // If the delay finishes first, through the timeout or through cancellation of token,
            // this throws TimeoutException.
            if (completed != _modelLoadedTcs.Task)
                throw new TimeoutException("Model load timed out (no model-loaded from JS).");

            // Rethrows the exception set by model-error, by js-error or by a failed
            // LoadModelAsync.
            await _modelLoadedTcs.Task.ConfigureAwait(true); // propagate exception nếu model-error
        }
        /// <summary>
        /// Always already complete; it stays as the first step of the setup chain that every load
        /// and the save queue run.
        /// </summary>
        private Task EnsureViewerFilesAsync() => Task.CompletedTask;
        /// <summary>
        /// Copies one model file to targetFolder/destFileName, leaving in place a destination whose
        /// length and last write time already equal the source's.
        /// </summary>
        private static void CopyModelFolder(string modelPath, string targetFolder, string destFileName)
        {
            Directory.CreateDirectory(targetFolder);

            var destPath = Path.Combine(targetFolder, destFileName);
            var src = new FileInfo(modelPath);

            // Chỉ skip khi dest đã tồn tại VÀ bằng source (lastWrite+size)
            if (File.Exists(destPath))
            {
                var dst = new FileInfo(destPath);
                if (dst.LastWriteTimeUtc == src.LastWriteTimeUtc && dst.Length == src.Length)
                    return;
            }

            // Overwrites any stale copy, then sets the copy's last write time to the source's so
            // the comparison above matches on the next load.
            File.Copy(modelPath, destPath, overwrite: true);

            // giữ lastWrite giống nguồn để check cache ổn định
            File.SetLastWriteTimeUtc(destPath, src.LastWriteTimeUtc);
        }

        /// <summary>
        /// Stable cache folder name: SHA-256 of file name + length + last write time (UTC).
        /// </summary>
        public static string GetModelCacheFolderName(string modelPath)
        {
            // The raw key is name|length|ticks, for example "chair.glb|1048576|" followed by the
            // ticks. The 32-byte hash becomes 64 lowercase hex characters. The file's directory is
            // not part of the key, so the same name, size and time in two folders share one cache
            // folder, while touching the file yields a new one.
            var fi = new FileInfo(modelPath);
            // hash theo: fileName + length + lastWriteTime (utc ticks)
            string raw = $"{fi.Name}|{fi.Length}|{fi.LastWriteTimeUtc.Ticks}";

            using var sha = SHA256.Create();
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        /// <summary>
        /// Handles every message from the page. A message that is not an object, has non-string
        /// fields, or has a non-numeric requestId throws inside and is dropped by the catch;
        /// unknown types fall through the switch.
        /// </summary>
        private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs eventArgs)
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(eventArgs.WebMessageAsJson);
                JsonElement root = doc.RootElement;
                // A message without a type reads as an empty string and matches no case.
                string messageType = GetString(root, "type", "");

                switch (messageType)
                {
                    case "model-bridge-status-request":
                        PublishModel3dBridgeTargets();
                        break;
                    case "ui-action":
                        HandleViewerUiAction(root);
                        break;
                    case "export-result":
                        CompleteExport(root);
                        break;
                    case "export-error":
                        // Error replies fault the pending export or capture with the page's
                        // message, or with the type name when none is given; with nothing pending
                        // they are ignored.
                        _exportTcs?.TrySetException(new Exception(GetString(root, "message", "export-error")));
                        break;
                    case "viewer-ready":
                        HandleViewerReady();
                        break;
                    case "model-loaded":
                        HandleModelLoaded(root);
                        break;
                    case "model-error":
                        HandleViewerFailure("model-error", "Cannot load 3D model.\nOpen DevTools (F12) -> Console/Network.\nCheck Output window for details.");
                        break;
                    case "js-error":
                        HandleViewerFailure("js-error", "Viewer JS error. Open DevTools (F12) -> Console/Network.\nAlso check Output window for [WV2 CDP] logs.");
                        break;
                    case "capture-result":
                        CompleteCapture(root);
                        break;
                    case "capture-error":
                        _captureTcs?.TrySetException(new Exception(GetString(root, "message", "capture-error")));
                        break;
                }
            }
            catch
            {
                // ignore malformed message
            }
        }

        /// <summary>
        /// Handles button actions from the page; the action is compared in lowercase. Each action
        /// starts a task that is not awaited, and those methods report or swallow their own errors.
        /// send-model takes the target id from the message (empty if absent); the other send action
        /// uses a fixed id.
        /// </summary>
        private void HandleViewerUiAction(JsonElement root)
        {
            string action = GetString(root, "action", "").ToLowerInvariant();
            switch (action)
            {
                case "save":
                    _ = SaveCurrentModelAsAsync();
                    break;
                case "send-model":
                    _ = SendCurrentModelToBridgeAsync(GetString(root, "targetId", ""));
                    break;
                case "send-to-3ds-max":
                    _ = SendCurrentModelToBridgeAsync("3ds-max");
                    break;
                case "capture":
                    _ = CaptureAndSendToRendererAsync();
                    break;
                case "background":
                    _ = ToggleBackgroundAsync();
                    break;
            }
        }

        /// <summary>
        /// Marks the page script ready and flushes the pending slots in the order load, background,
        /// status.
        /// </summary>
        private void HandleViewerReady()
        {
            _viewerJsReady = true;
            PostPendingMessage(ref _pendingModelMsgToSend);
            PostPendingMessage(ref _pendingBackgroundMsgToSend);
            PostPendingMessage(ref _pendingStatusMsgToSend);
        }

        private void HandleModelLoaded(JsonElement root)
        {
            // A missing requestId reads as 0, and 0 is always accepted.
            long incomingRequestId = root.TryGetProperty("requestId", out var requestIdEl) ? requestIdEl.GetInt64() : 0L;

            // Example: loads 3 and then 4 were sent, so latest is 4; a model-loaded for 3 is
            // ignored and only 4 completes the wait.
            bool isStale = incomingRequestId != 0L
                           && incomingRequestId != Volatile.Read(ref _latestLoadRequestId);

            if (isStale)
                return;

            _modelLoadedInJs = true;
            _modelLoadedTcs?.TrySetResult(true);

            Dispatcher.Invoke(() =>
            {
                IsLoading = false;
                HasError = false;
                ErrorText = string.Empty;
            });

            // Each accepted model-loaded starts a preview capture without awaiting it; the capture
            // skips folders that already have previews.
            _ = CaptureAndSavePreviewAsync();
        }
        /// <summary>
        /// Shared by model-error and js-error: it fails any pending save wait with the error code
        /// and shows userMessage in ErrorText.
        /// </summary>
        private void HandleViewerFailure(string errorCode, string userMessage)
        {
            _modelLoadedInJs = false;
            _modelLoadedTcs?.TrySetException(new Exception(errorCode));

            Dispatcher.Invoke(() =>
            {
                IsLoading = false;
                HasError = true;
                ErrorText = userMessage;
            });
        }

        private void CompleteExport(JsonElement root)
        {
            // A reply without base64 faults the export instead of leaving it to time out; with no
            // export pending the reply is ignored.
            if (root.TryGetProperty("base64", out var b64)) _exportTcs?.TrySetResult(b64.GetString() ?? string.Empty);
            else _exportTcs?.TrySetException(new Exception("export-result without base64"));
        }

        /// <summary>
        /// Same handling as CompleteExport, for the dataUrl field of a capture reply.
        /// </summary>
        private void CompleteCapture(JsonElement root)
        {
            if (root.TryGetProperty("dataUrl", out var du)) _captureTcs?.TrySetResult(du.GetString() ?? string.Empty);
            else _captureTcs?.TrySetException(new Exception("capture-result without dataUrl"));
        }

        /// <summary>
        /// Posts and clears one pending slot; it takes the field by ref so the field itself is
        /// reset to null. Only HandleViewerReady calls it, and that runs from a WebView2 message,
        /// so CoreWebView2 is set.
        /// </summary>
        private void PostPendingMessage(ref string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return;
            Browser.CoreWebView2.PostWebMessageAsJson(message);
            message = null;
        }

        /// <summary>
        /// Returns fallback when the property is absent or JSON null. A non-string value throws
        /// InvalidOperationException, which OnWebMessageReceived catches.
        /// </summary>
        private static string GetString(JsonElement root, string propertyName, string fallback = "")
        {
            if (!root.TryGetProperty(propertyName, out var value))
            {
                return fallback;
            }

            return value.GetString() ?? fallback;
        }

        /// <summary>
        /// Initializes the WebView2 core and registers the host mappings and message handler once;
        /// later calls return early until the unload cleanup clears _webViewEventsHooked.
        /// </summary>
        private async Task EnsureWebViewReadyAsync()
        {
            // already hooked + initialized
            if (_webViewEventsHooked && Browser.CoreWebView2 != null)
                return;

            // After a cleanup the core can still exist with the flag cleared; initialization is
            // then skipped and only the registrations below run again.
            if (Browser.CoreWebView2 == null)
            {
                await Browser.EnsureCoreWebView2Async().ConfigureAwait(true);
            }

            // Reached with the flag set only when the core was missing at the first check; the
            // registrations are not repeated in that case.
            if (_webViewEventsHooked)
                return;

            // A null core after initialization stops the setup chain with an exception.
            var core = Browser.CoreWebView2
                       ?? throw new InvalidOperationException("WebView2 initialization failed.");

            // hook chỉ 1 lần (QUAN TRỌNG)
            _webViewEventsHooked = true;

            // Mapping model host -> hosted models folder
            core.SetVirtualHostNameToFolderMapping(
                ModelAssetsHost,
                _hostedModelsDir,
                CoreWebView2HostResourceAccessKind.Allow
            );
            // DevTools stay enabled; the model-error and js-error texts tell users to open them
            // with F12.
            core.Settings.AreDevToolsEnabled = true;
            core.Settings.AreDefaultContextMenusEnabled = false;
            // Any earlier asset host is disposed before a new one is created against this core and
            // the assembly's resources under that prefix.
            _appAssetsHost?.Dispose();
            _appAssetsHost = EmbeddedAssetsHost.HostFromAssembly(
                core,
                AppAssetsOrigin,
                typeof(WebModel3dViewer).Assembly,
                ".resource.modelviewer.");
            // The handler is attached last, after both hosts are in place.
            core.WebMessageReceived += OnWebMessageReceived;
        }

        /// <summary>
        /// Navigates once to index.html on the app origin and completes when that navigation
        /// finishes.
        /// </summary>
        private Task EnsureViewerLoadedAsync()
        {
            if (_isViewerLoaded) return Task.CompletedTask;

            // The ready state and any pending load are reset before navigating, so nothing is
            // posted until the new page sends viewer-ready.
            _viewerJsReady = false;
            _modelLoadedInJs = false;
            _pendingModelMsgToSend = null;

            // Non-generic TaskCompletionSource: only completion matters, there is no result.
            var tcs = new TaskCompletionSource();

            // Completes on the first NavigationCompleted, whether or not navigation succeeded, and
            // detaches itself so later navigations do not touch this task.
            void OnNavCompleted(object s, CoreWebView2NavigationCompletedEventArgs e)
            {
                Browser.CoreWebView2.NavigationCompleted -= OnNavCompleted;
                _isViewerLoaded = true;
                tcs.TrySetResult();
            }

            // Attached before Source is set, so the completion event cannot be raised before the
            // handler exists.
            Browser.CoreWebView2.NavigationCompleted += OnNavCompleted;

            // Setting Source starts the navigation; the page then loads its scripts from the
            // embedded asset host.
            Browser.Source = new Uri(new Uri(AppAssetsOrigin), "index.html");

            return tcs.Task;
        }

        /// <summary>
        /// Runs before the first instance is constructed, so _http and the cache directories are
        /// set before InitializeViewer uses them.
        /// </summary>
        static WebModel3dViewer()
        {
            // One client for all viewers and all downloads; the 60-second timeout covers each
            // request as a whole.
            _http = new HttpClient(new HttpClientHandler
            {
                AutomaticDecompression =
                global::System.Net.DecompressionMethods.GZip | global::System.Net.DecompressionMethods.Deflate
            })
            { Timeout = TimeSpan.FromSeconds(60) };

            // Both directories come from AppPaths; downloads go to the media cache, and hosted
            // copies go to the processed-models folder that the model host maps.
            _downloadModelsDir = NorbeTo.Core.AppPaths.TempPathMediaCache;
            _hostedModelsDir = NorbeTo.Core.AppPaths.TempPathProcessedModels3d;
            // Only Source has a change callback; NodeId, IsLoading, ErrorText and HasError are
            // plain storage with defaults Guid.Empty, false, empty string and false.
            SourceProperty = DependencyProperty.Register(
                nameof(Source),
                typeof(global::System.Uri),
                typeof(global::NorbeTo.UserControls.WebModel3dViewer),
                new global::System.Windows.PropertyMetadata(null, new global::System.Windows.PropertyChangedCallback(WebModel3dViewer.OnSourceChanged)));

            NodeIdProperty = DependencyProperty.Register(
                nameof(NodeId),
                typeof(global::System.Guid),
                typeof(global::NorbeTo.UserControls.WebModel3dViewer),
                new global::System.Windows.PropertyMetadata(global::System.Guid.Empty));

            IsLoadingProperty = DependencyProperty.Register(
                nameof(IsLoading),
                typeof(bool),
                typeof(global::NorbeTo.UserControls.WebModel3dViewer),
                new global::System.Windows.PropertyMetadata(false));

            ErrorTextProperty = DependencyProperty.Register(
                nameof(ErrorText),
                typeof(string),
                typeof(global::NorbeTo.UserControls.WebModel3dViewer),
                new global::System.Windows.PropertyMetadata(string.Empty));

            HasErrorProperty = DependencyProperty.Register(
                nameof(HasError),
                typeof(bool),
                typeof(global::NorbeTo.UserControls.WebModel3dViewer),
                new global::System.Windows.PropertyMetadata(false));
        }
    }
}
