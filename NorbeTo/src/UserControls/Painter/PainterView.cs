/*
 * Implements direct editing of vector shape masks on the painter canvas: pressing selects anchors,
 * handles or whole paths or starts a rubber-band selection; dragging moves them; releasing commits
 * the edit or discards it. Press, move and release share state in the `_shapeMove*`,
 * `_movingShape*` and marquee fields, so `BeginShapeMove` must run before `UpdateShapeMove` and
 * `CompleteShapeMove`, and `ClearShapeMoveState` ends each gesture. Edits that change geometry
 * store a clone of the mask in `_shapeGeometryBefore` before calling `CommitShapeGeometry`, and
 * that pairing is kept for moves, deletes, resets, inserts and anchor removal. Bezier helpers
 * split, evaluate and hit-test cubic segments so anchors can be inserted without changing the
 * curve's shape.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Win32;
using Wpf.Ui.Controls;
using Action = System.Action;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using Application = System.Windows.Application;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using UserControl = System.Windows.Controls.UserControl;
using MenuItem = System.Windows.Controls.MenuItem;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Separator = System.Windows.Controls.Separator;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Line = System.Windows.Shapes.Line;
using Path = System.Windows.Shapes.Path;
using Size = System.Windows.Size;
using Image = System.Windows.Controls.Image;
using MediaColor = System.Windows.Media.Color;
using NorbeTo.UserControls.Painter.Application;
using NorbeTo.UserControls.Painter.History.Commands;
using NorbeTo.UserControls.Painter.Tools;

namespace NorbeTo.UserControls.Painter;

/// <summary>
/// Interaction logic for PainterView.xaml
/// </summary>
public partial class PainterView : UserControl
{
    #region Shape editing

    /// <summary>
    /// Handles a press in three ways, checked in order: a hit on an anchor or handle, a hit on a
    /// path body, or a press on empty space, which starts a marquee. It returns false only when no
    /// shape mask is active. Otherwise it always handles the event and redraws the editor visuals.
    /// </summary>
    private bool BeginShapeMove(MouseButtonEventArgs e)
    {
        // Without an active mask there is nothing to edit, so the press is reported as not
        // handled.
        if (!TryGetActiveShapeMask(out var identity, out var mask))
        {
            return false;
        }

        // The pointer is converted to shape coordinates and clamped, so every later delta is
        // measured in the same space as the anchors.
        var point = ClampShapePoint(CanvasToShapePoint(e.GetPosition(ShapeCanvas)));
        if (TryHitShapeControl(mask, point, out var path, out var anchorIndex, out var controlKind, out var controlPoint))
        {
            _selectedShapePathId = path.Id;
            _selectedShapeAnchorIndex = anchorIndex;
            // An anchor hit becomes a group move. An anchor that is already selected keeps the
            // whole multi-selection, so dragging any selected anchor moves all of them.
            if (controlKind == ShapeControlKind.Anchor)
            {
                var anchorKey = (path.Id, anchorIndex);
                if (!_selectedShapeAnchors.Contains(anchorKey))
                {
                    _selectedShapeAnchors.Clear();
                    _selectedShapeAnchors.Add(anchorKey);
                }

                BeginSelectedShapeAnchorsMove(identity, mask, point);
                e.Handled = true;
                RefreshShapeEditorVisuals();
                return true;
            }

            // A handle hit edits only this one anchor. The anchor and handle positions at press
            // time are stored so each move can be applied as an offset from them instead of adding
            // up increments.
            _selectedShapeAnchors.Clear();
            _selectedShapeAnchors.Add((path.Id, anchorIndex));
            _movingShapePathId = path.Id;
            _movingShapeAnchorIndex = anchorIndex;
            _movingShapeControl = controlKind;
            _shapeMovePointerStart = point;
            _shapeMoveAnchorStart = path.Anchors[anchorIndex].Clone();
            _shapeMoveControlStart = controlPoint;
            _shapeMoveChanged = false;
            // The snapshot taken here is what `CompleteShapeMove` commits as the state before the
            // edit, or drops if nothing moved.
            _shapeGeometryBefore = mask.Clone();
            BeginShapeMoveDiagnostics(identity, _shapeMoveUsesLiveMaskPreview);
            ShapeCanvas.CaptureMouse();
            e.Handled = true;
            RefreshShapeEditorVisuals();
            return true;
        }

        var hitPath = HitShapePath(mask, point);
        if (hitPath != null)
        {
            // Clicking a path with no selected anchors selects all of its anchors. Clicking a path
            // that already has any selected anchor keeps the current selection, which may span
            // several paths.
            if (!_selectedShapeAnchors.Any(selected => selected.PathId == hitPath.Id))
            {
                _selectedShapeAnchors.Clear();
                for (var i = 0; i < hitPath.Anchors.Count; i++)
                {
                    _selectedShapeAnchors.Add((hitPath.Id, i));
                }
            }

            _selectedShapePathId = hitPath.Id;
            _selectedShapeAnchorIndex = -1;
            BeginSelectedShapeAnchorsMove(identity, mask, point);
            e.Handled = true;
            RefreshShapeEditorVisuals();
            return true;
        }

        // An empty-space press clears the selection and starts a marquee. Start and end both begin
        // at the press point, so a click with no drag selects nothing.
        _selectedShapeAnchors.Clear();
        _selectedShapePathId = null;
        _selectedShapeAnchorIndex = -1;
        _isShapeSelectionMarquee = true;
        _shapeSelectionMarqueeStart = point;
        _shapeSelectionMarqueeEnd = point;
        _shapeMovePointerStart = point;
        ShapeCanvas.CaptureMouse();
        e.Handled = true;
        RefreshShapeEditorVisuals();
        return true;
    }


    /// <summary>
    /// Routes a drag to whichever gesture the press started: marquee, group move, or single anchor
    /// or handle move. It reports false when none of them is active.
    /// </summary>
    private bool UpdateShapeMove(MouseEventArgs e)
    {
        if (!TryGetActiveShapeMask(out var identity, out var mask))
        {
            return false;
        }

        var point = ClampShapePoint(CanvasToShapePoint(e.GetPosition(ShapeCanvas)));
        if (_isShapeSelectionMarquee)
        {
            _shapeSelectionMarqueeEnd = point;
            e.Handled = true;
            UpdateShapeSelectionMarqueeVisual();
            return true;
        }

        if (_shapeMoveSelectionStart != null)
        {
            // The threshold on squared length, 0.0001, ignores movement under 0.01 units. Until a
            // real move happens, tiny jitter does not invalidate geometry or redraw.
            var delta = point - _shapeMovePointerStart;
            var movedNow = delta.LengthSquared > 0.0001;
            if (!movedNow && !_shapeMoveChanged)
            {
                e.Handled = true;
                return true;
            }

            // Each anchor is set to its press-time clone plus the total delta, so rounding errors
            // cannot build up over many mouse events. Keys whose index is no longer valid are
            // skipped.
            foreach (var item in _shapeMoveSelectionStart)
            {
                var key = item.Key;
                var start = item.Value;
                if (_shapeMoveSelectedPaths != null && _shapeMoveSelectedPaths.TryGetValue(key.PathId, out var path) &&
                    key.AnchorIndex >= 0 && key.AnchorIndex < path.Anchors.Count)
                {
                    var anchor = path.Anchors[key.AnchorIndex];
                    anchor.Point = start.Point + delta;
                    anchor.InControl = start.InControl + delta;
                    anchor.OutControl = start.OutControl + delta;
                }
            }

            if (_shapeMoveSelectedPaths != null)
            {
                foreach (var path in _shapeMoveSelectedPaths.Values)
                {
                    path.InvalidateGeometry();
                }
            }

            // If the pointer comes back to exactly the start point, the changed flag turns false
            // again. A release at that moment is then treated as no edit.
            _shapeMoveChanged = movedNow && _shapeMoveSelectionStart.Count > 0;
            if (_shapeMoveUsesLiveMaskPreview && _shapeMoveLivePreviewIdentity != null)
            {
                UpdateLiveShapeMaskMovePreview(_shapeMoveLivePreviewIdentity, mask, delta);
            }

            e.Handled = true;
            RefreshShapeEditorVisuals();
            return true;
        }

        if (!_movingShapePathId.HasValue || _shapeMoveAnchorStart == null)
        {
            return false;
        }

        var movingPath = mask.Paths.FirstOrDefault(item => item.Id == _movingShapePathId.Value);
        if (movingPath == null || _movingShapeAnchorIndex < 0 || _movingShapeAnchorIndex >= movingPath.Anchors.Count)
        {
            return false;
        }

        // The move uses the same 0.01-unit threshold as the group move. The changed flag follows
        // the latest event, not whether the pointer has moved at any point.
        var anchorDelta = point - _shapeMovePointerStart;
        var anchorMovedNow = anchorDelta.LengthSquared > 0.0001;
        if (!anchorMovedNow && !_shapeMoveChanged)
        {
            e.Handled = true;
            return true;
        }

        _shapeMoveChanged = anchorMovedNow;
        var movingAnchor = movingPath.Anchors[_movingShapeAnchorIndex];
        // Moving the anchor itself shifts both handles by the same delta, so the curve shape
        // around it is kept.
        if (_movingShapeControl == ShapeControlKind.Anchor)
        {
            movingAnchor.Point = _shapeMoveAnchorStart.Point + anchorDelta;
            movingAnchor.InControl = _shapeMoveAnchorStart.InControl + anchorDelta;
            movingAnchor.OutControl = _shapeMoveAnchorStart.OutControl + anchorDelta;
        }
        else
        {
            // Dragging one handle mirrors the other through the anchor point, which keeps the
            // tangent smooth. For example, with the anchor at (10,10) and the handle dragged to
            // (14,12), the opposite handle becomes 10-(14-10)=6 and 10-(12-10)=8, giving (6,8).
            var controlPoint = _shapeMoveControlStart + anchorDelta;
            var oppositePoint = movingAnchor.Point - (controlPoint - movingAnchor.Point);
            if (_movingShapeControl == ShapeControlKind.InControl)
            {
                movingAnchor.InControl = controlPoint;
                movingAnchor.OutControl = oppositePoint;
            }
            else
            {
                movingAnchor.OutControl = controlPoint;
                movingAnchor.InControl = oppositePoint;
            }
        }

        movingPath.InvalidateGeometry();
        e.Handled = true;
        RefreshShapeEditorVisuals();
        return true;
    }

    /// <summary>
    /// Finishes the gesture that the press started. Marquee, group and single moves each release
    /// mouse capture and redraw.
    /// </summary>
    private bool CompleteShapeMove(MouseButtonEventArgs e)
    {
        if (!TryGetActiveShapeMask(out var identity, out var mask))
        {
            return false;
        }

        if (_isShapeSelectionMarquee)
        {
            // The final marquee corner comes from the release position, not the last move event,
            // so a release without a preceding move still selects correctly.
            _shapeSelectionMarqueeEnd = ClampShapePoint(CanvasToShapePoint(e.GetPosition(ShapeCanvas)));
            UpdateShapeMarqueeSelection(mask);
            _isShapeSelectionMarquee = false;
            ShapeCanvas.ReleaseMouseCapture();
            e.Handled = true;
            RefreshShapeEditorVisuals();
            return true;
        }

        if (_shapeMoveSelectionStart != null)
        {
            RequestEndShapeMoveDiagnostics("mouse-up");
            // A group move can touch several paths, so the whole mask is marked changed. A move
            // that was never real drops the press-time snapshot and removes any live preview
            // instead of creating an empty undo step.
            if (_shapeMoveChanged)
            {
                mask.MarkGeometryChanged();
                CommitShapeGeometry(identity, mask);
            }
            else
            {
                _shapeGeometryBefore = null;
                ClearLiveShapeMaskMovePreview(identity, mask);
            }

            ClearShapeMoveState();
            ShapeCanvas.ReleaseMouseCapture();
            e.Handled = true;
            RefreshShapeEditorVisuals();
            return true;
        }

        if (!_movingShapePathId.HasValue)
        {
            return false;
        }

        var movingPath = mask.Paths.FirstOrDefault(item => item.Id == _movingShapePathId.Value);
        RequestEndShapeMoveDiagnostics("mouse-up");
        // A single-anchor edit marks only its own path changed. If the path disappeared during the
        // drag, the edit is discarded like an unmoved one.
        if (_shapeMoveChanged && movingPath != null)
        {
            mask.MarkGeometryChanged(movingPath);
            CommitShapeGeometry(identity, mask);
        }
        else
        {
            _shapeGeometryBefore = null;
            ClearLiveShapeMaskMovePreview(identity, mask);
        }

        ClearShapeMoveState();
        ShapeCanvas.ReleaseMouseCapture();
        e.Handled = true;
        RefreshShapeEditorVisuals();
        return true;
    }


    /// <summary>
    /// Records where every selected anchor started and which paths own them, then captures the
    /// mouse for the drag. Selection keys whose path or index no longer exists are left out, so
    /// later moves skip them.
    /// </summary>
    private void BeginSelectedShapeAnchorsMove(string identity, PainterShapeMask mask, Point point)
    {
        var pathById = mask.Paths.ToDictionary(path => path.Id);
        _shapeMoveSelectionStart = new Dictionary<(Guid PathId, int AnchorIndex), PainterShapeAnchor>(_selectedShapeAnchors.Count);
        _shapeMoveSelectedPaths = new Dictionary<Guid, PainterShapePath>();
        foreach (var key in _selectedShapeAnchors)
        {
            if (pathById.TryGetValue(key.PathId, out var path) && key.AnchorIndex >= 0 && key.AnchorIndex < path.Anchors.Count)
            {
                _shapeMoveSelectionStart[key] = path.Anchors[key.AnchorIndex].Clone();
                _shapeMoveSelectedPaths.TryAdd(path.Id, path);
            }
        }

        _shapeMovePointerStart = point;
        _shapeMoveChanged = false;
        _shapeGeometryBefore = mask.Clone();
        // The live mask preview is used only when every anchor of every path is selected. In that
        // case the whole mask moves as one unit and the preview can offset it by the delta.
        _shapeMoveUsesLiveMaskPreview = IsWholeShapeSelected(mask);
        _shapeMoveLivePreviewIdentity = _shapeMoveUsesLiveMaskPreview ? identity : null;
        if (_shapeMoveUsesLiveMaskPreview)
        {
            PainterDebug.Write($"[Painter][ShapeMask][LiveMove][Begin] key={identity} " +
                               $"paths={mask.Paths.Count} anchors={_selectedShapeAnchors.Count}");
        }

        BeginShapeMoveDiagnostics(identity, _shapeMoveUsesLiveMaskPreview);
        ShapeCanvas.CaptureMouse();
    }

    /// <summary>
    /// Compares the counts first as a quick check, then confirms that each (path, index) pair is
    /// selected. For example, paths with 3 and 4 anchors need exactly 7 matching keys. An empty
    /// mask is never treated as fully selected.
    /// </summary>
    private bool IsWholeShapeSelected(PainterShapeMask mask)
    {
        var totalAnchors = mask.Paths.Sum(path => path.Anchors.Count);
        return totalAnchors > 0 &&
               _selectedShapeAnchors.Count == totalAnchors &&
               mask.Paths.All(path => Enumerable.Range(0, path.Anchors.Count).All(index =>
                   _selectedShapeAnchors.Contains((path.Id, index))));
    }

    /// <summary>
    /// Only anchor points are tested against the rectangle, not their handles. The selection is
    /// rebuilt from scratch.
    /// </summary>
    private void UpdateShapeMarqueeSelection(PainterShapeMask mask)
    {
        var rect = NormalizeRect(_shapeSelectionMarqueeStart, _shapeSelectionMarqueeEnd);
        _selectedShapeAnchors.Clear();
        foreach (var path in mask.Paths)
        {
            for (var i = 0; i < path.Anchors.Count; i++)
            {
                if (rect.Contains(path.Anchors[i].Point))
                {
                    _selectedShapeAnchors.Add((path.Id, i));
                }
            }
        }

        // A single selected anchor becomes the focused anchor. With several, only the path of the
        // first one enumerated is recorded and no anchor is focused. With none, the focused path
        // is cleared.
        if (_selectedShapeAnchors.Count == 1)
        {
            var selected = _selectedShapeAnchors.First();
            _selectedShapePathId = selected.PathId;
            _selectedShapeAnchorIndex = selected.AnchorIndex;
        }
        else
        {
            _selectedShapePathId = _selectedShapeAnchors.Count > 0 ? _selectedShapeAnchors.First().PathId : null;
            _selectedShapeAnchorIndex = -1;
        }
    }

    /// <summary>
    /// Despite the name, nothing is deleted here. It selects the whole path under the pointer and
    /// opens a context menu at the mouse. Deletion or conversion happens only when a menu item is
    /// clicked.
    /// </summary>
    private bool RemoveShape(MouseButtonEventArgs e)
    {
        if (!TryGetActiveShapeMask(out var identity, out var mask))
        {
            return false;
        }

        var point = ClampShapePoint(CanvasToShapePoint(e.GetPosition(ShapeCanvas)));
        var path = HitShapePath(mask, point);
        if (path == null)
        {
            return false;
        }

        _selectedShapeAnchors.Clear();
        for (var i = 0; i < path.Anchors.Count; i++)
        {
            _selectedShapeAnchors.Add((path.Id, i));
        }
        _selectedShapePathId = path.Id;
        _selectedShapeAnchorIndex = -1;
        RefreshShapeEditorVisuals();

        
        // Converting needs a closed path with at least 3 anchors, the same condition
        // `ConvertShapeToMarqueSelection` checks again.
        var convertItem = new MenuItem
        {
            Header = "Convert to Selected Area",
            Icon = new SymbolIcon(SymbolRegular.ArrowLeft20,14,false),
            IsEnabled = path.IsClosed && path.Anchors.Count >= 3
        }; 
        // The click handlers capture this path object and the identity as they were when the menu
        // opened.
        convertItem.Click += (_, _) => ConvertShapeToMarqueSelection(path); 
    
        var deleteItem = new MenuItem 
        { 
            Header = "Delete shape", 
            Icon = new SymbolIcon(SymbolRegular.Delete28,14,false),
        }; 
        deleteItem.Click += (_, _) => DeleteShape(identity, path.Id); 
    
        var menu = new ContextMenu 
        { 
            Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint, 
            PlacementTarget = ShapeCanvas 
        };
        menu.Items.Add(convertItem);
        menu.Items.Add(new Separator());
        menu.Items.Add(deleteItem);
        menu.IsOpen = true;
        e.Handled = true;
        return true;
    }
     
    /// <summary>
    /// Turns a closed shape path into a polygon marquee selection by flattening its curves into
    /// points.
    /// </summary>
    private void ConvertShapeToMarqueSelection(PainterShapePath path)
    {
        var flattened = path.GetFlattenedPoints();
        // Bỏ điểm cuối nếu trùng điểm đầu (path closed đã có loop back)
        var count = flattened.Length;
        if (count >= 2 && DistanceSquared(flattened[0], flattened[^1]) <= 0.0001)
            count -= 1;

        // For example, a closed triangle flattened to 4 points whose last point equals the first
        // drops to 3 points and is accepted. Open paths are rejected even when they have enough
        // points.
        if (!path.IsClosed || count < 3)
            return;

        // Chuyển shape points → canvas screen coordinates
        var polylineCanvas = new Point[count];
        for (var i = 0; i < count; i++)
            polylineCanvas[i] = ShapeToCanvasPoint(flattened[i]);

        SetActiveMarqueSelection(polylineCanvas, isRectangle: false);
    }
    /// <summary>
    /// Looks the mask up by the identity captured when the menu opened, so it acts on that layer
    /// even if a different mask is active now. It does nothing if the mask or path is gone.
    /// </summary>
    private void DeleteShape(string identity, Guid pathId)
    {
        if (!_session.ShapeMasks.TryGetValue(identity, out var mask))
        {
            return;
        }

        var path = mask.Paths.FirstOrDefault(item => item.Id == pathId);
        if (path == null)
        {
            return;
        }

        var before = mask.Clone();
        mask.Paths.Remove(path);
        mask.MarkGeometryChanged();
        _shapeGeometryBefore = before;
        _selectedShapePathId = null;
        _selectedShapeAnchorIndex = -1;
        // Only selection keys belonging to the deleted path are removed. Selections on other paths
        // stay.
        _selectedShapeAnchors.RemoveWhere(selected => selected.PathId == pathId);
        CommitShapeGeometry(identity, mask);
        RefreshShapeEditorVisuals();
    }

    /// <summary>
    /// Removes every path from the layer's mask as one undoable edit. It does nothing when the
    /// layer has no mask or the mask is already empty, so no empty history entry is recorded.
    /// </summary>
    private void ResetShapeMask(PainterLayerItem layer)
    {
        var identity = GetLayerIdentity(layer);
        if (!_session.ShapeMasks.TryGetValue(identity, out var mask) || mask.Paths.Count == 0)
        {
            return;
        }

        var before = mask.Clone();
        mask.Paths.Clear();
        mask.MarkGeometryChanged();
        _shapeGeometryBefore = before;
        // Draft, hover, point-edit, move and fillet states could still refer to the removed paths,
        // so all of them are cleared before committing.
        _draftShapePath = null;
        _shapeHoverPoint = null;
        _selectedShapePathId = null;
        _selectedShapeAnchorIndex = -1;
        _selectedShapeAnchors.Clear();
        ClearShapeToolPointEditState();
        ClearShapeMoveState();
        ClearShapeFilletState();
        CommitShapeGeometry(identity, mask);
        RefreshShapeEditorVisuals();
    }

    /// <summary>
    /// Callers that already took a snapshot pass `captureSnapshot` false, so the state before their
    /// wider edit is kept.
    /// </summary>
    private void RemoveShapeAnchor(
        string identity,
        PainterShapeMask mask,
        PainterShapePath path,
        int anchorIndex,
        bool captureSnapshot = true)
    {
        if (captureSnapshot)
        {
            _shapeGeometryBefore = mask.Clone();
        }

        // A path with 3 or fewer anchors is removed entirely rather than reduced below three
        // anchors.
        if (path.Anchors.Count <= 3)
        {
            mask.Paths.Remove(path);
            _selectedShapePathId = null;
            _selectedShapeAnchorIndex = -1;
            mask.MarkGeometryChanged();
        }
        else
        {
            path.Anchors.RemoveAt(anchorIndex);
            path.InvalidateGeometry();
            mask.MarkGeometryChanged(path);
            _selectedShapePathId = path.Id;
            // The focus moves to the next anchor, or the new last one. For example, removing index
            // 4 from 5 anchors leaves 4, and the focus becomes min(4,3)=3.
            _selectedShapeAnchorIndex = Math.Min(anchorIndex, path.Anchors.Count - 1);
        }

        CommitShapeGeometry(identity, mask);
        RefreshShapeEditorVisuals();
    }

    /// <summary>
    /// Inserts an anchor at parameter `t` on the segment after `segmentIndex` by splitting the
    /// cubic with de Casteljau's method. The curve keeps its shape and only gains a point.
    /// </summary>
    private void InsertShapeAnchor(string identity, PainterShapeMask mask, PainterShapePath path, int segmentIndex, double t)
    {
        if (path.Anchors.Count < 2)
        {
            return;
        }

        _shapeGeometryBefore = mask.Clone();
        // Clamping to [0.02, 0.98] keeps the new anchor from landing on top of either end anchor.
        t = Math.Clamp(t, 0.02d, 0.98d);
        var start = path.Anchors[segmentIndex];
        // For the closing segment of a closed path, the end anchor wraps to index 0, and the
        // insert at `segmentIndex+1` equals the anchor count, which appends it between the last
        // and first anchors.
        var nextIndex = (segmentIndex + 1) % path.Anchors.Count;
        var end = path.Anchors[nextIndex];
        var straightSegment = !HasControlPoint(start, false) && !HasControlPoint(end, true);

        var firstOut = Lerp(start.Point, start.OutControl, t);
        var middleStart = Lerp(start.OutControl, end.InControl, t);
        var endIn = Lerp(end.InControl, end.Point, t);
        var secondIn = Lerp(firstOut, middleStart, t);
        var secondOut = Lerp(middleStart, endIn, t);
        var insertedPoint = Lerp(secondIn, secondOut, t);

        // When `HasControlPoint` finds neither the start's outgoing nor the end's incoming
        // control, the segment is treated as straight. Handles then collapse onto their anchor
        // points and the new anchor gets none.
        start.OutControl = straightSegment ? start.Point : firstOut;
        end.InControl = straightSegment ? end.Point : endIn;
        var inserted = straightSegment
            ? new PainterShapeAnchor(insertedPoint)
            : new PainterShapeAnchor(insertedPoint, secondIn, secondOut);

        var insertIndex = segmentIndex + 1;
        path.Anchors.Insert(insertIndex, inserted);
        path.InvalidateGeometry();
        mask.MarkGeometryChanged(path);
        _selectedShapePathId = path.Id;
        _selectedShapeAnchorIndex = insertIndex;
        CommitShapeGeometry(identity, mask);
        RefreshShapeEditorVisuals();
    }

    /// <summary>
    /// Returns the first anchor within `tolerance` rather than the nearest. Paths are searched from
    /// last to first and anchors by ascending index within each path.
    /// </summary>
    private bool TryHitShapeAnchor(PainterShapeMask mask, Point point, double tolerance, out PainterShapePath path, out int anchorIndex)
    {
        var best = tolerance * tolerance;
        foreach (var candidatePath in mask.Paths.AsEnumerable().Reverse())
        {
            for (var i = 0; i < candidatePath.Anchors.Count; i++)
            {
                var distance = DistanceSquared(point, candidatePath.Anchors[i].Point);
                if (distance > best)
                {
                    continue;
                }

                path = candidatePath;
                anchorIndex = i;
                return true;
            }
        }

        path = null;
        anchorIndex = -1;
        return false;
    }

    /// <summary>
    /// Approximates each segment with 24 chords and keeps the closest point found across all paths,
    /// within `tolerance`. Open paths skip the closing segment. On equal distances, the candidate
    /// found later wins because the comparison is `&lt;=`.
    /// </summary>
    private bool TryHitBezierSegment(PainterShapeMask mask, Point point, double tolerance, out PainterShapePath path, out int segmentIndex, out double segmentT)
    {
        var best = tolerance * tolerance;
        path = null;
        segmentIndex = -1;
        segmentT = 0;

        foreach (var candidatePath in mask.Paths.AsEnumerable().Reverse())
        {
            var anchorsCount = candidatePath.Anchors.Count;
            var segmentCount = candidatePath.IsClosed ? anchorsCount : anchorsCount - 1;
            for (var i = 0; i < segmentCount; i++)
            {
                var start = candidatePath.Anchors[i];
                var end = candidatePath.Anchors[(i + 1) % anchorsCount];
                var previous = start.Point;
                var previousT = 0.0;
                const int samples = 24;
                for (var sample = 1; sample <= samples; ++sample)
                {
                    var t = sample / (double)samples;
                    var current = EvaluateCubic(start.Point, start.OutControl, end.InControl, end.Point, t);
                    var localT = ClosestPointParameter(point, previous, current);
                    var candidateDistance = DistanceSquared(point, Lerp(previous, current, localT));
                    if (candidateDistance <= best)
                    {
                        best = candidateDistance;
                        path = candidatePath;
                        segmentIndex = i;
                        // The position on the chord is mapped back to the curve parameter. For
                        // example, in chord 3, which spans t=2/24 to 3/24, a local value of 0.5
                        // gives t=2.5/24≈0.104.
                        segmentT = previousT + (t - previousT) * localT;
                    }

                    previous = current;
                    previousT = t;
                }
            }
        }

        return path != null;
    }

    /// <summary>
    /// Snaps to whichever axis the pointer has moved further along, with ties going horizontal. For
    /// example, origin (0,0) and point (5,3) give (5,0).
    /// </summary>
    private static Point ConstrainHorizontalOrVertical(Point point, Point origin)
    {
        var delta = point - origin;
        return Math.Abs(delta.X) >= Math.Abs(delta.Y)
            ? new Point(point.X, origin.Y)
            : new Point(origin.X, point.Y);
    }

    /// <summary>
    /// This is de Casteljau evaluation. For example, with control points (0,0), (0,10), (10,10) and
    /// (10,0) at t=0.5, the intermediate points reduce to (2.5,7.5) and (7.5,7.5), and the result
    /// is (5,7.5).
    /// </summary>
    private static Point EvaluateCubic(Point p0, Point p1, Point p2, Point p3, double t)
    {
        var a = Lerp(p0, p1, t);
        var b = Lerp(p1, p2, t);
        var c = Lerp(p2, p3, t);
        var d = Lerp(a, b, t);
        var e = Lerp(b, c, t);
        return Lerp(d, e, t);
    }

    private static Point Lerp(Point a, Point b, double t)
    {
        return new Point(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
    }

    /// <summary>
    /// Returns, in order, the new start handle, the split point's incoming handle, the split point,
    /// its outgoing handle and the new end handle. Together they describe the two halves of the
    /// curve.
    /// </summary>
    private static CubicSplit SplitCubic(Point p0, Point p1, Point p2, Point p3, double t)
    {
        var q0 = Lerp(p0, p1, t);
        var q1 = Lerp(p1, p2, t);
        var q2 = Lerp(p2, p3, t);
        var r0 = Lerp(q0, q1, t);
        var r1 = Lerp(q1, q2, t);
        var split = Lerp(r0, r1, t);
        return new CubicSplit(q0, r0, split, r1, q2);
    }

    /// <summary>
    /// Vectors with a squared length of 1e-6 or less, meaning a length of 0.001 or less, are too
    /// short to normalize reliably. In that case the fallback is tried, and if it is also that
    /// short, the unit X vector is returned.
    /// </summary>
    private static Vector NormalizeOrFallback(Vector vector, Vector fallback)
    {
        if (vector.LengthSquared <= 0.000001)
        {
            vector = fallback;
        }

        if (vector.LengthSquared <= 0.000001)
        {
            return new Vector(1, 0);
        }

        vector.Normalize();
        return vector;
    }

    /// <summary>
    /// Projects the point onto segment ab and clamps the result to [0,1]. For example, a=(0,0),
    /// b=(10,0) and point (4,3) give 40/100=0.4. A segment of zero length returns 0.
    /// </summary>
    private static double ClosestPointParameter(Point point, Point a, Point b)
    {
        var ab = b - a;
        if (ab.LengthSquared <= double.Epsilon)
        {
            return 0;
        }

        return Math.Clamp(Vector.Multiply(point - a, ab) / ab.LengthSquared, 0d, 1d);
    }

    /// <summary>
    /// Ends any drag without committing. It also runs when no mask is active and `ShapeCanvas` may
    /// be null, which is why the null-conditional call is used.
    /// </summary>
    private void CancelShapeMove()
    {
        RequestEndShapeMoveDiagnostics("cancel");
        if (TryGetActiveShapeMask(out var identity, out var mask))
        {
            ClearLiveShapeMaskMovePreview(identity, mask);
        }

        ClearShapeMoveState();
        ShapeCanvas?.ReleaseMouseCapture();
        RefreshShapeEditorVisuals();
    }

    /// <summary>
    /// Starts a fillet drag on an anchor of a closed path with at least 3 anchors. It stores the
    /// original path and an undo snapshot so later drag steps can rebuild the corner from them.
    /// </summary>
    private bool BeginShapeFillet(MouseButtonEventArgs e)
    {
        if (!TryGetActiveShapeMask(out var identity, out var mask))
        {
            return false;
        }

        var point = ClampShapePoint(CanvasToShapePoint(e.GetPosition(ShapeCanvas)));
        // The hit radius is 9 screen pixels converted to shape units. At a view scale of 2 that
        // gives 4.5, and the floor of 0.001 prevents division by zero.
        var tolerance = 9.0 / Math.Max(EffectiveViewScale, 0.001);
        if (!TryHitShapeAnchor(mask, point, tolerance, out var path, out var anchorIndex) ||
            !path.IsClosed || path.Anchors.Count < 3)
        {
            return false;
        }

        _shapeGeometryBefore = mask.Clone();
        _filletShapePathId = path.Id;
        _filletShapeAnchorIndex = anchorIndex;
        _filletPointerStart = point;
        _filletOriginalPath = path.Clone();
        _filletChanged = false;
        _selectedShapePathId = path.Id;
        _selectedShapeAnchorIndex = anchorIndex;
        ShapeCanvas.CaptureMouse();
        e.Handled = true;
        RefreshShapeEditorVisuals();
        return true;
    }
    #endregion
}
