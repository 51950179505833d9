/*
 * Hosts a WebView2 page that renders splat files and exchanges JSON web messages with it; the page
 * itself is served from embedded assembly resources under a virtual origin. Setting Source, or
 * loading the control with a Source already set, resolves the file through IFileResolver, maps its
 * folder to a second virtual host and posts a "load" message tagged with a rising request id.
 * Until the page reports "viewer-ready", that message waits in _pendingLoadMessage. Replies from
 * the page drive IsLoading, HasError and ErrorText. A "capture" action from the page starts a
 * round trip that returns a PNG and broadcasts it through the messenger. Unloading defers teardown
 * until it can check whether the control is still attached.
 */
using NorbeTo.Core.Services.Abstractions;
using NorbeTo.Domain;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using NorbeTo.Core.Models;
using NorbeTo.Core.Utils;
using NorbeTo.Helpers.WebView;
using NorbeTo.Messages;
using CommunityToolkit.Mvvm.Messaging;
using Wpf.Ui.Abstractions.Controls;
namespace NorbeTo.UserControls;

/// <summary>
/// Interaction logic for WebSplatViewer.xaml
/// </summary>
public partial class WebSplatViewer : UserControl
{
    /// <summary>
    /// A null value is ignored and leaves the current splat in place; before the control is loaded
    /// the value is parked in _pendingSource for OnControlLoaded.
    /// </summary>
    public static readonly DependencyProperty SourceProperty =
        DependencyProperty.Register(
            nameof(Source),
            typeof(Uri),
            typeof(WebSplatViewer),
            new PropertyMetadata(null, OnSourceChanged));

    public static readonly DependencyProperty NodeIdProperty =
        DependencyProperty.Register(
            nameof(NodeId),
            typeof(Guid),
            typeof(WebSplatViewer),
            new PropertyMetadata(Guid.Empty));

    /// <summary>
    /// ShareUrl reaches the page as a query parameter when the page is first navigated, and after
    /// that as a "set-share-url" message, but only once the page has reported ready.
    /// </summary>
    public static readonly DependencyProperty ShareUrlProperty =
        DependencyProperty.Register(
            nameof(ShareUrl),
            typeof(string),
            typeof(WebSplatViewer),
            new PropertyMetadata(string.Empty, OnShareUrlChanged));

    /// <summary>
    /// IsLoading, ErrorText and HasError can only be set from inside this control. A load start
    /// resets all three, and a page reply or a load failure settles them.
    /// </summary>
    public static readonly DependencyProperty IsLoadingProperty =
        DependencyProperty.Register(
            nameof(IsLoading),
            typeof(bool),
            typeof(WebSplatViewer),
            new PropertyMetadata(false));

