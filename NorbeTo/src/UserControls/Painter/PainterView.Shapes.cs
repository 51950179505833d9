/*
 * Supports shape-mask editing in the painter view: setting a path's operation, hit-testing
 * anchors, handles and paths, live corner filleting, committing geometry to undo history, and
 * drawing the editor overlay. Edits follow one sequence: snapshot the mask into
 * _shapeGeometryBefore, change the paths in place, then call CommitShapeGeometry, which records an
 * undo command only when the geometry really differs. The overlay is rebuilt from scratch by
 * RefreshShapeEditorVisuals. The hover preview and selection marquee keep references to their
 * elements, so they can be updated between rebuilds. A fillet drag is recomputed from
 * _filletOriginalPath on each move, then committed by CompleteShapeFillet or rolled back by
 * CancelShapeFillet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using NorbeTo.UserControls.Painter.Application;
using NorbeTo.UserControls.Painter.History;
using NorbeTo.UserControls.Painter.History.Commands;

namespace NorbeTo.UserControls.Painter;

public partial class PainterView
{
    /// <summary>
    /// In the Shape tool, only the operation for the draft and next paths changes, with no history
    /// entry. In ShapeMove, it changes the one selected path and is recorded for undo.
    /// </summary>
    private void OnShapeOperationSelected(PainterShapeOperation operation)
    {
        if (Tool == DrawingTool.Shape)
        {
            _shapeDrawingOperation = operation;
            if (_draftShapePath is not null)
                _draftShapePath.Operation = operation;
            return;
        }

        if (Tool != DrawingTool.ShapeMove
            || !TryGetActiveShapeMask(out var identity, out var mask))
        {
            return;
        }

        // Take(2) is enough to tell whether the selected anchors lie on exactly one path. A
        // selection spanning none or several paths leaves every operation unchanged.
        var selectedPathIds = _selectedShapeAnchors
            .Select(selected => selected.PathId)
            .Distinct()
            .Take(2)
            .ToArray();
        if (selectedPathIds.Length != 1)
            return;

        var path = mask!.Paths.FirstOrDefault(candidate => candidate.Id == selectedPathIds[0]);
        // An unchanged operation returns early, so no empty undo entry is attempted.
        if (path is null || path.Operation == operation)
            return;

        // The snapshot must be taken before the change; CommitShapeGeometry compares against it to
        // build the undo command.
        _shapeGeometryBefore = mask.Clone();
        path.Operation = operation;
        mask.MarkGeometryChanged(path);
        CommitShapeGeometry(identity, mask);
        RefreshShapeEditorVisuals();
    }

    /// <summary>
    /// The Shape tool shows the draft's operation, or the default when there is no draft. ShapeMove
    /// shows the selected path's operation only when exactly one path is selected. Every other case
    /// shows the default operation, disabled.
    /// </summary>
    private void UpdateShapeOperationToolbar(PainterShapeMask mask)
    {
        if (ShapeToolbar is null)
            return;

        if (Tool == DrawingTool.Shape)
        {
            ShapeToolbar.SelectOperation(_draftShapePath?.Operation ?? _shapeDrawingOperation, isEnabled: true);
            return;
        }

        if (Tool == DrawingTool.ShapeMove)
        {
            var selectedPathIds = _selectedShapeAnchors
                .Select(selected => selected.PathId)
                .Distinct()
                .Take(2)
                .ToArray();
            if (selectedPathIds.Length == 1 &&
                mask.Paths.FirstOrDefault(candidate => candidate.Id == selectedPathIds[0]) is { } selectedPath)
            {
                ShapeToolbar.SelectOperation(selectedPath.Operation, isEnabled: true);
                return;
            }
        }

        ShapeToolbar.SelectOperation(_shapeDrawingOperation, isEnabled: false);
    }

    /// <summary>
    /// Returns false with an empty identity and a null mask when there is no active shape-mask
    /// layer or no mask is stored under that layer's identity.
    /// </summary>
    private bool TryGetActiveShapeMask(out string identity, out PainterShapeMask? mask)
    {
        identity = string.Empty;
        mask = null;
        var layer = _session.ActiveShapeMaskLayer;
        if (layer is null)
            return false;
        identity = GetLayerIdentity(layer);
        return _session.ShapeMasks.TryGetValue(identity, out mask);
    }

    private bool TryHitShapeControl(
        PainterShapeMask mask,
        Point point,
        out PainterShapePath? path,
        out int anchorIndex,
        out ShapeControlKind control,
        out Point controlPoint)
    {
        // A radius of 10 screen pixels is converted to shape units by dividing by the view scale.
        // The 0.001 floor avoids division by zero. Distances are compared squared to skip the
        // square root; for example, scale 2 gives hitSize 5 and threshold 25.
        var hitSize = 10d / Math.Max(EffectiveViewScale, 0.001);
        var threshold = hitSize * hitSize;
        // Only the selected anchor's handles are drawn, so only they can be grabbed, and they win
        // over anchors. The in-control is tested first, so it wins when both handles overlap the
        // pointer.
        if (_selectedShapePathId is { } selectedId)
        {
            var selectedPath = mask.Paths.FirstOrDefault(item => item.Id == selectedId);
            if (selectedPath is not null && _selectedShapeAnchorIndex >= 0 && _selectedShapeAnchorIndex < selectedPath.Anchors.Count)
            {
                var inControl = ResolveDisplayedControl(selectedPath, _selectedShapeAnchorIndex, true);
                var outControl = ResolveDisplayedControl(selectedPath, _selectedShapeAnchorIndex, false);
                // Retracted handles that sit on their anchor are skipped; otherwise they would
                // shadow the anchor itself.
                if (HasControlPoint(selectedPath.Anchors[_selectedShapeAnchorIndex], true) &&
                    DistanceSquared(point, inControl) <= threshold)
                {
                    path = selectedPath;
                    anchorIndex = _selectedShapeAnchorIndex;
                    control = ShapeControlKind.InControl;
                    controlPoint = inControl;
                    return true;
                }

                if (HasControlPoint(selectedPath.Anchors[_selectedShapeAnchorIndex], false) &&
                    DistanceSquared(point, outControl) <= threshold)
                {
                    path = selectedPath;
                    anchorIndex = _selectedShapeAnchorIndex;
                    control = ShapeControlKind.OutControl;
                    controlPoint = outControl;
                    return true;
                }
            }
        }

        // Anchors are scanned in path order and the first one within the threshold wins, which is
        // not necessarily the nearest.
        foreach (var candidatePath in mask.Paths)
        {
            for (var index = 0; index < candidatePath.Anchors.Count; index++)
            {
                var anchor = candidatePath.Anchors[index];
                if (DistanceSquared(point, anchor.Point) > threshold)
                    continue;

                path = candidatePath;
                anchorIndex = index;
                control = ShapeControlKind.Anchor;
                controlPoint = anchor.Point;
                return true;
            }
        }

        path = null;
        anchorIndex = -1;
        control = ShapeControlKind.None;
        controlPoint = default;
        return false;
    }

    private PainterShapePath? HitShapePath(PainterShapeMask mask, Point point)
    {
        // Uses an 8 screen-pixel tolerance. Paths are scanned in reverse, so later paths, which
        // are drawn on top, take precedence.
        var threshold = 8d / Math.Max(EffectiveViewScale, 0.001);
        var sqr = threshold * threshold;
        foreach (var path in mask.Paths.AsEnumerable().Reverse())
        {
            var points = path.GetFlattenedPoints();
            for (var second = 1; second < points.Length; second++)
            {
                if (DistanceToSegmentSquared(point, points[second - 1], points[second]) <= sqr)
                    return path;
            }

            // The closing edge and the interior are tested only for closed paths with at least
            // three flattened points, the minimum for a polygon.
            if (path.IsClosed && points.Length >= 3 &&
                (DistanceToSegmentSquared(point, points[^1], points[0]) <= sqr ||
                 IsPointInShape(point, points)))
            {
                return path;
            }
        }

        return null;
    }

    private Point ResolveDisplayedControl(PainterShapePath path, int anchorIndex, bool isIn)
    {
        var anchor = path.Anchors[anchorIndex];
        // Returns the stored control point unchanged; isIn selects InControl, otherwise
        // OutControl.
        return isIn ? anchor.InControl : anchor.OutControl;
    }

    private static bool HasControlPoint(PainterShapeAnchor anchor, bool isIn)
    {
        var control = isIn ? anchor.InControl : anchor.OutControl;
        // A handle counts as present only when it lies more than 0.1 shape units from its anchor,
        // which is 0.01 squared.
        return DistanceSquared(anchor.Point, control) > 0.01;
    }

    /// <summary>
    /// Updates a live fillet drag. Each call rebuilds from _filletOriginalPath, so the result
    /// depends only on the current drag distance and never builds on the previous move's result.
    /// </summary>
    private bool UpdateShapeFillet(MouseEventArgs e)
    {
        if (!_filletShapePathId.HasValue ||
            _filletOriginalPath is null ||
            !TryGetActiveShapeMask(out _, out var mask))
        {
            return false;
        }

        var path = mask!.Paths.FirstOrDefault(item => item.Id == _filletShapePathId.Value);
        if (path is null || _filletShapeAnchorIndex < 0 || _filletShapeAnchorIndex >= _filletOriginalPath.Anchors.Count)
            return false;

        var pointerPosition = e.GetPosition(ShapeCanvas);
        var currentPointer = CanvasToShapePoint(pointerPosition);
        var drag = currentPointer - _filletPointerStart;
        var distance = drag.Length;
        // A dead zone of 2 screen pixels separates a click from a fillet drag.
        var minFillet = 2d / Math.Max(EffectiveViewScale, 0.001);

        if (distance < minFillet)
        {
            if (_filletChanged)
            {
                // Restore the original geometry when the user drags back to the starting point.
                CopyPathGeometry(path, _filletOriginalPath);
                _filletChanged = false;
                // The fillet inserts an anchor and shifts indices, so the selection is put back on
                // the original corner.
                _selectedShapeAnchorIndex = _filletShapeAnchorIndex;
                RefreshShapeEditorVisuals();
            }

            // The event is consumed even inside the dead zone, so the drag stays with the fillet.
            e.Handled = true;
            return true;
        }

        var original = _filletOriginalPath;
        var count = original.Anchors.Count;
        var middle = _filletShapeAnchorIndex;
        // Indices wrap around whether or not the path is closed. With count 4 and middle 0,
        // previous is 3 and next is 1.
        var previous = (middle - 1 + count) % count;
        var next = (middle + 1) % count;
        var start = original.Anchors[previous];
        var corner = original.Anchors[middle];
        var end = original.Anchors[next];

        var toStart = start.Point - corner.Point;
        var toEnd = end.Point - corner.Point;
        var startLength = toStart.Length;
        var endLength = toEnd.Length;
        // A zero-length edge next to the corner gives no direction, so no fillet is made.
        if (startLength <= 0.001 || endLength <= 0.001)
            return false;

        // The fillet size is the drag distance, at least minFillet and at most 45% of the shorter
        // adjacent edge, so the two new points stay clear of the neighbouring anchors. Example:
        // distance 30 with edges 40 and 100 gives min(30, 18) = 18.
        var fillet = Math.Min(Math.Max(distance, minFillet), Math.Min(startLength, endLength) * 0.45);
        // The split parameter is the straight-line length ratio. With 18 on edges 40 and 100, the
        // incoming curve splits at t = 0.55 and the outgoing curve at t = 0.18.
        var leftSplit = SplitCubic(start.Point, start.OutControl, corner.InControl, corner.Point, 1d - fillet / startLength);
        var rightSplit = SplitCubic(corner.Point, corner.OutControl, end.InControl, end.Point, fillet / endLength);

        var filletStart = leftSplit.Point;
        var filletEnd = rightSplit.Point;
        // Tangents come from the split halves' inner controls. When a control coincides with its
        // split point, the direction toward the corner is used instead.
        var startTangent = NormalizeOrFallback(filletStart - leftSplit.LeftControl2, corner.Point - filletStart);
        var endTangent = NormalizeOrFallback(rightSplit.RightControl1 - filletEnd, end.Point - filletEnd);

        // Each arc control lies along its tangent at two thirds of the distance to the old corner.
        // This is the cubic form of a quadratic curve whose control is the corner.
        var arcStartControl = filletStart + startTangent * ((corner.Point - filletStart).Length * 2d / 3d);
        var arcEndControl = filletEnd - endTangent * ((corner.Point - filletEnd).Length * 2d / 3d);
        // Anchors are cloned so the original snapshot stays intact for the next move and for
        // restoring.
        var newAnchors = original.Anchors.Select(anchor => anchor.Clone()).ToList();
        // The neighbours keep the outer halves of the split curves. The corner is replaced by two
        // anchors, so the count grows by one.
        newAnchors[previous].OutControl = leftSplit.LeftControl1;
        newAnchors[next].InControl = rightSplit.RightControl2;
        newAnchors.RemoveAt(middle);
        newAnchors.Insert(middle, new PainterShapeAnchor(filletStart, leftSplit.LeftControl2, arcStartControl));
        newAnchors.Insert(middle + 1, new PainterShapeAnchor(filletEnd, arcEndControl, rightSplit.RightControl1));

        // The path is changed in place, so its Id and its place in the mask are kept.
        path.Anchors.Clear();
        path.Anchors.AddRange(newAnchors);
        path.InvalidateGeometry();
        _filletChanged = true;
        _selectedShapeAnchorIndex = middle;
        e.Handled = true;
        RefreshShapeEditorVisuals();
        return true;
    }

    /// <summary>
    /// On mouse-up, commits the fillet only if it changed the geometry; otherwise the pending
    /// snapshot is discarded. In both cases the fillet state is cleared and mouse capture released.
    /// </summary>
    private bool CompleteShapeFillet(MouseButtonEventArgs e)
    {
        // Returns false without touching any state when no fillet is in progress or there is no
        // active mask.
        if (!_filletShapePathId.HasValue || !TryGetActiveShapeMask(out var identity, out var mask))
            return false;

        var path = mask!.Paths.FirstOrDefault(item => item.Id == _filletShapePathId.Value);
        if (_filletChanged && path is not null)
        {
            mask.MarkGeometryChanged(path);
            CommitShapeGeometry(identity, mask);
        }
        else
        {
            _shapeGeometryBefore = null;
        }

        ClearShapeFilletState();
        ShapeCanvas.ReleaseMouseCapture();
        e.Handled = true;
        RefreshShapeEditorVisuals();
        return true;
    }

    /// <summary>
    /// Restores the original geometry without adding history. ShapeCanvas uses a null-conditional,
    /// so the method also runs when the canvas is absent.
    /// </summary>
    private void CancelShapeFillet()
    {
        if (_filletChanged &&
            _filletShapePathId is { } pathId &&
            _filletOriginalPath is not null &&
            TryGetActiveShapeMask(out _, out var mask) &&
            mask!.Paths.FirstOrDefault(item => item.Id == pathId) is { } path)
        {
            CopyPathGeometry(path, _filletOriginalPath);
        }

        _shapeGeometryBefore = null;
        ClearShapeFilletState();
        ShapeCanvas?.ReleaseMouseCapture();
        RefreshShapeEditorVisuals();
    }

    /// <summary>
    /// Index -1 means no fillet anchor.
    /// </summary>
    private void ClearShapeFilletState()
    {
        _filletShapePathId = null;
        _filletShapeAnchorIndex = -1;
        _filletOriginalPath = null;
        _filletChanged = false;
    }

    /// <summary>
    /// Anchors are deep-copied with Clone, so target and source never share anchor objects. The
    /// geometry is invalidated after the change.
    /// </summary>
    private static void CopyPathGeometry(PainterShapePath target, PainterShapePath source)
    {
        target.Anchors.Clear();
        target.Anchors.AddRange(source.Anchors.Select(anchor => anchor.Clone()));
        target.IsClosed = source.IsClosed;
        target.Operation = source.Operation;
        target.InvalidateGeometry();
    }

    private void ClearShapeMoveState()
    {
        _movingShapePathId = null;
        _movingShapeAnchorIndex = -1;
        _movingShapeControl = ShapeControlKind.None;
        _shapeMoveAnchorStart = null;
        _shapeMoveSelectionStart = null;
        _shapeMoveSelectedPaths = null;
        _shapeMoveLivePreviewIdentity = null;
        _shapeMoveUsesLiveMaskPreview = false;
        _shapeMoveChanged = false;
        _isShapeSelectionMarquee = false;
        // This only drops the reference; the rectangle stays in ShapeCanvas.Children until the
        // next RefreshShapeEditorVisuals clears them.
        _shapeSelectionMarqueeVisual = null;
    }

    private void CommitShapeGeometry(string identity, PainterShapeMask mask)
    {
        // The snapshot is cleared before the checks, so it is used at most once, even on an early
        // return.
        var before = _shapeGeometryBefore;
        _shapeGeometryBefore = null;
        if (before is null || before.GeometryEquals(mask))
            return;

        // The render cache is invalidated before the immediate render. The command stores a clone,
        // so later edits don't alter the recorded state.
        InvalidateLayerMaskRenderCache(identity);
        CommitHistoryCommand(new UpdateShapeMaskSettingsCommand(identity, before, mask.Clone()));
        RenderShapeMaskImmediately(identity, mask);
        MarkDrawingDirty();
    }

    /// <summary>
    /// Children are cleared and the preview and marquee references dropped, so their update methods
    /// do nothing until those elements are recreated. Children are drawn in the order added:
    /// outlines, draft and hover preview, marquee, anchor points, then handles.
    /// </summary>
    private void RefreshShapeEditorVisuals()
    {
        if (ShapeCanvas is null)
            return;

        ShapeCanvas.Children.Clear();
        _shapeHoverPreviewVisual = null;
        _shapeHoverPreviewFigure = null;
        _shapeHoverPreviewSegment = null;
        _shapeSelectionMarqueeVisual = null;
        if (!IsShapeMaskEditing || !TryGetActiveShapeMask(out _, out var mask))
            return;

        UpdateShapeOperationToolbar(mask!);

        foreach (var path in mask!.Paths)
        {
            // In ShapeMove, a path's outline is highlighted when any of its anchors is selected.
            var selected = Tool == DrawingTool.ShapeMove &&
                _selectedShapeAnchors.Any(anchor => anchor.PathId == path.Id);
            AddShapeOutline(path, selected);
        }

        if (_draftShapePath is not null)
        {
            AddShapeOutline(_draftShapePath, false);
            AddShapeHoverPreview();
        }

        if (Tool == DrawingTool.ShapeMove && _isShapeSelectionMarquee)
            AddShapeSelectionMarquee();

        // Tools other than the shape tools show outlines only.
        if (!Tool.IsShapeTool())
            return;

        foreach (var path in mask.Paths)
        {
            for (var index = 0; index < path.Anchors.Count; index++)
            {
                // ShapeMove uses the multi-selection set of (path, index) pairs; the Shape tool
                // uses the single selected anchor.
                var selected = Tool == DrawingTool.ShapeMove
                    ? _selectedShapeAnchors.Contains((path.Id, index))
                    : path.Id == _selectedShapePathId && index == _selectedShapeAnchorIndex;
                AddShapePoint(path.Anchors[index].Point, selected, false);
            }
        }

        if (_draftShapePath is not null)
        {
            for (var index = 0; index < _draftShapePath.Anchors.Count; index++)
                AddShapePoint(_draftShapePath.Anchors[index].Point, index == _selectedShapeAnchorIndex, false);
        }

        if (Tool == DrawingTool.Shape)
        {
            if (_selectedShapePathId is { } selectedPathId &&
                _selectedShapeAnchorIndex >= 0)
            {
                // The selected id may belong to the draft path, which is not yet in the mask.
                var selectedPath = _draftShapePath?.Id == selectedPathId
                    ? _draftShapePath
                    : mask.Paths.FirstOrDefault(path => path.Id == selectedPathId);
                if (selectedPath is not null && _selectedShapeAnchorIndex < selectedPath.Anchors.Count)
                    AddAnchorHandles(selectedPath, _selectedShapeAnchorIndex);
            }

            // While a new anchor is being dragged, the previous anchor's out-handle is shown, and
            // the return stops the closing handle from also being drawn.
            if (_draftShapePath is not null && _isShapePointerDown && _selectedShapeAnchorIndex > 0)
            {
                AddAnchorHandle(_draftShapePath, _selectedShapeAnchorIndex - 1, false);
                return;
            }

            if (_draftShapePath?.Anchors is { Count: > 0 } && _isShapeClosingPointerDown)
                AddAnchorHandle(_draftShapePath, _draftShapePath.Anchors.Count - 1, false);

            return;
        }

        if (Tool != DrawingTool.ShapeMove)
            return;

        // In ShapeMove, handles are drawn only when exactly one anchor is selected.
        if (_selectedShapeAnchors.Count != 1 ||
            _selectedShapePathId is not { } selectedId ||
            _selectedShapeAnchorIndex < 0)
            return;

        var activePath = mask.Paths.FirstOrDefault(path => path.Id == selectedId);
        if (activePath is null || _selectedShapeAnchorIndex >= activePath.Anchors.Count)
            return;

        var anchor = activePath.Anchors[_selectedShapeAnchorIndex];
        var inControl = ResolveDisplayedControl(activePath, _selectedShapeAnchorIndex, true);
        var outControl = ResolveDisplayedControl(activePath, _selectedShapeAnchorIndex, false);
        if (HasControlPoint(anchor, true))
        {
            AddHandleLine(anchor.Point, inControl);
            AddShapePoint(inControl, false, true);
        }

        if (HasControlPoint(anchor, false))
        {
            AddHandleLine(anchor.Point, outControl);
            AddShapePoint(outControl, false, true);
        }
    }

    private void AddShapeSelectionMarquee()
    {
        // The element is kept in a field so UpdateShapeSelectionMarqueeVisual can resize it during
        // a drag without a full rebuild.
        _shapeSelectionMarqueeVisual = new Rectangle
        {
            Fill = new SolidColorBrush(Color.FromArgb(24, 0, 255, 255)),
            Stroke = Brushes.Cyan,
            StrokeThickness = 1d / Math.Max(EffectiveViewScale, 0.001),
            StrokeDashArray = new DoubleCollection { 4, 2 },
            IsHitTestVisible = false,
            SnapsToDevicePixels = false
        };
        UpdateShapeSelectionMarqueeVisual();
        ShapeCanvas!.Children.Add(_shapeSelectionMarqueeVisual);
    }

    private void UpdateShapeSelectionMarqueeVisual()
    {
        if (_shapeSelectionMarqueeVisual is null)
            return;

        // The marquee ends are stored in shape coordinates and converted to canvas coordinates on
        // every update.
        var start = ShapeToCanvasPoint(_shapeSelectionMarqueeStart);
        var end = ShapeToCanvasPoint(_shapeSelectionMarqueeEnd);
        var rect = NormalizeRect(start, end);
        _shapeSelectionMarqueeVisual.Width = rect.Width;
        _shapeSelectionMarqueeVisual.Height = rect.Height;
        Canvas.SetLeft(_shapeSelectionMarqueeVisual, rect.Left);
        Canvas.SetTop(_shapeSelectionMarqueeVisual, rect.Top);
    }

    private void AddAnchorHandles(PainterShapePath path, int anchorIndex)
    {
        AddAnchorHandle(path, anchorIndex, true);
        AddAnchorHandle(path, anchorIndex, false);
    }

    private void AddAnchorHandle(PainterShapePath path, int anchorIndex, bool isIn)
    {
        // An index out of range is ignored, and retracted handles are not drawn.
        if (anchorIndex < 0 || anchorIndex >= path.Anchors.Count)
            return;

        var anchor = path.Anchors[anchorIndex];
        if (!HasControlPoint(anchor, isIn))
            return;

        var control = isIn ? anchor.InControl : anchor.OutControl;
        AddHandleLine(anchor.Point, control);
        AddShapePoint(control, false, true);
    }

    private void AddShapeOutline(PainterShapePath path, bool selected)
    {
        if (path.Anchors.Count == 0)
            return;

        // Each cubic segment runs from the previous anchor's OutControl through the next anchor's
        // InControl to its point. A single-anchor path gives a figure with no segments.
        var figure = new PathFigure
        {
            StartPoint = ShapeToCanvasPoint(path.Anchors[0].Point),
            IsClosed = path.IsClosed,
            IsFilled = false
        };
        for (var index = 1; index < path.Anchors.Count; index++)
        {
            var previous = path.Anchors[index - 1];
            var anchor = path.Anchors[index];
            figure.Segments.Add(new BezierSegment(
                ShapeToCanvasPoint(previous.OutControl),
                ShapeToCanvasPoint(anchor.InControl),
                ShapeToCanvasPoint(anchor.Point),
                true));
        }

        // Closed paths add a segment from the last anchor back to the first.
        if (path.IsClosed && path.Anchors.Count > 1)
        {
            var last = path.Anchors[^1];
            var first = path.Anchors[0];
            figure.Segments.Add(new BezierSegment(
                ShapeToCanvasPoint(last.OutControl),
                ShapeToCanvasPoint(first.InControl),
                ShapeToCanvasPoint(first.Point),
                true));
        }

        var visual = new Path
        {
            Data = new PathGeometry { Figures = { figure } },
            Stroke = selected ? Brushes.Aquamarine : Brushes.Cyan,
            StrokeThickness = 1.25 / Math.Max(EffectiveViewScale, 0.001),
            IsHitTestVisible = false,
            SnapsToDevicePixels = false
        };
        ShapeCanvas!.Children.Add(visual);
    }

    /// <summary>
    /// Draws a preview segment from the last draft anchor to the pointer. The figure and segment
    /// are kept in fields so mouse moves can update them cheaply.
    /// </summary>
    private void AddShapeHoverPreview()
    {
        if (_draftShapePath is null || !_shapeHoverPoint.HasValue)
            return;

        _shapeHoverPreviewFigure = new PathFigure { IsClosed = false, IsFilled = false };
        _shapeHoverPreviewSegment = new BezierSegment { IsStroked = true };
        _shapeHoverPreviewFigure.Segments.Add(_shapeHoverPreviewSegment);
        _shapeHoverPreviewVisual = new Path
        {
            Data = new PathGeometry { Figures = { _shapeHoverPreviewFigure } },
            Stroke = Brushes.Cyan,
            StrokeThickness = 1.25 / Math.Max(EffectiveViewScale, 0.001),
            IsHitTestVisible = false,
            SnapsToDevicePixels = false
        };
        UpdateShapeHoverPreviewVisual();
        ShapeCanvas!.Children.Add(_shapeHoverPreviewVisual);
    }

    private void UpdateShapeHoverPreviewVisual()
    {
        if (_shapeHoverPreviewVisual is null ||
            _shapeHoverPreviewFigure is null ||
            _shapeHoverPreviewSegment is null ||
            _draftShapePath is not { Anchors.Count: > 0 } path ||
            _shapeHoverPoint is not { } hoverPoint)
        {
            return;
        }

        var previous = path.Anchors[^1];
        _shapeHoverPreviewFigure.StartPoint = ShapeToCanvasPoint(previous.Point);
        _shapeHoverPreviewSegment.Point1 = ShapeToCanvasPoint(previous.OutControl);
        // While closing, the second control is the first anchor's InControl, so the preview
        // matches the closing segment's shape. Otherwise it collapses onto the hover point.
        _shapeHoverPreviewSegment.Point2 = ShapeToCanvasPoint(_isShapeClosingPointerDown
            ? path.Anchors[0].InControl
            : hoverPoint);
        _shapeHoverPreviewSegment.Point3 = ShapeToCanvasPoint(hoverPoint);
    }

    private void AddHandleLine(Point anchor, Point control)
    {
        var p1 = ShapeToCanvasPoint(anchor);
        var p2 = ShapeToCanvasPoint(control);
        ShapeCanvas!.Children.Add(new Line
        {
            X1 = p1.X,
            Y1 = p1.Y,
            X2 = p2.X,
            Y2 = p2.Y,
            Stroke = Brushes.Cyan,
            StrokeThickness = 1d / Math.Max(EffectiveViewScale, 0.001),
            IsHitTestVisible = false
        });
    }

    private void AddShapePoint(Point point, bool selected, bool isControl)
    {
        var p = ShapeToCanvasPoint(point);
        // Handles are 7 screen pixels wide and anchors 8. Fill is orange when selected, white for
        // handles and black for anchors.
        var size = (isControl ? 7d : 8d) / Math.Max(EffectiveViewScale, 0.001);
        var ellipse = new Ellipse
        {
            Width = size,
            Height = size,
            Fill = selected ? Brushes.Orange : isControl ? Brushes.White : Brushes.Black,
            Stroke = selected ? Brushes.White : Brushes.Cyan,
            StrokeThickness = 1d / Math.Max(EffectiveViewScale, 0.001),
            IsHitTestVisible = false
        };
        // The ellipse is offset by half its size so it is centred on the point.
        Canvas.SetLeft(ellipse, p.X - size * 0.5);
        Canvas.SetTop(ellipse, p.Y - size * 0.5);
        ShapeCanvas!.Children.Add(ellipse);
    }
}
