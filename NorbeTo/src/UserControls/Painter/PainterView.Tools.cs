/*
 * Wires the drawing tools to the view. A context of delegates pointing back into the view is
 * built, and one tool object per drawing mode is registered with a PainterToolController. The ink
 * canvas's preview mouse events and collected strokes are forwarded to that controller. On a tool
 * change, unavailable tools fall back to None and marque selection state is synchronised before
 * the controller activates the tool. Ink stroke moving and preview shapes are delegated to
 * _inkStrokeEngine through a freshly built interaction context. Brush size can be set
 * automatically from the painter's shorter pixel side.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;

namespace NorbeTo.UserControls.Painter;

public partial class PainterView
{
    /// <summary>
    /// Formats a rectangle for debug traces, e.g. X=10, Y=20, W=300, H=40 gives
    /// "x=10,y=20,w=300,h=40".
    /// </summary>
    private static string FormatInt32Rect(Int32Rect rect)
    {
        return $"x={rect.X},y={rect.Y},w={rect.Width},h={rect.Height}";
    }

    /// <summary>
    /// NaN is printed literally, and other values are rounded to at most two decimals: 3.14159
    /// gives "3.14" and 2.0 gives "2".
    /// </summary>
    private static string FormatDouble(double value)
    {
        return double.IsNaN(value) ? "NaN" : value.ToString("0.##");
    }

    private void InitializeToolController()
    {
        // The context gives tools callbacks into the view instead of direct access to it;
        // CaptureInkStrokes and CurrentInkStrokes both run Ink.Strokes through the same
        // CloneStrokes helper.
        var context = new Tools.PainterToolContext
        {
            CurrentTool = () => Tool,
            ApplyToolVisualState = ApplyToolVisualState,
            EnsureActiveDrawingLayer = () => EnsureActiveDrawingLayer(),
            EnsureInkDrawingLayer = EnsureInkDrawingLayer,
            CaptureInkStrokes = () => History.Commands.PainterHistoryHelpers.CloneStrokes(Ink.Strokes),
            CurrentInkStrokes = () => History.Commands.PainterHistoryHelpers.CloneStrokes(Ink.Strokes),
            CommitInkChanged = CommitInkChanged,
            BeginSoftBrushStroke = e =>
            {
                BeginSoftBrushStroke(e);
                // Returning e.Handled after the call turns the void soft-brush method into the
                // bool callback the context expects, telling the controller whether the brush
                // consumed the event.
                return e.Handled;
            },
            ContinueSoftBrushStroke = e =>
            {
                ContinueSoftBrushStroke(e);
                return e.Handled;
            },
            CompleteSoftBrushStroke = e =>
            {
                CompleteSoftBrushStroke(e);
                return e.Handled;
            },
            BeginSoftBrushAdjustment = BeginSoftBrushAdjustment,
            UpdateSoftBrushAdjustment = UpdateSoftBrushAdjustment,
            CompleteSoftBrushAdjustment = CompleteSoftBrushAdjustment,
            CancelSoftBrushAdjustment = CancelSoftBrushAdjustment,
            BeginInkStrokeMove = BeginInkStrokeMove,
            ContinueInkStrokeMove = ContinueInkStrokeMove,
            CompleteInkStrokeMove = CompleteInkStrokeMove,
            CancelInkStrokeMove = CancelInkStrokeMove,
            TryHandleArrowTextPointerDown = TryHandleArrowTextPointerDown,
            IsInsideArrowTextItem = source => FindVisualAncestor<ArrowTextItem>(source) is not null,
            HasPendingArrowText = () => GetArrowTextController().HasPendingItem,
            BeginArrowText = BeginArrowText,
            UpdateArrowText = UpdateArrowText,
            CompleteArrowText = CompleteArrowText,
            CaptureArrowTextMouse = element => GetArrowTextController().CaptureMouse(element),
            ReleaseArrowTextMouse = ReleaseArrowTextCapture,
            CancelPendingArrowText = CancelPendingArrowText,
            BeginRectangleMarque = BeginRectangleMarque,
            UpdateRectangleMarque = UpdateRectangleMarque,
            CompleteRectangleMarque = CompleteRectangleMarque,
            AddLassoMarquePoint = AddLassoMarquePoint,
            UpdateLassoMarquePreview = UpdateLassoMarquePreview,
            CancelPendingMarque = CancelPendingMarque,
            DeselectMarque = () => DeselectMarque(true),
            ShowMarqueContextMenu = ShowMarqueContextMenu,
            BeginShape = BeginShape,
            UpdateShape = UpdateShape,
            CompleteShape = CompleteShape,
            ShowShapeContextMenu = ShowShapeContextMenu,
            CancelPendingShape = CancelPendingShape,
            BeginShapeMove = BeginShapeMove,
            UpdateShapeMove = UpdateShapeMove,
            CompleteShapeMove = CompleteShapeMove,
            RemoveShape = RemoveShape,
            CancelShapeMove = CancelShapeMove,
            BeginShapeFillet = BeginShapeFillet,
            UpdateShapeFillet = UpdateShapeFillet,
            CompleteShapeFillet = CompleteShapeFillet,
            CancelShapeFillet = CancelShapeFillet,
            Ink = Ink,
            ReplaceInkPreview = ReplaceInkPreview,
            CommitInkPreview = CommitInkPreview,
            ClearInkPreview = ClearInkPreview
        };

        // Ink tools are registered once for each of Draw, Line, Rectangle and Arrow, each with its
        // own DrawingTool value, and all tools share the single context built above.
        _toolController = new Tools.PainterToolController(
        [
            new Tools.NoneTool(context),
            new Tools.InkTool(context, DrawingTool.Draw),
            new Tools.InkTool(context, DrawingTool.Line),
            new Tools.InkTool(context, DrawingTool.Rectangle),
            new Tools.InkTool(context, DrawingTool.Arrow),
            new Tools.SoftBrushTool(context),
            new Tools.EraseTool(context),
            new Tools.MoveTool(context),
            new Tools.ArrowTextTool(context),
            new Tools.RectangleMarqueTool(context),
            new Tools.LassoMarqueTool(context),
            new Tools.ShapeTool(context),
            new Tools.ShapeMoveTool(context),
            new Tools.ShapeFilletTool(context)
        ]);
    }

    private void Ink_StrokeCollected(object sender, InkCanvasStrokeCollectedEventArgs e)
    {
        // The controller is null until InitializeToolController has run, so strokes collected
        // before then are ignored.
        _toolController?.StrokeCollected(e);
    }

    private void OnToolChanged(DrawingTool? oldTool = null, DrawingTool? newTool = null)
    {
        PainterDebug.Write($"[Painter][Marque][ToolChanged] requested={Tool} available={Tools.PainterToolController.IsToolAvailable(Tool, CreateToolAvailabilityContext())} {FormatMarqueVisualState()}");
        // An unavailable tool is forced back to None and marque mode is switched off, and the
        // method returns before the controller is activated or any marque state is touched.
        if (!Tools.PainterToolController.IsToolAvailable(Tool, CreateToolAvailabilityContext()))
        {
            if (Tool != DrawingTool.None)
            {
                PainterDebug.Write($"[Painter][Marque][ToolChanged][CoerceNone] requested={Tool}");
                Tool = DrawingTool.None;
            }

            SetCurrentValue(IsMarqueToolActiveProperty, false);
            return;
        }

        // The incoming newTool takes priority over the Tool property for marque decisions, while
        // controller activation below reads Tool.
        var effectiveTool = newTool ?? Tool;
        SetCurrentValue(IsMarqueToolActiveProperty, effectiveTool.IsMarqueTool());
        if (effectiveTool.IsMarqueTool())
        {
            // Entering a marque tool deselects image items, so a pixel selection and an object
            // selection are never active together.
            DeselectAllImageItems();
            PainterDebug.Write($"[Painter][Marque][ToolChanged][DeselectObjects] tool={effectiveTool}");
        }

        // Leaving marque tools drops any active area, lasso points in progress or pending
        // rectangle start; e.g. switching from a lasso with three placed points to Draw clears
        // those points.
        if (!effectiveTool.IsMarqueTool() &&
            (IsSelectedAreaActive || _lassoMarquePoints.Count > 0 || _rectangleMarqueStart.HasValue))
        {
            PainterDebug.Write($"[Painter][Marque][ToolChanged][AutoDeselect] old={oldTool} new={effectiveTool}");
            DeselectMarque(true);
        }

        _toolController?.Activate(Tool);
        RefreshShapeEditorVisuals();
        ApplyMarqueInputSurfaceState(effectiveTool);
    }

    private void ApplyToolVisualState(DrawingTool tool)
    {
        Tools.PainterToolController.ApplyVisualState(tool, CreateToolVisualContext());
    }

    private void ApplyMarqueInputSurfaceState(DrawingTool tool)
    {
        if (!tool.IsMarqueTool())
        {
            return;
        }

        // With no active drawing layer, the layer counts as visible. When that layer is hidden,
        // Ink stays Visible so it still receives input, but with opacity 0 nothing it holds is
        // shown.
        var activeDrawingVisible = _session.ActiveDrawingLayer?.IsVisible ?? true;
        SetCurrentValue(IsDrawingInputSurfaceVisibleProperty, true);
        Ink.Visibility = Visibility.Visible;
        Ink.Opacity = activeDrawingVisible ? 1 : 0;
        // Unlike the ink-drawing variant below, marque tools also need the marque overlay layer to
        // exist.
        EnsureMarqueOverlayLayer();
        PainterDebug.Write($"[Painter][Marque][InputSurface][Show] tool={tool} activeDrawingVisible={activeDrawingVisible} {FormatMarqueVisualState()}");
    }

    private void ApplyInkDrawingInputSurfaceState(DrawingTool tool)
    {
        if (!tool.IsInkDrawingTool())
        {
            return;
        }

        var activeDrawingVisible = _session.ActiveDrawingLayer?.IsVisible ?? true;
        SetCurrentValue(IsDrawingInputSurfaceVisibleProperty, true);
        Ink.Visibility = Visibility.Visible;
        Ink.Opacity = activeDrawingVisible ? 1 : 0;
        PainterDebug.Write($"[Painter][InkLayer][InputSurface][Show] tool={tool} activeDrawingVisible={activeDrawingVisible} {FormatMarqueVisualState()}");
    }

    private Tools.PainterToolVisualContext CreateToolVisualContext()
    {
        // Toolbar callbacks use null-conditional calls, so a toolbar that is not present is
        // skipped instead of throwing.
        return new Tools.PainterToolVisualContext(
            Ink,
            AnnotationCanvas,
            ImageCanvas,
            ShapeCanvas,
            tool => MoveToolbar?.SelectTool(tool),
            tool => Toolbar?.SelectTool(tool),
            tool => MarqueToolbar?.SelectTool(tool),
            tool => SoftToolbar?.SelectTool(tool),
            tool => ShapeToolbar?.SelectTool(tool),
            value => IsMoveMode = value,
            SyncImageHitTesting,
            RefreshPainterCursor,
            () => _selectedImage = null);
    }

    private void ApplyBrush()
    {
        Tools.PainterToolController.ApplyBrush(Ink, BrushColor, BrushSize, RefreshPainterCursor);
    }

    private void Ink_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Focus is moved to the painter input before the controller sees the press, so keyboard
        // handling follows the clicked element.
        FocusPainterInput(e.OriginalSource as DependencyObject);
        _toolController?.LeftButtonDown(sender, e);
    }

    private void Ink_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        FocusPainterInput(e.OriginalSource as DependencyObject);
        _toolController?.RightButtonDown(sender, e);
    }

    private void Ink_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        _toolController?.RightButtonUp(sender, e);
    }

    private void Ink_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        _toolController?.MouseMove(sender, e);
    }

    private void Ink_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _toolController?.LeftButtonUp(sender, e);
    }

    private bool BeginInkStrokeMove(MouseButtonEventArgs e)
    {
        return _inkStrokeEngine.BeginMove(e, CreateInkStrokeInteractionContext());
    }

    private bool ContinueInkStrokeMove(System.Windows.Input.MouseEventArgs e)
    {
        return _inkStrokeEngine.ContinueMove(e, CreateInkStrokeInteractionContext());
    }

    private bool CompleteInkStrokeMove(MouseButtonEventArgs e)
    {
        return _inkStrokeEngine.CompleteMove(e, CreateInkStrokeInteractionContext());
    }

    private void CancelInkStrokeMove()
    {
        _inkStrokeEngine.CancelMove(Ink);
    }

    private void ReplaceInkPreview(DrawingTool inkTool, Point start, Point end)
    {
        _inkStrokeEngine.ReplacePreview(inkTool, start, end, CreateInkStrokeInteractionContext());
    }

    private void CommitInkPreview()
    {
        _inkStrokeEngine.CommitPreview();
    }

    private void ClearInkPreview()
    {
        _inkStrokeEngine.ClearPreview(Ink);
    }

    private Tools.InkStrokeInteractionContext CreateInkStrokeInteractionContext()
    {
        // A new context is built on every call, and its lambdas read view scale, brush size and
        // the active layer when invoked, so the engine sees current values rather than ones
        // captured at setup.
        return new Tools.InkStrokeInteractionContext(
            Ink,
            () => EnsureActiveDrawingLayer(),
            () => EffectiveViewScale,
            () => BrushSize,
            ResolveDrawingSizes,
            CommitInkChanged,
            () => _session.ActiveDrawingLayerStrokesNeedSync = true);
    }

    private void CancelInkPreviewDrawing()
    {
        // The preview is cleared before capture is released; Ink?. guards against a missing canvas
        // and capture is only released when Ink actually holds it.
        ClearInkPreview();
        if (Ink?.IsMouseCaptured == true)
        {
            Ink.ReleaseMouseCapture();
        }
    }

    private void ReleaseArrowTextCapture()
    {
        GetArrowTextController().ReleaseCapture();
    }

    private void AutoSetBrushSizeByShorterSide(double shorterSidePx)
    {
        // The controller derives both a default and a maximum brush size from the shorter side;
        // the maximum is pushed only to a toolbar that exists.
        var sizes = Tools.PainterToolController.ResolveAutoBrushSizes(shorterSidePx);
        BrushSize = sizes.DefaultBrushSize;

        if (Toolbar is not null)
        {
            Toolbar.MaximumBrushSize = sizes.MaximumBrushSize;
        }
    }

    private void AutoSetBrushSizeForPainter()
    {
        // A zero or negative dimension means no painter size is known yet, so the brush size is
        // left unchanged.
        if (PainterPixelWidth <= 0 || PainterPixelHeight <= 0)
        {
            return;
        }

        // Only the shorter side is used; e.g. a 1920×1080 painter passes 1080.
        var shorterSide = Math.Min(PainterPixelWidth, PainterPixelHeight);
        AutoSetBrushSizeByShorterSide(shorterSide);
    }
}
