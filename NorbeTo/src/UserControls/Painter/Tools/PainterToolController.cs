/*
 * Routes canvas input to whichever painter tool is active and applies each tool's visual and
 * availability rules to the painter canvases. The controller keeps one IPainterTool per
 * DrawingTool and forwards every stroke and mouse event to the active one, switching tools by
 * deactivating the old tool before activating the new. The static helpers work without controller
 * state: they decide whether a tool may be used under the current toolbar and mask-editing flags,
 * and set hit testing, editing mode and brush attributes on the canvases passed in through
 * PainterToolVisualContext. PainterToolContext gathers required delegates and the ink canvas into
 * one object.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;

namespace NorbeTo.UserControls.Painter.Tools;

internal sealed class PainterToolController
{
    private readonly IReadOnlyDictionary<DrawingTool, IPainterTool> _tools;
    private readonly IPainterTool _noneTool;

    private IPainterTool _activeTool;

    public PainterToolController(IEnumerable<IPainterTool> tools)
    {
        // ToDictionary throws ArgumentException if two tools report the same Kind, so each
        // DrawingTool may be registered once.
        _tools = tools.ToDictionary(tool => tool.Kind);
        // The None tool is mandatory: without it this indexer throws KeyNotFoundException and the
        // controller cannot be built.
        _noneTool = _tools[DrawingTool.None];
        _activeTool = _noneTool;
    }

    public void Activate(DrawingTool tool)
    {
        // A tool kind that has no registered implementation falls back to the None tool instead of
        // failing.
        var nextTool = _tools.GetValueOrDefault(tool, _noneTool);
        // Selecting the tool that is already active returns early, so it is not deactivated and
        // reactivated.
        if (ReferenceEquals(_activeTool, nextTool))
        {
            return;
        }

        // The old tool is deactivated while it is still the active tool, and only then is the new
        // tool activated.
        _activeTool.Deactivate();
        _activeTool = nextTool;
        _activeTool.Activate();
    }

    public void StrokeCollected(InkCanvasStrokeCollectedEventArgs e) => _activeTool.StrokeCollected(e);

    /// <summary>
    /// Each input method returns whatever the active tool reports for the event.
    /// </summary>
    public bool LeftButtonDown(object sender, MouseButtonEventArgs e) => _activeTool.LeftButtonDown(sender, e);

    public bool LeftButtonUp(object sender, MouseButtonEventArgs e) => _activeTool.LeftButtonUp(sender, e);

    public bool RightButtonDown(object sender, MouseButtonEventArgs e) => _activeTool.RightButtonDown(sender, e);

    public bool RightButtonUp(object sender, MouseButtonEventArgs e) => _activeTool.RightButtonUp(sender, e);

    public bool MouseMove(object sender, MouseEventArgs e) => _activeTool.MouseMove(sender, e);

    public static void ApplyVisualState(DrawingTool tool, PainterToolVisualContext context)
    {
        // Each toolbar callback receives the same tool, and SetMoveMode follows, before any canvas
        // hit testing is changed.
        context.SelectMoveToolbar(tool);
        context.SelectToolbar(tool);
        context.SelectMarqueToolbar(tool);
        context.SelectSoftToolbar(tool);
        context.SelectShapeToolbar(tool);
        var isMove = tool == DrawingTool.Move;
        context.SetMoveMode(isMove);

        ApplyEditingMode(context.Ink, tool);
        if (context.Ink != null)
        {
            // The ink canvas stops taking hits for ArrowText, Move and every shape tool. Erase,
            // for example, leaves it hit-testable so strokes can be erased.
            context.Ink.IsHitTestVisible = tool is not (DrawingTool.ArrowText or DrawingTool.Move)
                                                 && tool.IsShapeTool() is false;
        }

        if (context.ShapeCanvas != null)
        {
            // The shape canvas takes hits only while a shape tool is selected.
            context.ShapeCanvas.IsHitTestVisible = tool.IsShapeTool();
        }

        if (context.AnnotationCanvas != null)
        {
            // The annotation canvas takes hits for ArrowText, Move and Erase only.
            context.AnnotationCanvas.IsHitTestVisible = tool == DrawingTool.ArrowText ||
                                                        isMove ||
                                                        tool == DrawingTool.Erase;
            // In WPF a Transparent background makes empty areas of the canvas hit-testable, while
            // a null background lets clicks on empty areas pass through. Only ArrowText gets the
            // Transparent background.
            context.AnnotationCanvas.Background = tool == DrawingTool.ArrowText
                ? Brushes.Transparent
                : null;
        }

        if (context.ImageCanvas != null)
        {
            context.SyncImageHitTesting();
        }

        // A missing canvas is logged with a Z index of -1 and empty values for the nullable
        // fields.
        PainterDebug.Write(
            $"[Painter][ImageDebug] Tool changed tool={tool} isMove={isMove} " +
            $"ImageCanvasHit={context.ImageCanvas?.IsHitTestVisible} " +
            $"ImageCanvasZ={(context.ImageCanvas != null ? Panel.GetZIndex(context.ImageCanvas) : -1)} " +
            $"inkHit={context.Ink?.IsHitTestVisible} " +
            $"inkZ={(context.Ink != null ? Panel.GetZIndex(context.Ink) : -1)} " +
            $"annotationHit={context.AnnotationCanvas?.IsHitTestVisible} " +
            $"annotationZ={(context.AnnotationCanvas != null ? Panel.GetZIndex(context.AnnotationCanvas) : -1)} " +
            $"images={context.ImageCanvas?.Children.Count}");
        if (context.AnnotationCanvas != null)
        {
            // Every ArrowTextItem on the annotation canvas is told the new tool.
            foreach (var arrowText in context.AnnotationCanvas.Children.OfType<ArrowTextItem>())
            {
                arrowText.ApplyTool(tool);
            }
        }

        context.RefreshPainterCursor();

        // Choosing any tool other than Move clears the IsSelected flag on every ImageItem and then
        // calls ClearSelectedImage.
        if (!isMove && context.ImageCanvas != null)
        {
            foreach (var image in context.ImageCanvas.Children.OfType<ImageItem>())
            {
                image.IsSelected = false;
            }

            context.ClearSelectedImage();
        }
    }

    /// <summary>
    /// Returns the requested tool if it is available and None otherwise. None itself is always
    /// available.
    /// </summary>
    public static DrawingTool CoerceAvailableTool(
        DrawingTool tool,
        PainterToolAvailabilityContext context) =>
        IsToolAvailable(tool, context) ? tool : DrawingTool.None;

    /// <summary>
    /// The checks run in order. None passes even with the toolbar hidden. While shape-mask editing,
    /// only shape tools pass. Otherwise shape tools are rejected. For example, SoftBrush needs both
    /// ShowSoftBrushToolbar and IsLayerMaskEditing, while an ink tool with ShowDrawingToolbar set
    /// still fails during layer-mask editing.
    /// </summary>
    public static bool IsToolAvailable(DrawingTool tool, PainterToolAvailabilityContext context)
    {
        if (tool == DrawingTool.None)
        {
            return true;
        }

        if (!context.ShowToolbar)
        {
            return false;
        }

        if (context.IsShapeMaskEditing)
        {
            return tool.IsShapeTool();
        }

        if (tool.IsShapeTool())
        {
            return false;
        }

        // Move depends only on ShowMoveToolbar. Tools that match no arm are unavailable.
        return tool switch
        {
            DrawingTool.SoftBrush => context.ShowSoftBrushToolbar && context.IsLayerMaskEditing,
            DrawingTool.Move => context.ShowMoveToolbar,
            _ when tool.IsInkDrawingTool() ||
                   tool == DrawingTool.ArrowText ||
                   tool == DrawingTool.Erase => context.ShowDrawingToolbar && !context.IsLayerMaskEditing,
            _ when tool.IsMarqueTool() => context.ShowMarqueToolbar && !context.IsLayerMaskEditing,
            _ => false
        };
    }

    public static PainterDrawingSizeResolver.Sizes ResolveAutoBrushSizes(double shorterSidePx)
    {
        // The shorter side is passed as both dimensions, so the resolver sees a square of that
        // size.
        return PainterDrawingSizeResolver.Resolve(shorterSidePx, shorterSidePx);
    }

    /// <summary>
    /// A null canvas makes the call a no-op, and refreshCursor is then not called.
    /// </summary>
    public static void ApplyBrush(InkCanvas? ink, Color color, double size, Action refreshCursor)
    {
        if (ink == null)
        {
            return;
        }

        // The attributes are cloned, edited and assigned back as one new object. Width and Height
        // both take size, giving a round brush.
        var attributes = ink.DefaultDrawingAttributes.Clone();
        attributes.Color = color;
        attributes.Width = size;
        attributes.Height = size;
        ink.DefaultDrawingAttributes = attributes;
        refreshCursor();
    }

    /// <summary>
    /// A null canvas leaves everything unchanged.
    /// </summary>
    public static void ApplyEditingMode(InkCanvas? ink, DrawingTool tool)
    {
        if (ink == null)
        {
            return;
        }

        // Tools that use native ink mode get Ink. Erase gets EraseByStroke, which removes whole
        // strokes. Every other tool gets None, so the InkCanvas neither collects nor erases
        // strokes.
        ink.EditingMode = tool.UsesNativeInkCanvasInkMode()
            ? InkCanvasEditingMode.Ink
            : tool == DrawingTool.Erase
                ? InkCanvasEditingMode.EraseByStroke
                : InkCanvasEditingMode.None;
    }
}

/// <summary>
/// Each canvas may be null, and ApplyVisualState skips the steps for any canvas that is missing.
/// The callbacks are invoked without null checks.
/// </summary>
internal sealed record PainterToolVisualContext(
    InkCanvas? Ink,
    Canvas? AnnotationCanvas,
    Canvas? ImageCanvas,
    Canvas? ShapeCanvas,
    Action<DrawingTool> SelectMoveToolbar,
    Action<DrawingTool> SelectToolbar,
    Action<DrawingTool> SelectMarqueToolbar,
    Action<DrawingTool> SelectSoftToolbar,
    Action<DrawingTool> SelectShapeToolbar,
    Action<bool> SetMoveMode,
    Action SyncImageHitTesting,
    Action RefreshPainterCursor,
    Action ClearSelectedImage);

/// <summary>
/// Every member is required, so an object initializer must set all of them. Ink is non-nullable
/// here, unlike in PainterToolVisualContext.
/// </summary>
internal sealed class PainterToolContext
{
    public required Func<DrawingTool> CurrentTool { get; init; }
    public required Action<DrawingTool> ApplyToolVisualState { get; init; }
    public required Action EnsureActiveDrawingLayer { get; init; }
    public required Action EnsureInkDrawingLayer { get; init; }
    public required Func<StrokeCollection> CaptureInkStrokes { get; init; }
    public required Func<StrokeCollection> CurrentInkStrokes { get; init; }
    public required Action<StrokeCollection, StrokeCollection, string> CommitInkChanged { get; init; }
    public required Func<MouseButtonEventArgs, bool> BeginSoftBrushStroke { get; init; }
    public required Func<MouseEventArgs, bool> ContinueSoftBrushStroke { get; init; }
    public required Func<MouseButtonEventArgs, bool> CompleteSoftBrushStroke { get; init; }
    public required Func<MouseButtonEventArgs, bool> BeginSoftBrushAdjustment { get; init; }
    public required Func<MouseEventArgs, bool> UpdateSoftBrushAdjustment { get; init; }
    public required Func<MouseButtonEventArgs, bool> CompleteSoftBrushAdjustment { get; init; }
    public required Action CancelSoftBrushAdjustment { get; init; }
    public required Func<MouseButtonEventArgs, bool> BeginInkStrokeMove { get; init; }
    public required Func<MouseEventArgs, bool> ContinueInkStrokeMove { get; init; }
    public required Func<MouseButtonEventArgs, bool> CompleteInkStrokeMove { get; init; }
    public required Action CancelInkStrokeMove { get; init; }
    public required Func<MouseButtonEventArgs, bool> TryHandleArrowTextPointerDown { get; init; }
    public required Func<DependencyObject, bool> IsInsideArrowTextItem { get; init; }
    public required Func<bool> HasPendingArrowText { get; init; }
    public required Action<Point> BeginArrowText { get; init; }
    public required Action<Point> UpdateArrowText { get; init; }
    public required Action<Point> CompleteArrowText { get; init; }
    public required Action<UIElement> CaptureArrowTextMouse { get; init; }
    public required Action ReleaseArrowTextMouse { get; init; }
    public required Action CancelPendingArrowText { get; init; }
    public required Func<MouseButtonEventArgs, bool> BeginRectangleMarque { get; init; }
    public required Func<MouseEventArgs, bool> UpdateRectangleMarque { get; init; }
    public required Func<MouseButtonEventArgs, bool> CompleteRectangleMarque { get; init; }
    public required Func<MouseButtonEventArgs, bool> AddLassoMarquePoint { get; init; }
    public required Func<MouseEventArgs, bool> UpdateLassoMarquePreview { get; init; }
    public required Action CancelPendingMarque { get; init; }
    public required Action DeselectMarque { get; init; }
    public required Action<MouseButtonEventArgs> ShowMarqueContextMenu { get; init; }
    public required Func<MouseButtonEventArgs, bool> BeginShape { get; init; }
    public required Func<MouseEventArgs, bool> UpdateShape { get; init; }
    public required Func<MouseButtonEventArgs, bool> CompleteShape { get; init; }
    public required Func<MouseButtonEventArgs, bool> ShowShapeContextMenu { get; init; }
    public required Action CancelPendingShape { get; init; }
    public required Func<MouseButtonEventArgs, bool> BeginShapeMove { get; init; }
    public required Func<MouseEventArgs, bool> UpdateShapeMove { get; init; }
    public required Func<MouseButtonEventArgs, bool> CompleteShapeMove { get; init; }
    public required Func<MouseButtonEventArgs, bool> RemoveShape { get; init; }
    public required Action CancelShapeMove { get; init; }
    public required Func<MouseButtonEventArgs, bool> BeginShapeFillet { get; init; }
    public required Func<MouseEventArgs, bool> UpdateShapeFillet { get; init; }
    public required Func<MouseButtonEventArgs, bool> CompleteShapeFillet { get; init; }
    public required Action CancelShapeFillet { get; init; }
    public required InkCanvas Ink { get; init; }
    /// <summary>
    /// Takes the tool together with two points.
    /// </summary>
    public required Action<DrawingTool, Point, Point> ReplaceInkPreview { get; init; }
    public required Action CommitInkPreview { get; init; }
    public required Action ClearInkPreview { get; init; }
}
