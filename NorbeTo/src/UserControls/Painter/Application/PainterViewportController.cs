/*
 * Drives zoom, scrolling and layer sizing for a WPF painting viewport. The effective scale is a
 * fit scale times a user zoom, both held in the shared PainterSession. The fit scale is the
 * largest scale at which the whole bitmap fits the viewport. UpdateScale pushes the effective
 * scale into the ScaleTransform, the checkerboard brush and the host sizes. Wheel zoom and the
 * actual-size toggle change ViewZoom, call the caller's updateScale, force a layout pass and then
 * scroll so that an anchor image point stays under the pointer or the viewport centre.
 * Middle-button panning stores a start point and offsets in the session, and the pan lasts until
 * release or leave.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace NorbeTo.UserControls.Painter.Application;

internal sealed class PainterViewportController
{
    /// <summary>
    /// Shared with the caller. It holds FitViewScale, ViewZoom and the middle-pan state that these
    /// handlers read and write across events.
    /// </summary>
    private PainterSession _session;
    /// <summary>
    /// Each wheel notch multiplies or divides ViewZoom by this step, so two notches in go from 1 to
    /// 1.3 to 1.69.
    /// </summary>
    private const double ZoomStep = 1.3;
    /// <summary>
    /// ViewZoom is relative to the fit scale, so a minimum of 1 means zooming out never shrinks the
    /// image below fit-to-viewport size.
    /// </summary>
    private const double MinViewZoom = 1;
    private const double MaxViewZoom = 20;
    /// <summary>
    /// An effective scale within this distance of 1 counts as actual size for the toggle.
    /// </summary>
    private const double ScaleEpsilon = 0.01;

    public PainterViewportController(PainterSession session)
    {
        _session = session;
    }

    /// <summary>
    /// Screen units per bitmap pixel. A fit of 0.5 and a zoom of 2 give 1.0, which is actual size.
    /// </summary>
    public double EffectiveViewScale => _session.FitViewScale * _session.ViewZoom;

    public void ScheduleScaleUpdate(Dispatcher dispatcher, Action updateScale)
    {
        // 延后到下一轮 Dispatcher 执行，等 ScrollViewer 和 Border 的 Layout 稳定后再量视口。
        dispatcher.BeginInvoke(updateScale, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Recomputes the fit scale from the current viewport on every call, so a resized window
    /// changes the effective scale even when ViewZoom stays the same.
    /// </summary>
    public void UpdateScale(
        ScrollViewer scroller,
        FrameworkElement previewHost,
        FrameworkElement painterContentHost,
        FrameworkElement canvasScaleHost,
        ScaleTransform scaleTransform,
        ResourceDictionary resources,
        bool hasPainterSurface,
        double painterPixelWidth,
        double painterPixelHeight,
        Action<string> setZoomPercentText,
        Action<double> setInheritedViewScale,
        Action refreshCursor)
    {
        // With no surface the transform is reset to identity, the canvas host collapses to zero
        // size and the label shows 100%.
        if (!hasPainterSurface)
        {
            setInheritedViewScale(1);
            scaleTransform.ScaleX = 1;
            scaleTransform.ScaleY = 1;
            canvasScaleHost.Width = 0;
            canvasScaleHost.Height = 0;
            setZoomPercentText("100%");
            return;
        }

        // Example: an 800x600 viewport and a 1600x900 bitmap give scaleX 0.5 and scaleY 0.667, so
        // the fit is 0.5 and the whole image is visible.
        GetStableViewportSize(scroller, previewHost, out var viewportWidth, out var viewportHeight);
        var scaleX = viewportWidth / painterPixelWidth;
        var scaleY = viewportHeight / painterPixelHeight;
        _session.FitViewScale = Math.Min(scaleX, scaleY);
        // A zero bitmap width or height divides a viewport of at least 1 by zero and gives
        // infinity. That case and any non-positive result fall back to a fit of 1.
        if (double.IsNaN(_session.FitViewScale) || double.IsInfinity(_session.FitViewScale) || _session.FitViewScale <= 0)
        {
            _session.FitViewScale = 1;
        }

        var scale = EffectiveViewScale;
        scaleTransform.ScaleX = scale;
        scaleTransform.ScaleY = scale;

        // 棋盘格是静态背景，但随缩放更新 Viewport 可保证其格子像素密度与当前视图一致。
        UpdateWorkspaceCheckerScale(resources, scale);
        // 先把画布按像素尺寸乘以缩放得到真实屏幕尺寸；随后的外层容器再取视口与该尺寸的较大值。
        var displayWidth = painterPixelWidth * scale;
        var displayHeight = painterPixelHeight * scale;
        canvasScaleHost.Width = displayWidth;
        canvasScaleHost.Height = displayHeight;
        // The content host is never smaller than the viewport. When the image is smaller, the
        // spare space is what the wheel and toggle handlers count as compX and compY, half the
        // difference on each side.
        painterContentHost.Width = Math.Max(viewportWidth, displayWidth);
        painterContentHost.Height = Math.Max(viewportHeight, displayHeight);

        // The percent text is rounded, so a scale of 0.4567 shows as 46%. The cursor is refreshed
        // last, once the scale is final.
        setInheritedViewScale(scale);
        setZoomPercentText($"{Math.Round(scale * 100)}%");
        refreshCursor();
    }

    /// <summary>
    /// updateScale runs before scrolling so the extent has already shrunk back to fit size when the
    /// offsets are set to the origin.
    /// </summary>
    public void ResetZoom(ScrollViewer scroller, Action updateScale)
    {
        _session.ViewZoom = 1;
        updateScale();
        scroller.ScrollToHorizontalOffset(0);
        scroller.ScrollToVerticalOffset(0);
    }

    /// <summary>
    /// Sizes every drawing layer to the bitmap's pixel size, or to zero when there is no surface.
    /// The layers are then scaled together by the outer transform.
    /// </summary>
    public void ApplyPainterSurfaceSize(PainterSurfaceSizeContext context)
    {
        var width = context.HasPainterSurface ? context.PainterBitmapWidth : 0;
        var height = context.HasPainterSurface ? context.PainterBitmapHeight : 0;
        // A null geometry removes any clip when there is no surface.
        var geometry = context.HasPainterSurface
            ? new RectangleGeometry(new Rect(0, 0, width, height))
            : null;

        if (context.Ink != null)
        {
            context.Ink.Width = width;
            context.Ink.Height = height;
            context.Ink.Clip = geometry;
        }

        if (context.SoftBrushLayer != null)
        {
            if (context.HasPainterSurface)
            {
                // The caller's delegate rebuilds the soft brush layer's pixel surface at the new
                // size and DPI instead of this method sizing the Image directly.
                context.InitializeLayerPixelsSurface(width, height, context.PainterDpiX, context.PainterDpiY);
            }
            else
            {
                context.SoftBrushLayer.Source = null;
                context.SoftBrushLayer.Width = 0;
                context.SoftBrushLayer.Height = 0;
            }
        }
        // Only the image canvas gets the bitmap clip. The other canvases have their clip cleared
        // by passing null.
        SetCanvasSize(context.ImageCanvas, width, height, geometry);
        SetCanvasSize(context.DrawingLayersCanvas, width, height, null);
        SetCanvasSize(context.AnnotationCanvas, width, height, null);
        SetCanvasSize(context.SoftBrushPreviewCanvas, width, height, null);
        SetCanvasSize(context.MarqueCanvas, width, height, null);
        SetCanvasSize(context.SnapGuideCanvas, width, height, null);
    }

    public void HideSnapGuides(SnapGuideContext context)
    {
        if (context.VerticalSnapGuide != null)
        {
            context.VerticalSnapGuide.Visibility = Visibility.Collapsed;
        }

        if (context.HorizontalSnapGuide != null)
        {
            context.HorizontalSnapGuide.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Coordinates are bitmap pixels, so the guide runs the full bitmap height at x whatever the
    /// zoom.
    /// </summary>
    public void ShowVerticalSnapGuide(double x, SnapGuideContext context)
    {
        if (context.VerticalSnapGuide == null)
        {
            return;
        }

        context.VerticalSnapGuide.X1 = x;
        context.VerticalSnapGuide.X2 = x;
        context.VerticalSnapGuide.Y1 = 0;
        context.VerticalSnapGuide.Y2 = context.PainterPixelHeight;
        context.VerticalSnapGuide.Visibility = Visibility.Visible;
    }

    public void ShowHorizontalSnapGuide(double y, SnapGuideContext context)
    {
        if (context.HorizontalSnapGuide == null)
        {
            return;
        }

        context.HorizontalSnapGuide.X1 = 0;
        context.HorizontalSnapGuide.X2 = context.PainterPixelWidth;
        context.HorizontalSnapGuide.Y1 = y;
        context.HorizontalSnapGuide.Y2 = y;
        context.HorizontalSnapGuide.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Zooms by one step per wheel event and then scrolls so the image pixel under the pointer
    /// stays under the pointer.
    /// </summary>
    public void HandleMouseWheel(
        ScrollViewer scroller,
        FrameworkElement previewHost,
        FrameworkElement canvasHost,
        bool hasPainterSurface,
        double painterPixelWidth,
        double painterPixelHeight,
        MouseWheelEventArgs e,
        Action updateScale)
    {
        if (!hasPainterSurface)
        {
            return;
        }

        // 以鼠标下的图像点作为缩放锚点，避免滚轮缩放始终向绘图区域中心聚拢。
        var imagePoint = e.GetPosition(canvasHost);
        var pointerInViewport = e.GetPosition(scroller);

        var oldZoom = _session.ViewZoom;
        var factor = e.Delta > 0 ? ZoomStep : 1 / ZoomStep;
        var newZoom = CoerceViewZoom(oldZoom * factor);
        // At the 1 or 20 limit the zoom does not change. The event is still marked handled so
        // nothing else acts on this wheel turn.
        if (Math.Abs(newZoom - oldZoom) < 0.0001)
        {
            e.Handled = true;
            return;
        }

        _session.ViewZoom = newZoom;
        updateScale();
        // 先刷新布局，让 ScrollViewer 的扩展尺寸和视口尺寸得到与新缩放一致的值。
        scroller.UpdateLayout();

        // 锚点不能只依赖旧滚动比例；边界补偿会改变显示尺寸，因此要按新尺寸重算补偿差值。
        GetStableViewportSize(scroller, previewHost, out var viewportWidth, out var viewportHeight);
        var scale = EffectiveViewScale;
        var displayWidth = painterPixelWidth * scale;
        var displayHeight = painterPixelHeight * scale;
        // The image is narrower than the viewport only near fit size. Then half the spare width
        // sits left of the image, and that half is added to the offset.
        var compX = Math.Max(0, (viewportWidth - displayWidth) / 2);
        var compY = Math.Max(0, (viewportHeight - displayHeight) / 2);
        // Example: scale 2, image x 300, pointer x 200 and compX 0. Pixel 300 lands at 600 in the
        // content, and an offset of 400 puts it at 200 on screen.
        var targetOffsetX = compX + imagePoint.X * scale - pointerInViewport.X;
        var targetOffsetY = compY + imagePoint.Y * scale - pointerInViewport.Y;

        // The offset is clamped to the range from 0 to the scrollable distance, so anchors near
        // the edges scroll as far as the content allows.
        targetOffsetX = Math.Max(0, Math.Min(targetOffsetX, scroller.ExtentWidth - scroller.ViewportWidth));
        targetOffsetY = Math.Max(0, Math.Min(targetOffsetY, scroller.ExtentHeight - scroller.ViewportHeight));
        scroller.ScrollToHorizontalOffset(targetOffsetX);
        scroller.ScrollToVerticalOffset(targetOffsetY);
        e.Handled = true;
    }

    public void HandleMouseDown(ScrollViewer scroller, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Middle)
        {
            BeginMiddlePan(scroller, e);
        }
    }

    public void HandleMouseMove(ScrollViewer scroller, MouseEventArgs e)
    {
        // Moves are ignored unless a pan was started by BeginMiddlePan.
        if (!_session.IsMiddlePanning)
        {
            return;
        }

        // A move with the middle button no longer held ends the pan, covering a release this
        // handler never saw.
        if (e.MiddleButton != MouseButtonState.Pressed)
        {
            EndMiddlePan(scroller);
            e.Handled = true;
            return;
        }

        var point = e.GetPosition(scroller);
        // The delta is measured from the pan's start point, not from the previous move, so the
        // offsets do not drift. Dragging 50 units right from a start offset of 400 scrolls to 350.
        var deltaX = point.X - _session.MiddlePanStartPoint.X;
        var deltaY = point.Y - _session.MiddlePanStartPoint.Y;
        scroller.ScrollToHorizontalOffset(Math.Max(0, _session.MiddlePanStartHorizontalOffset - deltaX));
        scroller.ScrollToVerticalOffset(Math.Max(0, _session.MiddlePanStartVerticalOffset - deltaY));
        e.Handled = true;
    }

    public void HandleMouseUp(ScrollViewer scroller, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Middle)
        {
            return;
        }

        EndMiddlePan(scroller);
        e.Handled = true;
    }

    /// <summary>
    /// While the middle button is held the mouse is captured, so leaving the scroller keeps the pan
    /// going.
    /// </summary>
    public void HandleMouseLeave(ScrollViewer scroller, MouseEventArgs e)
    {
        if (e.MiddleButton == MouseButtonState.Pressed)
        {
            return;
        }

        EndMiddlePan(scroller);
    }

    /// <summary>
    /// Switches between 1:1 and fit. If the view is already at actual size, it resets to fit.
    /// Otherwise it zooms to one screen unit per pixel while keeping the viewport centre's image
    /// point centred.
    /// </summary>
    public void ToggleActualSize(
        ScrollViewer scroller,
        FrameworkElement previewHost,
        bool hasPainterSurface,
        double painterPixelWidth,
        double painterPixelHeight,
        MouseButtonEventArgs e,
        Action updateScale,
        Action resetZoom)
    {
        if (!hasPainterSurface)
        {
            return;
        }

        // This refreshes FitViewScale against the current viewport before the scale is compared
        // with 1 or inverted.
        updateScale();

        if (Nearly(EffectiveViewScale, 1, ScaleEpsilon))
        {
            resetZoom();
            e.Handled = true;
            return;
        }

        var oldScale = EffectiveViewScale;
        // The viewport centre, in content coordinates of the current scroll position.
        var center = new Point(
            scroller.HorizontalOffset + scroller.ViewportWidth / 2,
            scroller.VerticalOffset + scroller.ViewportHeight / 2);

        GetStableViewportSize(scroller, previewHost, out var viewportWidth, out var viewportHeight);
        var displayWidth = painterPixelWidth * oldScale;
        var displayHeight = painterPixelHeight * oldScale;
        var compX = Math.Max(0, (viewportWidth - displayWidth) / 2);
        var compY = Math.Max(0, (viewportHeight - displayHeight) / 2);
        // The centre is converted to bitmap pixels. A centre of 500, compX 100 and scale 0.5 give
        // image x 800.
        var imageCenter = new Point(
            (center.X - compX) / oldScale,
            (center.Y - compY) / oldScale);

        // ViewZoom becomes 1 over the fit so the product is 1. For example, a fit of 0.25 gives a
        // zoom of 4. A fit above 1 clamps the zoom to 1, and a fit below 0.05 caps it at 20, so in
        // those cases the result is not exactly 1:1.
        _session.ViewZoom = CoerceViewZoom(1 / _session.FitViewScale);
        updateScale();
        // 实际大小切换以视口中心对应的图像点为锚点，让当前查看区域尽量保持不变。
        scroller.UpdateLayout();

        var scale = EffectiveViewScale;
        var scaledWidth = painterPixelWidth * scale;
        var scaledHeight = painterPixelHeight * scale;
        var nextCompX = Math.Max(0, (scroller.ViewportWidth - scaledWidth) / 2);
        var nextCompY = Math.Max(0, (scroller.ViewportHeight - scaledHeight) / 2);
        // The target offset puts imageCenter at the middle of the viewport under the new scale,
        // after adding any new centring space.
        var targetOffsetX = nextCompX + imageCenter.X * scale - scroller.ViewportWidth / 2;
        var targetOffsetY = nextCompY + imageCenter.Y * scale - scroller.ViewportHeight / 2;

        targetOffsetX = Math.Max(0, Math.Min(targetOffsetX, scroller.ExtentWidth - scroller.ViewportWidth));
        targetOffsetY = Math.Max(0, Math.Min(targetOffsetY, scroller.ExtentHeight - scroller.ViewportHeight));
        scroller.ScrollToHorizontalOffset(targetOffsetX);
        scroller.ScrollToVerticalOffset(targetOffsetY);
        e.Handled = true;
    }

    /// <summary>
    /// 刷新棋盘格笔刷的 Viewport 密度，并避免在画布尚未建立时除以零或写入无限值。
    /// </summary>
    private static void UpdateWorkspaceCheckerScale(ResourceDictionary resources, double scale)
    {
        if (scale <= 0 || double.IsNaN(scale) || double.IsInfinity(scale))
        {
            scale = 1;
        }

        // If the resource is missing or is not a DrawingBrush, the method returns without changing
        // anything.
        if (resources["WorkspaceCheckerBrush"] is not DrawingBrush brush)
        {
            return;
        }

        // The 24-unit tile is divided by the scale, so after scaling it measures 24 units again.
        // At scale 2 the tile is 12.
        brush.Viewport = new Rect(0, 0, 24d / scale, 24d / scale);
    }

    private static void SetCanvasSize(Canvas canvas, double width, double height, Geometry clip)
    {
        // Null canvases are skipped, so callers can pass layers that do not exist.
        if (canvas == null)
        {
            return;
        }

        canvas.Width = width;
        canvas.Height = height;
        canvas.Clip = clip;
    }

    /// <summary>
    /// 读取能代表用户可见区域的稳定宽高；布局尚未完成时回退到画布宿主尺寸，避免初始缩放为零或负数。
    /// </summary>
    private static void GetStableViewportSize(
        ScrollViewer scroller,
        FrameworkElement previewHost,
        out double width,
        out double height)
    {
        // Before the first layout the viewport reports 0, and the preview host's actual size is
        // used instead.
        width = scroller.ViewportWidth > 0 ? scroller.ViewportWidth : previewHost.ActualWidth;
        height = scroller.ViewportHeight > 0 ? scroller.ViewportHeight : previewHost.ActualHeight;
        // A floor of 1 keeps the fit scale from being zero or negative when the host is also
        // unmeasured.
        width = Math.Max(1, width);
        height = Math.Max(1, height);
    }

    /// <summary>
    /// 把缩放限制在编辑器允许范围内，并屏蔽 NaN 或 Infinity。
    /// </summary>
    private static double CoerceViewZoom(double value)
    {
        // NaN or infinity returns 1, which is fit. Other values are clamped: 25 becomes 20 and 0.5
        // becomes 1.
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return 1;
        }

        return Math.Min(Math.Max(MinViewZoom, value), MaxViewZoom);
    }

    private static bool Nearly(double left, double right, double epsilon = ScaleEpsilon)
    {
        return Math.Abs(left - right) <= epsilon;
    }

    private static bool CanPanView(ScrollViewer scroller)
    {
        // Panning is allowed only when the content exceeds the viewport by more than half a unit
        // on some axis, so an image at fit size cannot be dragged.
        return scroller.ExtentWidth - scroller.ViewportWidth > 0.5
               || scroller.ExtentHeight - scroller.ViewportHeight > 0.5;
    }

    private void BeginMiddlePan(ScrollViewer scroller, MouseButtonEventArgs e)
    {
        if (!CanPanView(scroller))
        {
            return;
        }

        // The start point and offsets are stored so that HandleMouseMove can scroll relative to
        // them.
        _session.IsMiddlePanning = true;
        _session.MiddlePanStartPoint = e.GetPosition(scroller);
        _session.MiddlePanStartHorizontalOffset = scroller.HorizontalOffset;
        _session.MiddlePanStartVerticalOffset = scroller.VerticalOffset;
        // Capture keeps move and up events coming to the scroller after the pointer leaves it.
        scroller.CaptureMouse();
        scroller.Cursor = Cursors.SizeAll;
        e.Handled = true;
    }

    private void EndMiddlePan(ScrollViewer scroller)
    {
        // This makes repeated ends harmless. Up, leave and button-less moves can all call it.
        if (!_session.IsMiddlePanning)
        {
            return;
        }

        _session.IsMiddlePanning = false;
        scroller.ReleaseMouseCapture();
        // ClearValue removes the local SizeAll cursor so the scroller's inherited or styled cursor
        // applies again.
        scroller.ClearValue(FrameworkElement.CursorProperty);
    }
}

/// <summary>
/// Bundles the bitmap size, DPI, layer elements and the layer-surface initializer. Any element can
/// be null and is then skipped by ApplyPainterSurfaceSize.
/// </summary>
internal sealed record PainterSurfaceSizeContext(
    bool HasPainterSurface,
    int PainterBitmapWidth,
    int PainterBitmapHeight,
    double PainterDpiX,
    double PainterDpiY,
    InkCanvas Ink,
    Image SoftBrushLayer,
    Canvas ImageCanvas,
    Canvas DrawingLayersCanvas,
    Canvas AnnotationCanvas,
    Canvas SoftBrushPreviewCanvas,
    Canvas MarqueCanvas,
    Canvas SnapGuideCanvas,
    Action<int, int, double, double> InitializeLayerPixelsSurface);