    public static readonly DependencyProperty ErrorTextProperty =
        DependencyProperty.Register(
            nameof(ErrorText),
            typeof(string),
            typeof(WebSplatViewer),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty HasErrorProperty =
        DependencyProperty.Register(
            nameof(HasError),
            typeof(bool),
            typeof(WebSplatViewer),
            new PropertyMetadata(false));
    /// <summary>
    /// BuildViewerUri resolves "index.html" against this origin, so the trailing slash is needed
    /// for the page to sit at the origin root.
    /// </summary>
    private const string AppAssetsOrigin = "https://splatviewer.ralrovel.localhost/";
    /// <summary>
    /// This host is remapped on every load to the folder of the resolved file, so only the most
    /// recently loaded folder stays reachable from the page.
    /// </summary>
    private const string SplatAssetsHost = "splatassets.ralrovel.localhost";

    private readonly IFileResolver _fileResolver;
    private EmbeddedAssetsHost? _appAssetsHost;
    /// <summary>
    /// Cancelled when a newer load starts and on final unload.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// The pending capture; the message handler completes it from a "capture-result" or
    /// "capture-error" reply.
    /// </summary>
    private TaskCompletionSource<string>? _captureTcs;

    private bool _webViewEventsHooked;
    private bool _isViewerLoaded;
    /// <summary>
    /// Set by the page's "viewer-ready" message and reset before navigation. While it is false,
    /// only the latest load message is queued.
    /// </summary>
    private bool _viewerJsReady;
    /// <summary>
    /// Collapses repeated Unloaded events into a single deferred check.
    /// </summary>
    private bool _cleanupScheduled;

    private string? _pendingLoadMessage;
    private Uri? _pendingSource;
    /// <summary>
    /// Example: loads 1 and 2 start in quick succession, so _latestLoadRequestId becomes 2 and a
    /// late "splat-loaded" for request 1 is dropped.
    /// </summary>
    private long _loadRequestId;
    private long _latestLoadRequestId;

    public WebSplatViewer()
    {
        // Assumes Application.Current is the App type; any other application object makes this
        // cast throw.
        var app = (App)Application.Current;
        _fileResolver = app.Services.GetRequiredService<IFileResolver>();

        InitializeComponent();
        Loaded += OnControlLoaded;
        Unloaded += OnControlUnloaded;
    }

    public Uri? Source
    {
        get => (Uri?)GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    public Guid NodeId
    {
        get => (Guid)GetValue(NodeIdProperty);
        set => SetValue(NodeIdProperty, value);
    }

    public string ShareUrl
    {
        get => (string)GetValue(ShareUrlProperty);
        set => SetValue(ShareUrlProperty, value);
    }

    public bool IsLoading
    {
        get => (bool)GetValue(IsLoadingProperty);
        private set => SetValue(IsLoadingProperty, value);
    }

    public string ErrorText
    {
        get => (string)GetValue(ErrorTextProperty);
        private set => SetValue(ErrorTextProperty, value);
    }

    public bool HasError
    {
        get => (bool)GetValue(HasErrorProperty);
        private set => SetValue(HasErrorProperty, value);
    }

    /// <summary>
    /// Because this handler is async void, every failure is caught here and shown as error text
    /// instead of escaping.
    /// </summary>
    private async void OnControlLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            await EnsureWebViewReadyAsync();
            await EnsureViewerLoadedAsync();

            var sourceToLoad = Source ?? _pendingSource;
            // Cleared so that a later Loaded event does not replay the same source.
            _pendingSource = null;

            if (sourceToLoad is not null)
            {
                await LoadSplatAsync(sourceToLoad);
            }
        }
        catch (Exception ex)
        {
            HasError = true;
            ErrorText = "Splat viewer init error:\n" + ex.Message;
        }
    }

