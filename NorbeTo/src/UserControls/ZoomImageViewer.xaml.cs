/*
 * Shows one image in a scroll viewer, with wheel zoom that keeps the point under the mouse fixed,
 * drag panning, a fit/1:1 toggle and full-screen on double-click. Zoom is a multiplier on a fit
 * scale that makes the whole image fit the viewport, so Zoom 1 always means "fit" and the shown
 * scale is fit × Zoom. The image comes either from Source directly or through LocalPath →
 * SourceUri → an async load that writes Source and LoadedSource back on the dispatcher. Size, load
 * and source changes all request a fit on the next render frame. Until that fit has run
 * (_fitAppliedOnce), zoom changes are not forced through and wheel input only requests the fit.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using NorbeTo.Core.Utils;
using NorbeTo.Views.Windows;

namespace NorbeTo.UserControls;

public partial class ZoomImageViewer
{
    /// <summary>
    /// Set by the first-frame fit and cleared whenever the source, view or load state resets; gates
    /// wheel zoom and whether OnZoomChanged forces a re-layout.
    /// </summary>
    private bool _fitAppliedOnce;
    /// <summary>
    /// True while a Rendering handler is pending, so many size or load events in one frame collapse
    /// into a single fit.
    /// </summary>
    private bool _fitScheduled;
    /// <summary>
    /// Cancels the previous load when SourceUri changes again; replaced on each non-null URI.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    /// <summary>
    /// Incremented per non-null load; a finished load writes its bitmap only if its serial is still
    /// the latest, so a slow older load cannot overwrite a newer one.
    /// </summary>
    private int _loadSerial;

    /// <summary>
    /// Tolerance used by the overlay toggle to treat a shown scale such as 0.995 as already 1:1.
    /// </summary>
    private const double ScaleEpsilon = 0.01;

    public static readonly DependencyProperty SourceProperty =
        DependencyProperty.Register(nameof(Source), typeof(ImageSource), typeof(ZoomImageViewer),
            new PropertyMetadata(null, OnSourceChanged));

    /// <summary>
    /// Mirrors the shown image and binds two-way by default, so a bound view model gets the decoded
    /// bitmap without binding Source.
    /// </summary>
    public static readonly DependencyProperty LoadedSourceProperty =
        DependencyProperty.Register(
            nameof(LoadedSource), typeof(ImageSource), typeof(ZoomImageViewer),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    /// <summary>
    /// Setting this converts the path into SourceUri, which starts the load.
    /// </summary>
    public static readonly DependencyProperty LocalPathProperty =
        DependencyProperty.Register(nameof(LocalPath), typeof(string), typeof(ZoomImageViewer),
            new PropertyMetadata(null, OnLocalPathChanged));

    public static readonly DependencyProperty SourceUriProperty =
        DependencyProperty.Register(nameof(SourceUri), typeof(Uri), typeof(ZoomImageViewer),
            new PropertyMetadata(null, OnSourceUriChanged));

    /// <summary>
    /// Decode width for non-file URIs only; local files are decoded at full size, and a value of 0
    /// or below means full size too.
    /// </summary>
    public static readonly DependencyProperty RemoteDecodePixelWidthProperty =
        DependencyProperty.Register(nameof(RemoteDecodePixelWidth), typeof(int), typeof(ZoomImageViewer),
            new PropertyMetadata(1024));

    /// <summary>
    /// Read-only to callers; only the load code sets it through the key.
    /// </summary>
    private static readonly DependencyPropertyKey IsLoadingPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(IsLoading), typeof(bool), typeof(ZoomImageViewer),
            new PropertyMetadata(false));

    public static readonly DependencyProperty IsLoadingProperty = IsLoadingPropertyKey.DependencyProperty;

    /// <summary>
    /// Clamped to 1–20 by CoerceZoom both here and in the CLR setter.
    /// </summary>
    public static readonly DependencyProperty ZoomProperty =
        DependencyProperty.Register(
            nameof(Zoom), typeof(double), typeof(ZoomImageViewer),
            new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnZoomChanged, CoerceZoom));

    /// <summary>
    /// Shows the real scale against the image's DIP size, not the Zoom multiplier; at fit 0.5 and
    /// Zoom 2 it reads "100%".
    /// </summary>
    public static readonly DependencyProperty ZoomPercentTextProperty =
        DependencyProperty.Register(nameof(ZoomPercentText), typeof(string), typeof(ZoomImageViewer),
            new PropertyMetadata("100%"));

    /// <summary>
    /// NaN means unset; the real ScrollViewer viewport is preferred when it has a size, and these
    /// values are only the fallback in GetStableViewportSize.
    /// </summary>
    public static readonly DependencyProperty ViewportWidthProperty =
        DependencyProperty.Register(nameof(ViewportWidth), typeof(double), typeof(ZoomImageViewer),
            new FrameworkPropertyMetadata(double.NaN, OnViewportDpChanged));

    public static readonly DependencyProperty ViewportHeightProperty =
        DependencyProperty.Register(nameof(ViewportHeight), typeof(double), typeof(ZoomImageViewer),
            new FrameworkPropertyMetadata(double.NaN, OnViewportDpChanged));

    public static readonly DependencyProperty ImageResolutionTextProperty =
        DependencyProperty.Register(nameof(ImageResolutionText), typeof(string), typeof(ZoomImageViewer),
            new PropertyMetadata("— × —"));

    /// <summary>
    /// Pan state: start point and offsets are taken at mouse down, and every move scrolls relative
    /// to them rather than to the last move.
    /// </summary>
    private bool _isPanning;
    private Point _panStartPoint;
    private double _panStartHOffset;
    private double _panStartVOffset;
    private MouseButton _panButton;

    public ZoomImageViewer()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        // Any resize of the control or the image changes the fit scale, so a refit is requested
        // rather than applied at once.
        SizeChanged += (_, __) => ScheduleFirstFrameFit();
        Img.Loaded += (_, __) => { UpdateImageResolutionText(); ScheduleFirstFrameFit(); };
        Img.SizeChanged += (_, __) => { UpdateImageResolutionText(); ScheduleFirstFrameFit(); };
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Re-entering the visual tree redoes the fit, since the viewport may differ from the last
        // time.
        _fitAppliedOnce = false;
        ScheduleFirstFrameFit();
    }

    /// <summary>
    /// Returns to fit with no scroll or mouse-anchor shift, then requests a fresh fit on the next
    /// frame.
    /// </summary>
    public void ResetView()
    {
        Zoom = 1.0;
        MouseAnchorTranslate.X = 0;
        MouseAnchorTranslate.Y = 0;

        Scroller.ScrollToHorizontalOffset(0);
        Scroller.ScrollToVerticalOffset(0);

        _fitAppliedOnce = false;
        ScheduleFirstFrameFit();
    }

    private void ScheduleFirstFrameFit()
    {
        if (_fitScheduled)
            return;

        _fitScheduled = true;

        // The handler removes itself first, so it runs once; the local variable exists so the
        // lambda can refer to itself.
        EventHandler? handler = null;
        handler = (_, __) =>
        {
            CompositionTarget.Rendering -= handler!;
            _fitScheduled = false;
            // Forced, because on the first frame the viewport or image may still report sizes of 1
            // or less, which the unforced path skips.
            ApplyZoomAndCenter(force: true);
            _fitAppliedOnce = true;
            UpdateCursor();
        };

        CompositionTarget.Rendering += handler;
    }

    public ImageSource? Source
    {
        get => (ImageSource?)GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    public ImageSource? LoadedSource
    {
        get => (ImageSource?)GetValue(LoadedSourceProperty);
        set => SetValue(LoadedSourceProperty, value);
    }

    public string? LocalPath
    {
        get => (string?)GetValue(LocalPathProperty);
        set => SetValue(LocalPathProperty, value);
    }

    private static void OnLocalPathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ZoomImageViewer v) return;

        // Null or blank paths give a null URI, which clears the image through StartLoadFromUri.
        var path = e.NewValue as string;
        v.SourceUri = v.BuildSourceUri(path);
    }

    private Uri? BuildSourceUri(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;

        if (Uri.TryCreate(path, UriKind.Absolute, out var absolute) && absolute.IsAbsoluteUri)
            return absolute;

        // Any other text is treated as a relative file path and resolved against the process's
        // current directory.
        return new Uri(Path.GetFullPath(path), UriKind.Absolute);
    }

    public Uri? SourceUri
    {
        get => (Uri?)GetValue(SourceUriProperty);
        set => SetValue(SourceUriProperty, value);
    }

    public int RemoteDecodePixelWidth
    {
        get => (int)GetValue(RemoteDecodePixelWidthProperty);
        set => SetValue(RemoteDecodePixelWidthProperty, value);
    }

    public bool IsLoading
    {
        get => (bool)GetValue(IsLoadingProperty);
        private set => SetValue(IsLoadingPropertyKey, value);
    }

    private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ZoomImageViewer v) return;
        // A new image always starts at fit; the fit itself waits for the next frame so the image
        // has been measured.
        v.Zoom = 1.0;
        v._fitAppliedOnce = false;

        v.UpdateImageResolutionTextFromSource(e.NewValue as ImageSource);
        // Runs for both direct sets and loads, so LoadedSource follows Source in either case.
        v.LoadedSource = e.NewValue as ImageSource;
        v.ScheduleFirstFrameFit();
    }

    private static void OnSourceUriChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ZoomImageViewer v)
            return;

        var uri = e.NewValue as Uri;
        v.StartLoadFromUri(uri);
    }

    private async void StartLoadFromUri(Uri? uri)
    {
        // Any load still running is cancelled before the new URI is handled, including when the
        // new URI is null.
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = null;

        if (uri is null)
        {
            // A null URI keeps an existing Source when the control is off-screen or has no
            // DataContext, so a Source set directly is not wiped during teardown; IsLoading is
            // still cleared because the cancelled load will not clear it.
            if ((PresentationSource.FromVisual(this) is null || DataContext is null) && Source is not null)
            {
                await Dispatcher.InvokeAsync(() => IsLoading = false, DispatcherPriority.Background);

                return;
            }

            // ContextIdle runs after bindings and layout settle, so a null URI does not blank the
            // image before other pending updates.
            await Dispatcher.InvokeAsync(() =>
            {
                Source = null;
                LoadedSource = null;
                ImageResolutionText = "— × —";
                IsLoading = false;
            }, DispatcherPriority.ContextIdle);

            return;
        }

        _loadCts = new CancellationTokenSource();
        var ct = _loadCts.Token;
        var serial = Interlocked.Increment(ref _loadSerial);

        // LoadedSource is cleared while loading, so consumers see no stale bitmap; Source stays
        // and the old image remains visible until the new one arrives.
        await Dispatcher.InvokeAsync(() =>
        {
            LoadedSource = null;
            IsLoading = true;
        }, DispatcherPriority.Background);

        try
        {
            // Example: a remote URI with RemoteDecodePixelWidth 1024 decodes at width 1024; at −5
            // or 0 the width becomes null and the image is decoded at full size.
            int? decodeW = uri.IsFile ? null : Math.Max(0, RemoteDecodePixelWidth);
            if (decodeW == 0)
                decodeW = null;

            var bmp = await Task.Run(async () => await ImageProcessing.LoadBitmapFromUriAsync(uri, decodePixelWidth: decodeW, ct: ct).ConfigureAwait(false));

            // Checked after the await because another URI may have arrived while the decode ran on
            // the pool thread.
            if (ct.IsCancellationRequested || serial != _loadSerial)
                return;

            await Dispatcher.InvokeAsync(() =>
            {
                // Checked again on the UI thread, since a newer load can start between the check
                // above and this callback running.
                if (serial != _loadSerial)
                    return;

                Source = bmp;
                LoadedSource = bmp;
            }, DispatcherPriority.Background);
        }
        finally
        {
            // A cancelled or superseded load leaves IsLoading alone, because the newer load or the
            // null-URI path now owns that flag.
            if (!ct.IsCancellationRequested && serial == _loadSerial)
                await Dispatcher.InvokeAsync(() => IsLoading = false, DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Used when Source changes; non-bitmap sources or zero sizes show the placeholder text.
    /// </summary>
    private void UpdateImageResolutionTextFromSource(ImageSource? src)
    {
        if (src is BitmapSource bmp)
        {
            var w = bmp.PixelWidth;
            var h = bmp.PixelHeight;
            ImageResolutionText = (w > 0 && h > 0) ? $"{w} × {h}" : "— × —";
            return;
        }

        ImageResolutionText = "— × —";
    }

    public double Zoom
    {
        get => (double)GetValue(ZoomProperty);
        set => SetValue(ZoomProperty, CoerceZoom(value));
    }

    private static void OnZoomChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ZoomImageViewer v)
            return;

        v.ApplyZoomAndCenter(force: v._fitAppliedOnce);
        v.UpdateCursor();
    }

    /// <summary>
    /// Coercion callback for the dependency property, so values set by bindings are clamped the
    /// same way as the CLR setter.
    /// </summary>
    private static object? CoerceZoom(DependencyObject d, object? baseValue) =>
        CoerceZoom((double)baseValue!);

    private static double CoerceZoom(double value)
    {
        // NaN or infinite values become fit rather than being clamped.
        if (double.IsNaN(value) || double.IsInfinity(value))
            return 1.0;

        // Below 1 would be smaller than fit, so fit is the lower limit; e.g. 0.77 → 1.0 and 25 →
        // 20.
        return Math.Min(Math.Max(1.0, value), 20.0);
    }

    public string ZoomPercentText
    {
        get => (string)GetValue(ZoomPercentTextProperty);
        set => SetValue(ZoomPercentTextProperty, value);
    }

    public double ViewportWidth
    {
        get => (double)GetValue(ViewportWidthProperty);
        set => SetValue(ViewportWidthProperty, value);
    }

    public double ViewportHeight
    {
        get => (double)GetValue(ViewportHeightProperty);
        set => SetValue(ViewportHeightProperty, value);
    }

    public string ImageResolutionText
    {
        get => (string)GetValue(ImageResolutionTextProperty);
        set => SetValue(ImageResolutionTextProperty, value);
    }

    private static void OnViewportDpChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ZoomImageViewer v)
            v.ScheduleFirstFrameFit();
    }

    /// <summary>
    /// Reads Img.Source directly and does not check for zero sizes, unlike
    /// UpdateImageResolutionTextFromSource.
    /// </summary>
    private void UpdateImageResolutionText()
    {
        if (Img?.Source is BitmapSource bmp)
        {
            ImageResolutionText = $"{bmp.PixelWidth} × {bmp.PixelHeight}";
            return;
        }

        ImageResolutionText = "— × —";
    }

    private void ApplyZoomAndCenter(bool force = false)
    {
        if (Img == null || Source == null)
            return;

        GetStableViewportSize(out var vw, out var vh);
        GetImageDipSize(out var imgW, out var imgH);

        // Without force, sizes of 1 or less mean layout is not ready, and applying a scale then
        // would store a wrong fit.
        if (!force)
        {
            if (vw <= 1 || vh <= 1 || imgW <= 1 || imgH <= 1)
                return;
        }

        // Example: viewport 800×600, image 1600×900 DIP: fit = min(0.5, 0.667) = 0.5; Zoom 2 gives
        // scale 1.0 and "100%".
        var fitScale = GetFitScale(vw, vh, imgW, imgH);
        var scale = fitScale * Zoom;

        Img.LayoutTransform = new ScaleTransform(scale, scale);
        ZoomPercentText = $"{Math.Round(scale * 100.0)}%";
        CenterIfSmaller(vw, vh, imgW, imgH, scale);
    }

    private void CenterIfSmaller(double vw, double vh, double imgW, double imgH, double scale)
    {
        var scaledW = imgW * scale;
        var scaledH = imgH * scale;

        // Smaller than the viewport along an axis means centered; otherwise top/left alignment, so
        // scroll offset 0 is the image edge.
        Img.HorizontalAlignment = scaledW < vw ? HorizontalAlignment.Center : HorizontalAlignment.Left;
        Img.VerticalAlignment = scaledH < vh ? VerticalAlignment.Center : VerticalAlignment.Top;

        // Any mouse-anchor shift from an earlier wheel step is dropped; the wheel handler sets it
        // again after this runs.
        MouseAnchorTranslate.X = 0;
        MouseAnchorTranslate.Y = 0;
    }

    private void Scroller_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (Img == null || Scroller == null || Source == null)
            return;

        // Before the first fit, the scale is unknown, so the wheel only requests the fit and is
        // swallowed.
        if (!_fitAppliedOnce)
        {
            ScheduleFirstFrameFit();
            e.Handled = true;
            return;
        }

        // The position in Img's own coordinates does not change with its LayoutTransform, so
        // reading it before Zoom changes still gives the image point to keep under the mouse.
        var posOnImage = e.GetPosition(Img);
        var posOnViewport = e.GetPosition(Scroller);

        // Each notch multiplies Zoom by 1.3 or divides it; from 1: 1.3, 1.69, 2.197 and so on.
        var factor = e.Delta > 0 ? 1.30 : 1.0 / 1.30;
        var oldZoom = Zoom;
        var newZoom = CoerceZoom(oldZoom * factor);

        // Zooming out at fit gives 1/1.3 → coerced to 1, equal to the old value, so nothing
        // changes and the event ends here.
        if (newZoom == oldZoom && e.Delta < 0)
        {
            e.Handled = true;
            return;
        }

        Zoom = newZoom;

        // Back at fit, the image fits the viewport, so scrolling is reset and no anchoring is
        // needed.
        if (newZoom == 1.0)
        {
            Scroller.ScrollToHorizontalOffset(0);
            Scroller.ScrollToVerticalOffset(0);
            e.Handled = true;
            return;
        }

        GetStableViewportSize(out var vw, out var vh);
        GetImageDipSize(out var imgW, out var imgH);

        var fitScale = GetFitScale(vw, vh, imgW, imgH);
        var scale = fitScale * Zoom;

        var scaledW = imgW * scale;
        var scaledH = imgH * scale;

        double newHOffset, newHTranslate;
        double newVOffset, newVTranslate;

        // Both axes use the same rule, each with its own viewport and scaled size.
        newHOffset = GetMouseAnchoredOffset(
            posOnImage.X,
            posOnViewport.X,
            scale,
            scaledW,
            vw,
            out newHTranslate);

        newVOffset = GetMouseAnchoredOffset(
            posOnImage.Y,
            posOnViewport.Y,
            scale,
            scaledH,
            vh,
            out newVTranslate);

        MouseAnchorTranslate.X = newHTranslate;
        MouseAnchorTranslate.Y = newVTranslate;

        Scroller.ScrollToHorizontalOffset(newHOffset);
        Scroller.ScrollToVerticalOffset(newVOffset);

        e.Handled = true;
    }

    /// <summary>
    /// Gives the scroll offset that keeps the image point under the mouse; the part that scrolling
    /// cannot supply (beyond 0 or the maximum) is returned in translate.
    /// </summary>
    private static double GetMouseAnchoredOffset(
        double pointInImage,
        double pointInViewport,
        double scale,
        double scaledImageSize,
        double viewportSize,
        out double translate)
    {
        // The image edge's position in the viewport that puts the point under the mouse; negative
        // means the image must be scrolled by that amount.
        var idealOffset = pointInViewport - (pointInImage * scale);
        var idealTranslate = Math.Max(0, (viewportSize - scaledImageSize) / 2.0);
        var maxOffset = Math.Max(0, scaledImageSize - viewportSize);

        // Example: point 300 at scale 2 (600) under mouse at 200: ideal −400, maxOffset for 1600
        // in 800 is 800, so offset = 400 and translate = −400 − 0 + 400 = 0.
        var offset = Math.Max(0, Math.Min(-idealOffset, maxOffset));
        // Non-zero only when the clamp cut the offset; e.g. point 100 at scale 2 under mouse at
        // 700 gives ideal 500, offset 0 and translate 500.
        translate = (idealOffset - idealTranslate) + offset;
        return offset;
    }

    private bool CanPan()
    {
        if (Scroller == null)
            return false;

        // The 0.5 margin ignores rounding left over when the image just fits.
        return Scroller.ExtentWidth - Scroller.ViewportWidth > 0.5 ||
               Scroller.ExtentHeight - Scroller.ViewportHeight > 0.5;
    }

    private void UpdateCursor()
    {
        if (Scroller == null)
            return;

        if (_isPanning)
        {
            Scroller.Cursor = Cursors.SizeAll;
            return;
        }

        Scroller.Cursor = CanPan() ? Cursors.Hand : Cursors.Arrow;
    }

    private void Scroller_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A left double-click closes the window if this viewer sits in a FullScreenImageWindow and
        // opens one otherwise; it needs a Source in both cases.
        if (e.ClickCount == 2 && Source != null)
        {
            if (Window.GetWindow(this) is FullScreenImageWindow fi)
            {
                fi.Close();
                e.Handled = true;
                return;
            }

            OpenFullscreen();
            e.Handled = true;
            return;
        }

        // A single left press starts a pan only when the image overflows the viewport.
        if (Scroller == null || !CanPan())
            return;

        BeginPan(e.GetPosition(Scroller), MouseButton.Left);
        e.Handled = true;
    }

    /// <summary>
    /// Middle-button panning works the same way as left, through the general mouse-down event.
    /// </summary>
    private void Scroller_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Middle)
            return;

        if (Scroller == null || !CanPan())
            return;

        BeginPan(e.GetPosition(Scroller), MouseButton.Middle);
        e.Handled = true;
    }

    private void BeginPan(Point startPoint, MouseButton button)
    {
        _isPanning = true;
        _panButton = button;
        _panStartPoint = startPoint;
        _panStartHOffset = Scroller!.HorizontalOffset;
        _panStartVOffset = Scroller!.VerticalOffset;

        // Capture keeps move and up events coming while the mouse is outside the scroller.
        Scroller!.CaptureMouse();
        UpdateCursor();
    }

    private void Scroller_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isPanning || Scroller == null)
            return;

        // A release can be missed (for instance outside the window), so each move checks the
        // button and ends the pan if it is up.
        var buttonStillDown =
            (_panButton == MouseButton.Left && e.LeftButton == MouseButtonState.Pressed) ||
            (_panButton == MouseButton.Middle && e.MiddleButton == MouseButtonState.Pressed);

        if (!buttonStillDown)
        {
            EndPan();
            e.Handled = true;
            return;
        }

        var current = e.GetPosition(Scroller);
        var deltaX = current.X - _panStartPoint.X;
        var deltaY = current.Y - _panStartPoint.Y;

        // Dragging right by 50 moves the offset 50 left from where the pan began; only 0 is
        // clamped here, and the ScrollViewer limits the top end.
        Scroller.ScrollToHorizontalOffset(Math.Max(0, _panStartHOffset - deltaX));
        Scroller.ScrollToVerticalOffset(Math.Max(0, _panStartVOffset - deltaY));
        e.Handled = true;
    }

    private void Scroller_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isPanning || Scroller == null || _panButton != MouseButton.Left)
            return;

        EndPan();
        e.Handled = true;
    }

    private void Scroller_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isPanning || Scroller == null || _panButton != MouseButton.Middle)
            return;

        // Another button's release during a middle-button pan does not end it.
        if (e.ChangedButton != MouseButton.Middle)
            return;

        EndPan();
        e.Handled = true;
    }

    private void Scroller_MouseLeave(object sender, MouseEventArgs e)
    {
        if (!_isPanning || Scroller == null)
            return;

        var buttonStillDown =
            (_panButton == MouseButton.Left && e.LeftButton == MouseButtonState.Pressed) ||
            (_panButton == MouseButton.Middle && e.MiddleButton == MouseButtonState.Pressed);

        // Leaving while the button is held keeps the pan going, since capture still delivers
        // moves.
        if (buttonStillDown)
            return;

        EndPan();
    }

    private void EndPan()
    {
        _isPanning = false;
        Scroller!.ReleaseMouseCapture();
        UpdateCursor();
    }

    private void GetStableViewportSize(out double vw, out double vh)
    {
        if (Scroller != null)
        {
            // The scroller's real viewport is used once layout has given it a size.
            var realVw = Scroller.ViewportWidth;
            var realVh = Scroller.ViewportHeight;

            if (realVw > 0 && realVh > 0)
            {
                vw = realVw;
                vh = realVh;
                return;
            }
        }

        // Fallback order is ViewportWidth/Height when set and positive, then the scroller's or
        // control's ActualWidth/Height.
        var hasVw = !double.IsNaN(ViewportWidth) && ViewportWidth > 0;
        var hasVh = !double.IsNaN(ViewportHeight) && ViewportHeight > 0;

        vw = hasVw ? ViewportWidth : (Scroller?.ActualWidth ?? ActualWidth);
        vh = hasVh ? ViewportHeight : (Scroller?.ActualHeight ?? ActualHeight);

        // A minimum of 1 keeps the fit division finite; callers treat 1 as "not measured yet".
        vw = Math.Max(1, vw);
        vh = Math.Max(1, vh);
    }

    private static double GetFitScale(double vw, double vh, double imgW, double imgH)
    {
        if (imgW <= 0 || imgH <= 0)
            return 1.0;

        // The smaller ratio fits the whole image; it is above 1 for small images, e.g. 400×300 in
        // 800×600 gives fit 2, so fit scales them up.
        var scaleX = vw / imgW;
        var scaleY = vh / imgH;
        var fitScale = Math.Min(scaleX, scaleY);

        if (double.IsNaN(fitScale) || double.IsInfinity(fitScale) || fitScale <= 0)
            fitScale = 1.0;

        return fitScale;
    }

    private void GetImageDipSize(out double w, out double h)
    {
        w = h = 0;

        if (Img?.Source is BitmapSource bmp)
        {
            // A DPI of 0 from some decoders is taken as 96 so the division stays valid.
            var dpiX = bmp.DpiX > 0 ? bmp.DpiX : 96.0;
            var dpiY = bmp.DpiY > 0 ? bmp.DpiY : 96.0;

            // Example: 3000 pixels at 300 DPI are 960 DIP; at 96 DPI DIP equals pixels.
            w = bmp.PixelWidth * 96.0 / dpiX;
            h = bmp.PixelHeight * 96.0 / dpiY;
            return;
        }

        // Non-bitmap sources such as drawings report their size in DIP already.
        w = Img?.Source?.Width ?? 0;
        h = Img?.Source?.Height ?? 0;
    }

    private static bool Nearly(double a, double b, double eps = ScaleEpsilon) => Math.Abs(a - b) <= eps;

    /// <summary>
    /// Toggles between fit and 1:1 pixels (scale 1.0), keeping the view centered.
    /// </summary>
    private void ZoomOverlay_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (Img == null || Scroller == null || Source == null)
            return;

        GetStableViewportSize(out var vw, out var vh);
        GetImageDipSize(out var imgW, out var imgH);

        if (vw <= 1 || vh <= 1 || imgW <= 1 || imgH <= 1)
            return;

        var fitScale = GetFitScale(vw, vh, imgW, imgH);
        var currentScale = fitScale * Zoom;

        // Already at 1:1, so this returns to fit.
        if (Nearly(currentScale, 1.0, ScaleEpsilon))
        {
            Zoom = 1.0;
            // Called directly because setting Zoom to a value it already has raises no change
            // callback.
            ApplyZoomAndCenter(force: true);

            // Layout is updated so extent and viewport reflect fit before centering; at fit the
            // centered offsets are usually about 0.
            Scroller.UpdateLayout();

            var centeredH = Math.Max(0, (Scroller.ExtentWidth - Scroller.ViewportWidth) / 2.0);
            var centeredV = Math.Max(0, (Scroller.ExtentHeight - Scroller.ViewportHeight) / 2.0);

            Scroller.ScrollToHorizontalOffset(centeredH);
            Scroller.ScrollToVerticalOffset(centeredV);

            e.Handled = true;
            return;
        }

        // The viewport center in unscaled image DIPs, so the same image point can be centered
        // after the scale changes.
        var oldCenterX = (Scroller.HorizontalOffset + Scroller.ViewportWidth / 2.0) / currentScale;
        var oldCenterY = (Scroller.VerticalOffset + Scroller.ViewportHeight / 2.0) / currentScale;

        // Zoom 1/fit gives scale 1, e.g. fit 0.5 → Zoom 2; for small images (fit 2) 1/fit = 0.5 is
        // coerced to 1, so the view stays at fit.
        var newZoom = CoerceZoom(1.0 / fitScale);
        Zoom = newZoom;
        // Layout is updated first so the centering and the clamp use the viewport and extent of
        // the new scale.
        Scroller.UpdateLayout();

        var newScale = fitScale * Zoom;

        // Example: center 500 DIP at new scale 1 in an 800-wide viewport gives offset 500 − 400 =
        // 100.
        var newOffsetX = oldCenterX * newScale - Scroller.ViewportWidth / 2.0;
        var newOffsetY = oldCenterY * newScale - Scroller.ViewportHeight / 2.0;

        newOffsetX = Math.Max(0, Math.Min(newOffsetX, Scroller.ExtentWidth - Scroller.ViewportWidth));
        newOffsetY = Math.Max(0, Math.Min(newOffsetY, Scroller.ExtentHeight - Scroller.ViewportHeight));

        Scroller.ScrollToHorizontalOffset(newOffsetX);
        Scroller.ScrollToVerticalOffset(newOffsetY);

        e.Handled = true;
    }

    private void OpenFullscreen()
    {
        // Full screen is opened only for images loaded through a URI; a Source set directly has no
        // path to pass.
        var path = SourceUri;
        if (path == null)
            return;

        // The owner keeps the window tied to this one, and CenterOwner places it over it; the
        // absolute URI string is passed as LocalPath, where it parses back unchanged.
        var win = new FullScreenImageWindow
        {
            Owner = Window.GetWindow(this),
            LocalPath = path.IsAbsoluteUri ? path.AbsoluteUri : path.ToString(),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Topmost = true
        };

        win.Show();
    }
}