    private void OnControlUnloaded(object sender, RoutedEventArgs e)
    {
        if (_cleanupScheduled)
        {
            return;
        }

        _cleanupScheduled = true;

        // Background priority lets a re-parent finish first, because a move raises Unloaded and
        // then Loaded. If the control is attached again by the time this runs, nothing is torn
        // down.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _cleanupScheduled = false;

            // If the control was moved to another visual tree or the window is still alive,
            // do not tear down shared page resources.
            if (PresentationSource.FromVisual(this) is not null)
            {
                return;
            }

            // Only the load and the asset host are released; EnsureWebViewReadyAsync registers a
            // new host on the next Loaded, while the core and its event handlers are kept.
            _cts?.Cancel();

            _appAssetsHost?.Dispose();
            _appAssetsHost = null;
        }), DispatcherPriority.Background);
    }
    private static async void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var viewer = (WebSplatViewer)d;
        var newSource = e.NewValue as Uri;

        if (newSource == null)
            return;

        if (!viewer.IsLoaded)
        {
            viewer._pendingSource = newSource;
            return;
        }

        // Async void callback; LoadSplatAsync catches its own failures, so none of them surface
        // here.
        await viewer.LoadSplatAsync(newSource);
    }

    private static async void OnShareUrlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var viewer = (WebSplatViewer)d;
        await viewer.SendShareUrlAsync(e.NewValue as string);
    }

    private async Task EnsureWebViewReadyAsync()
    {
        // The method can run both from Loaded and from every load, so it returns early once the
        // core exists and the handlers are attached; an asset host released on detach is
        // registered again first.
        if (_webViewEventsHooked && Browser.CoreWebView2 is not null)
        {
            _appAssetsHost ??= EmbeddedAssetsHost.HostFromAssembly(
                Browser.CoreWebView2,
                AppAssetsOrigin,
                typeof(WebSplatViewer).Assembly,
                ".resource.splatviewer.");
            return;
        }

        // Creates the WebView2 core if none exists; concurrent callers from Loaded and from a
        // Source change can both await this step.
        if (Browser.CoreWebView2 is null)
        {
            await Browser.EnsureCoreWebView2Async();
        }

        var core = Browser.CoreWebView2 ?? throw new InvalidOperationException("WebView2 initialization failed.");

        // Rechecked after the await, so that only the first caller to resume attaches handlers and
        // registers the host.
        if (_webViewEventsHooked)
        {
            return;
        }

        _webViewEventsHooked = true;

        core.Settings.AreDevToolsEnabled = true;
        core.Settings.AreDefaultContextMenusEnabled = false;

        // Disposes any earlier host so that only one is registered for the origin.
        _appAssetsHost?.Dispose();

        _appAssetsHost = EmbeddedAssetsHost.HostFromAssembly(
            core,
            AppAssetsOrigin,
            typeof(WebSplatViewer).Assembly,
            ".resource.splatviewer.");

        // Routes each message by its "type" field. Messages without a type, types that are not
        // recognised, and parse or handling exceptions are all silently dropped.
        core.WebMessageReceived += (_, e) =>
        {
            try
            {
                using var json = JsonDocument.Parse(e.WebMessageAsJson);

                if (!json.RootElement.TryGetProperty("type", out var typeEl))
                    return;

                var type = typeEl.GetString();
                // Flushes the load message queued while the page was still starting.
                if (type == "viewer-ready")
                {
                    _viewerJsReady = true;
                    if (string.IsNullOrWhiteSpace(_pendingLoadMessage) == false)
                    {
	                    Browser.CoreWebView2.PostWebMessageAsJson(_pendingLoadMessage);
                        _pendingLoadMessage = null;
                    }
                    return;
                }

                if (type == "ui-action")
                {
                    var action = json.RootElement.TryGetProperty("action", out var actionEl)
                        ? actionEl.GetString()
                        : string.Empty;

                    // Compared case-insensitively; the capture runs fire-and-forget, so the
                    // handler is not blocked by it.
                    if (string.Equals(action, "capture", StringComparison.OrdinalIgnoreCase))
                    {
                        _ = CaptureAndSendToRendererAsync();
                    }
                    return;
                }

                if (type == "splat-loaded")
                {
                    var requestId = json.RootElement.TryGetProperty("requestId", out var requestIdEl)
                        ? requestIdEl.GetInt64()
                        : 0;

                    // A missing id reads as 0 and is always accepted; any other id must match the
                    // newest load.
                    if (requestId != 0 && requestId != Volatile.Read(ref _latestLoadRequestId))
                    {
                        return;
                    }

                    Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        HasError = false;
                        ErrorText = string.Empty;
                    });

                    return;
                }
                if (type == "capture-result")
                {
                    // The data URL goes to whatever capture is pending; a reply without dataUrl
                    // makes that capture fail.
                    if (json.RootElement.TryGetProperty("dataUrl", out var dataEl))
                    {
                        _captureTcs?.TrySetResult(dataEl.GetString() ?? string.Empty);
                    }
                    else
                    {
                        _captureTcs?.TrySetException(new Exception("capture-result without dataUrl"));
                    }
                    return;
                }

                if (type == "capture-error")
                {
                    var msg = json.RootElement.TryGetProperty("message", out var msgEl)
                        ? msgEl.GetString()
                        : "capture-error";
                    _captureTcs?.TrySetException(new Exception(msg));
                    return;
                }
                if (type == "status")
                {
                    var message = json.RootElement.TryGetProperty("message", out var msgEl)
                        ? msgEl.GetString()
                        : string.Empty;

                    return;
                }

                // Both kinds are shown the same way, and the first arm also clears IsLoading so
                // the spinner stops.
                if (type == "splat-error" || type == "js-error")
                {
                    var message = json.RootElement.TryGetProperty("message", out var msgEl)
                        ? msgEl.GetString()
                        : "Cannot load splat.";

                    Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        HasError = true;
                        ErrorText = "Cannot load splat:\n" + message;
                    });
                }
            }
            catch
            {
                // ignore malformed messages
            }
        };
    }

    /// <summary>
    /// Asks for an image at most 1024 pixels on its longer side and broadcasts the decoded bitmap.
    /// Timeouts, page errors and decode failures are swallowed, so in those cases no message is
    /// sent.
    /// </summary>
    private async Task CaptureAndSendToRendererAsync()
    {
        try
        {
            var png = await RequestPngFromJsAsync(maxSide: 1024);

            var msg = png.PngBytesToBitmapImage();

			WeakReferenceMessenger.Default.Send(new Model3dViewerCapturedImageMessage(msg));
        }
        catch (Exception)
        {
        }
    }
    private async Task<byte[]> RequestPngFromJsAsync(int maxSide, int timeoutMs = 8000)
    {
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

        // The size follows the WebView's aspect ratio. For example, 800×600 gives 1.333, so the
        // capture is 1024×768; 600×800 gives 0.75, so it is 768×1024.
        var viewportWidth = Math.Max(1.0, Browser?.ActualWidth ?? 1.0);
        var viewportHeight = Math.Max(1.0, Browser?.ActualHeight ?? 1.0);
        var viewportAspect = viewportWidth / viewportHeight;

        int width;
        int height;
        if (viewportAspect >= 1.0)
        {
            width = maxSide;
            height = (int)Math.Round(maxSide / viewportAspect);
        }
        else
        {
            height = maxSide;
            width = (int)Math.Round(maxSide * viewportAspect);
        }

        // Clamps very thin viewports. For example, 10000×1 would round the height to 0, and this
        // raises it to 16.
        width = Math.Max(16, width);
        height = Math.Max(16, height);

        await Dispatcher.InvokeAsync(() =>
        {
            if (Browser?.CoreWebView2 is null)
            {
                tcs.TrySetException(new InvalidOperationException("WebView2 not ready."));
                return;
            }

            // Only the newest capture is awaited; an older one is cancelled, and a late reply
            // completes whichever is current.
            _captureTcs?.TrySetCanceled();
            _captureTcs = tcs;

            var json = JsonSerializer.Serialize(new
            {
                type = "capture",
                width,
                height
            });

            Browser.CoreWebView2.PostWebMessageAsJson(json);
        });

        // After 8000 ms by default the wait ends with a TimeoutException, but _captureTcs still
        // points at this task until the next capture replaces it.
        var timeoutTask = Task.Delay(timeoutMs);
        var doneTask = await Task.WhenAny(tcs.Task, timeoutTask);
        if (doneTask != tcs.Task)
        {
            throw new TimeoutException("Capture timed out.");
        }

        var dataUrl = await tcs.Task; // "data:image/png;base64,AAAA..."
        // Removes the "data:...;base64," prefix up to the first comma. Text with no comma is
        // decoded whole, and bad base64 makes Convert throw a FormatException.
        var comma = dataUrl.IndexOf(',');
        var base64 = comma >= 0 ? dataUrl[(comma + 1)..] : dataUrl;

        return Convert.FromBase64String(base64);
    }

    /// <summary>
    /// Navigates to the viewer page once and completes on the first NavigationCompleted, whether or
    /// not that navigation succeeded. After that, _isViewerLoaded makes every later call return
    /// immediately.
    /// </summary>
    private Task EnsureViewerLoadedAsync()
    {
        if (_isViewerLoaded)
        {
            return Task.CompletedTask;
        }

        // Reset before navigating, so load messages queue until the new page says it is ready.
        _viewerJsReady = false;
        _pendingLoadMessage = null;

        var tcs = new TaskCompletionSource();

        Browser.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
        Browser.Source = BuildViewerUri(ShareUrl);

        return tcs.Task;

        void OnNavigationCompleted(object? s, CoreWebView2NavigationCompletedEventArgs e)
        {
            Browser.CoreWebView2.NavigationCompleted -= OnNavigationCompleted;
            _isViewerLoaded = true;
            tcs.TrySetResult();
        }
    }

    /// <summary>
    /// Changes made before the page is ready are dropped here; the page only sees the ShareUrl that
    /// was in the query at navigation time.
    /// </summary>
    private async Task SendShareUrlAsync(string? shareUrl)
    {
        if (!_viewerJsReady || Browser?.CoreWebView2 is null)
        {
            return;
        }

        var msg = JsonSerializer.Serialize(new
        {
            type = "set-share-url",
            shareUrl = string.IsNullOrWhiteSpace(shareUrl) ? string.Empty : shareUrl
        });

        await Dispatcher.InvokeAsync(() => Browser.CoreWebView2?.PostWebMessageAsJson(msg));
    }

    /// <summary>
    /// For example, a shareUrl of "a b" becomes "index.html?shareUrl=a%20b" against
    /// AppAssetsOrigin, while a blank one gives plain "index.html".
    /// </summary>
    private static Uri BuildViewerUri(string shareUrl)
    {
        var query = "index.html";
        if (!string.IsNullOrWhiteSpace(shareUrl))
        {
            query += "?shareUrl=" + Uri.EscapeDataString(shareUrl);
        }

        return new Uri(new Uri(AppAssetsOrigin), query);
    }

    /// <summary>
    /// Cancels any earlier load, shows the loading state, and makes sure the page exists. It then
    /// resolves the file, maps its folder, and posts or queues a numbered "load" message. Success
    /// is only reported later, by the page's "splat-loaded" reply.
    /// </summary>
    private async Task LoadSplatAsync(Uri uri)
    {
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        ErrorText = string.Empty;
        HasError = false;
        IsLoading = true;

        try
        {
            await EnsureWebViewReadyAsync();
            await EnsureViewerLoadedAsync();

            var localPath = await ResolveLocalPathAsync(uri, token);
            // The token is only checked here and inside the resolver; once the message is posted,
            // cancelling has no effect.
            token.ThrowIfCancellationRequested();

            if (!File.Exists(localPath))
            {
                throw new FileNotFoundException("Splat file not found.", localPath);
            }

            var localFolder = Path.GetDirectoryName(localPath);

            if (string.IsNullOrWhiteSpace(localFolder))
            {
                throw new InvalidOperationException("Splat file directory is invalid.");
            }

            var fileName = Path.GetFileName(localPath);
            // Only the file name goes into the URL, escaped, because its folder is served through
            // the mapping below. For example, "my scan.ply" becomes ".../my%20scan.ply".
            var splatUrl = $"https://{SplatAssetsHost}/{Uri.EscapeDataString(fileName)}";
            // The id is published as the latest before the message is sent, so a reply can never
            // arrive ahead of its own id.
            var requestId = Interlocked.Increment(ref _loadRequestId);
            Interlocked.Exchange(ref _latestLoadRequestId, requestId);

            var msg = JsonSerializer.Serialize(new
            {
                type = "load",
                url = splatUrl,
                requestId
            });

            // Mapping and posting both run on the UI thread. If the core is gone, nothing is sent
            // and IsLoading stays true.
            await Dispatcher.InvokeAsync(() =>
            {
                if (Browser.CoreWebView2 is null)
                {
                    return;
                }

                Browser.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    SplatAssetsHost,
                    localFolder,
                    CoreWebView2HostResourceAccessKind.Allow);

                if (_viewerJsReady)
                {
                    Browser.CoreWebView2.PostWebMessageAsJson(msg);
                }
                else
                {
                    _pendingLoadMessage = msg;
                }
            });
        }
        catch (OperationCanceledException)
        {
            // A cancelled load was superseded by a newer one, so only the spinner is cleared and
            // no error is shown.
            IsLoading = false;
        }
        catch (Exception ex)
        {
            IsLoading = false;
            HasError = true;
            ErrorText = "Cannot load splat:\n" + ex.Message;
        }
    }

    private async Task<string> ResolveLocalPathAsync(Uri uri, CancellationToken cancellationToken)
    {
        // File URIs are passed to the resolver as local paths, and all other URIs as absolute
        // strings. A null or blank result becomes a FileNotFoundException, which LoadSplatAsync
        // turns into error text.
        var source = uri.IsFile ? uri.LocalPath : uri.AbsoluteUri;

        var resolved = await _fileResolver.ResolveAsync(
            source,
            MediaKind.Splats,
            cancellationToken: cancellationToken);

        if (resolved is null || string.IsNullOrWhiteSpace(resolved.LocalPath))
        {
            throw new FileNotFoundException("Splat file could not be resolved.", source);
        }

        return resolved.LocalPath;
    }
}
