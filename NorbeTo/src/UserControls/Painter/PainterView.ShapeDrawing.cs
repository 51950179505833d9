/*
 * Implements the pen-style shape tool that builds bezier paths on ShapeCanvas from mouse input.
 * BeginShape, UpdateShape and CompleteShape run in press, move and release order and share state
 * through the fields below. A path under construction lives only in _draftShapePath until
 * ClosePendingShape adds it to the active mask and commits it. With no draft, a press on an
 * existing anchor starts a point edit: dragging reshapes that anchor's handles, and a plain click
 * removes the anchor. A press on a segment inserts an anchor instead. CancelPendingShape and the
 * context menu abandon a draft or undo an unfinished point edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using Microsoft.Extensions.DependencyInjection;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using NorbeTo.Core;
using NorbeTo.Domain;
using NorbeTo.Services;
using NorbeTo.Services.Clipboard;
using NorbeTo.Services.Generation;
using NorbeTo.Services.Pulse;
using NorbeTo.UserControls.Painter.History.Commands;
using NorbeTo.UserControls.Painter.Application;
using NorbeTo.UserControls.Painter.Adjustments;
using NorbeTo.UserControls.Painter.Tools;
using Generation = NorbeTo.Services.Generation;
using Pulse = NorbeTo.Services.Pulse;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace NorbeTo.UserControls.Painter;
public partial class PainterView : UserControl, IPainterHistoryTarget
{
    /// <summary>
    /// The open path being drawn. It is not part of any mask's Paths, so hit tests against the mask
    /// never see it, until ClosePendingShape adds it.
    /// </summary>
    private PainterShapePath? _draftShapePath;
    /// <summary>
    /// Last pointer position in shape space, used for the hover preview toward the next anchor. It
    /// is null when no draft is active.
    /// </summary>
    private Point? _shapeHoverPoint;
    /// <summary>
    /// Clone of the mask taken when a draft or point edit starts, before any change.
    /// CancelPendingShape clears it.
    /// </summary>
    private PainterShapeMask? _shapeGeometryBefore;
    private Guid? _selectedShapePathId;
    /// <summary>
    /// True between the press that added a draft anchor and its release. This decides whether
    /// UpdateShape pulls that anchor's handles or only moves the preview.
    /// </summary>
    private bool _isShapePointerDown;
    /// <summary>
    /// Set once a draft anchor's handles were pulled past the drag threshold. CompleteShape uses it
    /// to tell a click (corner anchor) from a drag (smooth anchor).
    /// </summary>
    private bool _shapeAnchorWasDragged;
    /// <summary>
    /// Id of the committed path whose anchor is being edited by press-drag-release while no draft
    /// exists. Null outside such an edit.
    /// </summary>
    private Guid? _shapeToolEditingPathId;
    private Point _shapeToolEditingPointerStart;
    /// <summary>
    /// Clone of the edited anchor as it was at press time. CancelPendingShape restores it from
    /// here.
    /// </summary>
    private PainterShapeAnchor? _shapeToolEditingAnchorStart;
    private bool _shapeToolEditingWasDragged;
    /// <summary>
    /// True while the press that hit the first anchor of a draft with at least three anchors is
    /// held. Releasing it closes the path.
    /// </summary>
    private bool _isShapeClosingPointerDown;
    private Point _shapeClosingPointerStart;
    /// <summary>
    /// Preview objects for the segment from the last anchor to the hover point. They are cleared
    /// together with the draft on close and cancel.
    /// </summary>
    private System.Windows.Shapes.Path? _shapeHoverPreviewVisual;
    private PathFigure? _shapeHoverPreviewFigure;
    private BezierSegment? _shapeHoverPreviewSegment;
    private Guid? _movingShapePathId;
    private ShapeControlKind _movingShapeControl;
    private Point _shapeMovePointerStart;
    private PainterShapeAnchor? _shapeMoveAnchorStart;
    private Point _shapeMoveControlStart;
    private bool _shapeMoveChanged;
    private Dictionary<(Guid PathId, int AnchorIndex), PainterShapeAnchor>? _shapeMoveSelectionStart;
    private Dictionary<Guid, PainterShapePath>? _shapeMoveSelectedPaths;
    private string? _shapeMoveLivePreviewIdentity;
    private bool _shapeMoveUsesLiveMaskPreview;
    private bool _isShapeSelectionMarquee;
    private Point _shapeSelectionMarqueeStart;
    private Point _shapeSelectionMarqueeEnd;
    private System.Windows.Shapes.Rectangle? _shapeSelectionMarqueeVisual;
    private Guid? _filletShapePathId;
    private Point _filletPointerStart;
    private PainterShapePath? _filletOriginalPath;
    private bool _filletChanged;
    private PainterLayerItem _shownLayerMask;
    private bool _isAddingRenderedImageAsNode;
    private const int LayerPreviewMaxPixels = 96;
    private const int AdjustmentCompositeScaleDebounceMilliseconds = 120;
    private const double AiGenerationSelectionMarginPixels = 64d;
    private const int ShapeMaskRenderDebounceMilliseconds = 35;
    private bool _isApplyingLayerVisibility;
    private ShapeMaskSettingsEdit _pendingShapeMaskSettingsEdit;
    private ImageShapeMaskResizePreview _imageShapeMaskResizePreview;
    private IClipboardImagePasteService _clipboardImagePasteService;
    private ISnackbarService _snackbarService;
    private IContentDialogManager _dialogManager;
    private IUiPulseService _uiPulseService;
    private readonly PainterViewportController _viewportController;
    private readonly PainterLayerController _layerController;
    private readonly PainterAdjustmentLayerController _adjustmentLayerController;
    private readonly PainterImageController _imageController;
    private readonly PainterMaskController _maskController;
    private readonly InkStrokeInteractionEngine _inkStrokeEngine;
    private PainterArrowTextController _arrowTextController;
    private readonly SoftBrushSurface _softBrushSurface;
    private readonly PainterPreviewRenderService _previewRenderService;
    private readonly PainterAdjustmentPreviewService _adjustmentPreviewService;
    private DispatcherOperation? _interactiveAdjustmentVisualUpdate;
    private readonly DataObjectImageImportService _dataObjectImageImportService;
    private readonly PainterViewImageWorkflow _imageWorkflow;
    private readonly PainterViewHistoryWorkflow _historyWorkflow;
    private Point? _rectangleMarqueStart;
    private Shape? _activeMarquePulseShape;
    private Point[]? _activeMarqueSelectionPoints;
    private Rect _activeMarqueSelectionBounds;
    private bool _activeMarqueSelectionIsRectangle;
    private Guid? _activeAiGenerationSelectionLayerId;
    private bool _isPromotingSelectedAreaToAiLayer;
    private MarqueSelectionState _marqueSelectionState;
    private readonly DispatcherTimer _shapeMaskUpdateTimer;
    private readonly DispatcherTimer _adjustmentCompositeScaleTimer;
    private IGenerationPainterPresenterService _generationPainterPresenter;
    private const double RenderDiagnosticsSlowFrameThresholdMs = 33.4;
    private const double RenderDiagnosticsMinLoggedFps = 55d;
    private bool _renderDiagnosticsAttached;
    private long _renderDiagnosticsWindowStartTicks;
    private long _lastRenderDiagnosticsFrameTicks;
    private int _renderDiagnosticsFrames;
    private int _renderDiagnosticsSlowFrames;
    private double _renderDiagnosticsMaxFrameMs;
    private long _lastViewportDiagnosticsLogTicks;
    private int _viewportWheelEvents;
    private int _viewportPanEvents;
    private int _viewportScaleUpdates;
    private double _viewportScaleUpdateMs;
    private double _viewportInteractionMs;
    private bool _panRenderDiagnosticsActive;
    private bool _panRenderDiagnosticsEndPending;
    private long _panRenderDiagnosticsStartedTicks;
    private long _panRenderDiagnosticsLastRequestTicks;
    private long _panRenderDiagnosticsOldestPendingRequestTicks;
    private long _panRenderDiagnosticsLastLoggedTicks;
    private long _panRenderDiagnosticsRequestSerial;
    private long _panRenderDiagnosticsRenderedSerial;
    private int _panRenderDiagnosticsRequests;
    private int _panRenderDiagnosticsFrames;
    private int _panRenderDiagnosticsRenderedBatches;
    private int _panRenderDiagnosticsSlowFrames;
    private double _panRenderDiagnosticsHandlerTotalMs;
    private double _panRenderDiagnosticsHandlerMaxMs;
    private double _panRenderDiagnosticsLatestLatencyTotalMs;
    private double _panRenderDiagnosticsLatestLatencyMaxMs;
    private double _panRenderDiagnosticsOldestLatencyMaxMs;
    private double _panRenderDiagnosticsFrameGapMaxMs;
    private double _panRenderDiagnosticsRequestedHorizontal;
    private double _panRenderDiagnosticsRequestedVertical;
    private bool _shapeMoveDiagnosticsActive;
    private bool _shapeMoveDiagnosticsEndPending;
    private bool _shapeMoveDiagnosticsHadAdjustment;
    private bool _shapeMoveDiagnosticsUsesLivePreview;
    private string? _shapeMoveDiagnosticsIdentity;
    private long _shapeMoveDiagnosticsStartedTicks;
    private long _shapeMoveDiagnosticsLastRequestTicks;
    private long _shapeMoveDiagnosticsOldestPendingTicks;
    private long _shapeMoveDiagnosticsRequestSerial;
    private long _shapeMoveDiagnosticsRenderedSerial;
    private int _shapeMoveDiagnosticsUpdates;
    private int _shapeMoveDiagnosticsRenderedBatches;
    private int _shapeMoveDiagnosticsFrames;
    private int _shapeMoveDiagnosticsSlowFrames;
    private double _shapeMoveDiagnosticsUpdateTotalMs;
    private double _shapeMoveDiagnosticsUpdateMaxMs;
    private double _shapeMoveDiagnosticsBrushTotalMs;
    private double _shapeMoveDiagnosticsBrushMaxMs;
    private double _shapeMoveDiagnosticsSamplerTotalMs;
    private double _shapeMoveDiagnosticsSamplerMaxMs;
    private double _shapeMoveDiagnosticsLatencyTotalMs;
    private double _shapeMoveDiagnosticsLatencyMaxMs;
    private double _shapeMoveDiagnosticsFrameGapMaxMs;
    private double _shapeMoveDiagnosticsStartWorkingSetMb;
    private bool _imageMoveDiagnosticsActive;
    private bool _imageMoveDiagnosticsEndPending;
    private bool _imageMoveDiagnosticsHadAdjustment;
    private bool _imageMoveDiagnosticsRefreshedMasks;
    private bool _imageMoveDiagnosticsSuspendedCompositeCache;
    private bool _imageMoveDiagnosticsKeptCompositeCacheForZoom;
    private string? _imageMoveDiagnosticsIdentity;
    private ImageItem _imageMoveDiagnosticsImage;
    private long _imageMoveDiagnosticsStartedTicks;
    private long _imageMoveDiagnosticsLastRequestTicks;
    private long _imageMoveDiagnosticsOldestPendingTicks;
    private long _imageMoveDiagnosticsRequestSerial;
    private long _imageMoveDiagnosticsRenderedSerial;
    private int _imageMoveDiagnosticsUpdates;
    private int _imageMoveDiagnosticsInputUpdates;
    private int _imageMoveDiagnosticsRenderedBatches;
    private int _imageMoveDiagnosticsFrames;
    private int _imageMoveDiagnosticsSlowFrames;
    private int _imageMoveDiagnosticsPixelWidth;
    private int _imageMoveDiagnosticsPixelHeight;
    private int _imageMoveDiagnosticsLayoutPasses;
    private long _imageMoveDiagnosticsLayoutCoalescedMax;
    private double _imageMoveDiagnosticsWidth;
    private double _imageMoveDiagnosticsHeight;
    private double _imageMoveDiagnosticsLastLeft;
    private double _imageMoveDiagnosticsLastTop;
    private double _imageMoveDiagnosticsUpdateTotalMs;
    private double _imageMoveDiagnosticsUpdateMaxMs;
    private double _imageMoveDiagnosticsSnapTotalMs;
    private double _imageMoveDiagnosticsSnapMaxMs;
    private double _imageMoveDiagnosticsMaskTotalMs;
    private double _imageMoveDiagnosticsMaskMaxMs;
    private double _imageMoveDiagnosticsLatencyTotalMs;
    private double _imageMoveDiagnosticsLatencyMaxMs;
    private double _imageMoveDiagnosticsOldestLatencyMaxMs;
    private double _imageMoveDiagnosticsFrameGapMaxMs;
    private double _imageMoveDiagnosticsLayoutLatencyTotalMs;
    private double _imageMoveDiagnosticsLayoutLatencyMaxMs;
    private double _imageMoveDiagnosticsLayoutOldestLatencyMaxMs;
    private double _imageMoveDiagnosticsLayoutActualWidth;
    private double _imageMoveDiagnosticsLayoutActualHeight;
    private double _imageMoveDiagnosticsStartWorkingSetMb;
    private double _imageMoveDiagnosticsMaxWorkingSetMb;
    private double _imageMoveDiagnosticsStartPrivateMemoryMb;
    private double _imageMoveDiagnosticsMaxPrivateMemoryMb;
    private double _imageMoveDiagnosticsStartManagedMemoryMb;
    private double _imageMoveDiagnosticsMaxManagedMemoryMb;
    private int _imageMoveDiagnosticsStartGen0Collections;
    private int _imageMoveDiagnosticsStartGen1Collections;
    private int _imageMoveDiagnosticsStartGen2Collections;
    private bool _suppressPainterSurfaceSizeChanged;
    private bool _isSyncingShapeMaskSettings;
    private int _renderOperationDepth;
    private bool _suppressNextUnloadPersistence;
    private bool _skipNextLoadedActiveState;
    private bool _isPainterOpenNotified;
    private Guid? _notifiedPainterDrawingKey;
    private ImageItemResizeAdorner? _imageResizeAdorner;
    private AdornerLayer? _imageResizeAdornerLayer;
    private const double MinimumSoftBrushSpacingPx = 1d;
    private const int PainterLayerPixelTileSize = 256;

    /// <summary>
    /// Handles a press with the shape tool, in this priority: closing the draft, editing or
    /// splitting an existing path (only when no draft exists), then appending an anchor to the
    /// draft. Returns false when no shape mask is active, so the caller can handle the event
    /// otherwise.
    /// </summary>
    private bool BeginShape(MouseButtonEventArgs e)
    {
        if (!TryGetActiveShapeMask(out string identity, out PainterShapeMask? mask))
        {
            return false;
        }

        Point point = ClampShapePoint(CanvasToShapePoint(e.GetPosition(ShapeCanvas)));
        // Hit radius is a fixed screen distance converted to shape units. At view scale 2 it is
        // 4.5 units, compared squared as 20.25. Max keeps a zero scale from dividing by zero,
        // giving 9000 units instead.
        double anchorHitRadius = 9d / Math.Max(EffectiveViewScale, 0.001d);

        // Tested first, so a click near the first anchor of a draft of three or more anchors
        // closes the path instead of adding a duplicate anchor on top of it.
        if (_draftShapePath?.Anchors is { Count: >= 3 } && DistanceSquared(point, _draftShapePath.Anchors[0].Point) <= anchorHitRadius * anchorHitRadius)
        {
            _isShapeClosingPointerDown = true;
            // The press point, not the anchor position, is the origin for the closing drag
            // measured in UpdateShape.
            _shapeClosingPointerStart = point;
            _selectedShapePathId = _draftShapePath.Id;
            _selectedShapeAnchorIndex = 0;
            _shapeHoverPoint = _draftShapePath.Anchors[0].Point;
            // Capture keeps move and release events on the canvas even when the pointer leaves it
            // during the drag.
            ShapeCanvas.CaptureMouse();
            e.Handled = true;
            RefreshShapeEditorVisuals();
            return true;
        }

        if (_draftShapePath is null)
        {
            // The anchor and segment tests use 8 screen pixels, slightly tighter than the 9 used
            // for closing a draft.
            double hitTolerance = 8d / Math.Max(EffectiveViewScale, 0.001d);
            // An anchor hit wins over a segment hit, so clicking on an anchor never inserts a new
            // one next to it.
            if (TryHitShapeAnchor(mask, point, hitTolerance, out PainterShapePath existingPath, out int existingAnchorIndex))
            {
                _shapeGeometryBefore = mask.Clone();
                _shapeToolEditingPathId = existingPath.Id;
                _shapeToolEditingAnchorIndex = existingAnchorIndex;
                _shapeToolEditingPointerStart = point;
                // The clone is kept so CancelPendingShape can put the anchor back exactly, even
                // after its handles were changed in place.
                _shapeToolEditingAnchorStart = existingPath.Anchors[existingAnchorIndex].Clone();
                _shapeToolEditingWasDragged = false;
                _selectedShapePathId = existingPath.Id;
                _selectedShapeAnchorIndex = existingAnchorIndex;
                ShapeCanvas.CaptureMouse();
                e.Handled = true;
                RefreshShapeEditorVisuals();
                return true;
            }

            // A segment hit splits the segment at parameter t after anchor leftAnchorIndex. It
            // finishes at once, without capture or a pending press state.
            if (TryHitBezierSegment(mask, point, hitTolerance, out existingPath, out int leftAnchorIndex, out double t))
            {
                InsertShapeAnchor(identity, mask, existingPath, leftAnchorIndex, t);
                e.Handled = true;
                return true;
            }
        }

        // Reached both when no hit was found and when a draft already exists. Only the first
        // anchor of a draft takes the snapshot, so it reflects the mask before the whole draft.
        if (_draftShapePath is null)
        {
            _shapeGeometryBefore = mask.Clone();
            // The new path starts open. ClosePendingShape sets IsClosed when the draft is
            // finished.
            _draftShapePath = new PainterShapePath(Array.Empty<PainterShapeAnchor>(), false, null, _shapeDrawingOperation);
        }

        // With Shift held, the new anchor is snapped to the horizontal or vertical line through
        // the previous anchor.
        if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0 && _draftShapePath.Anchors.Count > 0)
        {
            point = ConstrainHorizontalOrVertical(point, _draftShapePath.Anchors[^1].Point);
        }

        // A new anchor has no dragged handles yet. UpdateShape may pull them out while the button
        // stays down.
        var anchor = new PainterShapeAnchor(point);
        _draftShapePath.Anchors.Add(anchor);
        _draftShapePath.InvalidateGeometry();
        _selectedShapePathId = _draftShapePath.Id;
        _selectedShapeAnchorIndex = _draftShapePath.Anchors.Count - 1;
        _isShapePointerDown = true;
        _shapeAnchorWasDragged = false;
        _shapeHoverPoint = point;
        ShapeCanvas.CaptureMouse();
        e.Handled = true;
        RefreshShapeEditorVisuals();
        return true;
    }

    /// <summary>
    /// Handles pointer moves in the same priority as BeginShape: point edit, then closing drag,
    /// then draft anchor drag or hover preview. It returns false when no point edit or draft is in
    /// progress.
    /// </summary>
    private bool UpdateShape(MouseEventArgs e)
    {
        if (_shapeToolEditingPathId is Guid shapeToolEditingPathId &&
            _shapeToolEditingAnchorStart is not null &&
            TryGetActiveShapeMask(out _, out PainterShapeMask? editMask))
        {
            PainterShapePath? shapeToolPath = editMask.Paths.FirstOrDefault(path => path.Id == shapeToolEditingPathId);
            // A missing path or out-of-range index returns false without marking the event
            // handled, so a stale point edit does nothing.
            if (shapeToolPath is null || _shapeToolEditingAnchorIndex < 0 || _shapeToolEditingAnchorIndex >= shapeToolPath.Anchors.Count)
            {
                return false;
            }

            // The delta is measured from the press point, not the anchor. Moves under 2 screen
            // pixels leave the anchor unchanged, so a plain click is still treated as removal on
            // release.
            Vector shapeToolDelta = ClampShapePoint(CanvasToShapePoint(e.GetPosition(ShapeCanvas))) - _shapeToolEditingPointerStart;
            double shapeToolThreshold = 2d / Math.Max(EffectiveViewScale, 0.001d);
            if (shapeToolDelta.LengthSquared >= shapeToolThreshold * shapeToolThreshold)
            {
                PainterShapeAnchor anchor = shapeToolPath.Anchors[_shapeToolEditingAnchorIndex];
                // Handles are set mirrored around the anchor. For an anchor at (10,10) and a delta
                // of (5,0), OutControl becomes (15,10) and InControl becomes (5,10).
                anchor.OutControl = anchor.Point + shapeToolDelta;
                anchor.InControl = anchor.Point - shapeToolDelta;
                shapeToolPath.InvalidateGeometry();
                _shapeToolEditingWasDragged = true;
                RefreshShapeEditorVisuals();
            }

            e.Handled = true;
            return true;
        }

        if (_draftShapePath is null)
        {
            return false;
        }

        Point point = ClampShapePoint(CanvasToShapePoint(e.GetPosition(ShapeCanvas)));

        if (_isShapeClosingPointerDown)
        {
            // Dragging while the closing press is held shapes only the first anchor's incoming
            // handle, which is the handle of the segment that will close the path.
            PainterShapeAnchor closingAnchor = _draftShapePath.Anchors[0];
            Vector closingDelta = point - _shapeClosingPointerStart;
            double closingThreshold = 2d / Math.Max(EffectiveViewScale, 0.001d);
            if (closingDelta.LengthSquared >= closingThreshold * closingThreshold)
            {
                closingAnchor.InControl = closingAnchor.Point + closingDelta;
                _draftShapePath.InvalidateGeometry();
                RefreshShapeEditorVisuals();
            }

            e.Handled = true;
            return true;
        }

        // Shift only constrains the hover preview here. While the button is down the point drives
        // handles, not a new anchor, so no snapping is applied.
        if (!_isShapePointerDown && (Keyboard.Modifiers & ModifierKeys.Shift) != 0 && _draftShapePath.Anchors.Count > 0)
        {
            point = ConstrainHorizontalOrVertical(point, _draftShapePath.Anchors[^1].Point);
        }

        _shapeHoverPoint = point;
        bool shapeChanged = false;

        // The drag threshold is measured from the anchor itself. Once crossed,
        // _shapeAnchorWasDragged stays set for the rest of the press.
        if (_isShapePointerDown && _selectedShapeAnchorIndex >= 0)
        {
            PainterShapeAnchor anchor = _draftShapePath.Anchors[_selectedShapeAnchorIndex];
            Vector delta = point - anchor.Point;
            double threshold = 2d / Math.Max(EffectiveViewScale, 0.001d);
            if (delta.LengthSquared >= threshold * threshold)
            {
                _shapeAnchorWasDragged = true;
                // OutControl follows the pointer and InControl is mirrored. For an anchor at
                // (10,10) and the pointer at (14,13), the result is out (14,13) and in (6,7).
                anchor.OutControl = point;
                anchor.InControl = anchor.Point - delta;
                _draftShapePath.InvalidateGeometry();
                shapeChanged = true;
            }
        }

        e.Handled = true;
        // A full editor refresh happens only when geometry changed. Plain hover only updates the
        // lightweight preview visual.
        if (shapeChanged)
        {
            RefreshShapeEditorVisuals();
        }
        else
        {
            UpdateShapeHoverPreviewVisual();
        }

        return true;
    }

    /// <summary>
    /// Handles release. It finishes a closing press, commits or removes a point edit, or settles
    /// the anchor just placed in the draft.
    /// </summary>
    private bool CompleteShape(MouseButtonEventArgs e)
    {
        if (_isShapeClosingPointerDown &&
            _draftShapePath is { Anchors.Count: >= 3 } &&
            TryGetActiveShapeMask(out string identity, out PainterShapeMask? mask))
        {
            ClosePendingShape(identity, mask, _draftShapePath);
            e.Handled = true;
            return true;
        }

        // Release after a point edit. A drag commits the reshaped geometry, while a click without
        // drag removes the pressed anchor.
        if (_shapeToolEditingPathId is Guid shapeToolEditingPathId &&
            TryGetActiveShapeMask(out string editIdentity, out PainterShapeMask? editMask))
        {
            PainterShapePath? path = editMask.Paths.FirstOrDefault(item => item.Id == shapeToolEditingPathId);
            if (path is not null)
            {
                if (_shapeToolEditingWasDragged)
                {
                    editMask.MarkGeometryChanged(path);
                    CommitShapeGeometry(editIdentity, editMask);
                }
                else
                {
                    RemoveShapeAnchor(editIdentity, editMask, path, _shapeToolEditingAnchorIndex, false);
                }
            }

            // Point edit state is cleared in both outcomes, and even when the path has disappeared
            // meanwhile.
            ClearShapeToolPointEditState();
            ShapeCanvas.ReleaseMouseCapture();
            e.Handled = true;
            RefreshShapeEditorVisuals();
            return true;
        }

        if (!_isShapePointerDown)
        {
            return false;
        }

        _isShapePointerDown = false;
        // An anchor that was clicked but not dragged gets both handles collapsed onto its point,
        // which makes it a sharp corner.
        if (!_shapeAnchorWasDragged && _draftShapePath is not null && _selectedShapeAnchorIndex >= 0 && _selectedShapeAnchorIndex < _draftShapePath.Anchors.Count)
        {
            PainterShapeAnchor anchor = _draftShapePath.Anchors[_selectedShapeAnchorIndex];
            anchor.InControl = anchor.Point;
            anchor.OutControl = anchor.Point;
        }

        ShapeCanvas.ReleaseMouseCapture();
        e.Handled = true;
        RefreshShapeEditorVisuals();
        return true;
    }

    /// <summary>
    /// Offers Close and Remove for the current draft. Without a draft it returns false and shows
    /// nothing.
    /// </summary>
    private bool ShowShapeContextMenu(MouseButtonEventArgs e)
    {
        if (_draftShapePath is null)
        {
            return false;
        }

        // Capture is released and the press flags are cleared first, so a press interrupted by the
        // menu does not keep dragging handles afterwards.
        ShapeCanvas.ReleaseMouseCapture();
        _isShapePointerDown = false;
        _isShapeClosingPointerDown = false;

        System.Windows.Controls.MenuItem closeMenuItem = new()
        {
            Header = "Close",
            Icon = new SymbolIcon(SymbolRegular.MapPin16),
            IsEnabled = _draftShapePath.Anchors.Count >= 3,
        };
        closeMenuItem.Click += (_, _) => TryClosePendingShape();

        System.Windows.Controls.MenuItem removeMenuItem = new()
        {
            Header = "Remove",
            Icon = new SymbolIcon(SymbolRegular.Delete16),
        };
        // Remove discards the draft through CancelPendingShape.
        removeMenuItem.Click += (_, _) => TryRemovePendingShape();

        System.Windows.Controls.ContextMenu? contextMenu = new()
        {
            Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint,
            PlacementTarget = ShapeCanvas,
        };
        contextMenu.Items.Add(closeMenuItem);
        contextMenu.Items.Add(removeMenuItem);
        contextMenu.IsOpen = true;
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Closes the draft only if it has at least three anchors and a shape mask is active. Otherwise
    /// it returns false and leaves the draft untouched.
    /// </summary>
    private bool TryClosePendingShape()
    {
        if (_draftShapePath is not { Anchors.Count: >= 3 } ||
            !TryGetActiveShapeMask(out string identity, out PainterShapeMask? mask))
        {
            return false;
        }

        ClosePendingShape(identity, mask, _draftShapePath);
        return true;
    }

    /// <summary>
    /// Finishes a draft: marks it closed, adds it to the mask, selects its first anchor, and resets
    /// every draft and preview field before committing.
    /// </summary>
    private void ClosePendingShape(string identity, PainterShapeMask mask, PainterShapePath draft)
    {
        draft.IsClosed = true;
        draft.InvalidateGeometry();
        mask.Paths.Add(draft);
        // The geometry is invalidated and marked changed after IsClosed is set, so the closing
        // segment is included in the committed shape.
        mask.MarkGeometryChanged(draft);
        _selectedShapePathId = draft.Id;
        _selectedShapeAnchorIndex = 0;
        _draftShapePath = null;
        _shapeHoverPoint = null;
        _shapeHoverPreviewVisual = null;
        _shapeHoverPreviewFigure = null;
        _shapeHoverPreviewSegment = null;
        _isShapePointerDown = false;
        _isShapeClosingPointerDown = false;
        _shapeAnchorWasDragged = false;
        // The commit runs after the draft fields are reset, so the draft no longer counts as
        // pending while the mask is committed and the visuals are refreshed.
        CommitShapeGeometry(identity, mask);
        ShapeCanvas.ReleaseMouseCapture();
        RefreshShapeEditorVisuals();
    }

    /// <summary>
    /// Returns false when there is neither a draft nor a point edit to cancel.
    /// </summary>
    private bool TryRemovePendingShape()
    {
        if (_draftShapePath is null && _shapeToolEditingPathId is null)
        {
            return false;
        }

        CancelPendingShape();
        return true;
    }

    /// <summary>
    /// Abandons whatever is pending. A point edit gets its anchor restored from the press-time
    /// clone, and the draft is dropped without ever being added to the mask.
    /// </summary>
    private void CancelPendingShape()
    {
        if (_shapeToolEditingPathId is Guid shapeToolEditingPathId &&
            _shapeToolEditingAnchorStart is not null &&
            TryGetActiveShapeMask(out _, out PainterShapeMask? editMask))
        {
            PainterShapePath? editPath = editMask.Paths.FirstOrDefault(item => item.Id == shapeToolEditingPathId);
            if (editPath is not null &&
                _shapeToolEditingAnchorIndex >= 0 &&
                _shapeToolEditingAnchorIndex < editPath.Anchors.Count)
            {
                // The anchor is replaced by a fresh clone of the saved start, so the stored
                // snapshot is not shared with the live path.
                editPath.Anchors[_shapeToolEditingAnchorIndex] = _shapeToolEditingAnchorStart.Clone();
                editPath.InvalidateGeometry();
            }
        }

        ClearShapeToolPointEditState();
        _draftShapePath = null;
        _shapeHoverPoint = null;
        _shapeHoverPreviewVisual = null;
        _shapeHoverPreviewFigure = null;
        _shapeHoverPreviewSegment = null;
        _shapeGeometryBefore = null;
        _isShapePointerDown = false;
        _isShapeClosingPointerDown = false;
        _shapeAnchorWasDragged = false;
        // The null-conditional allows cancelling when ShapeCanvas is not available.
        ShapeCanvas?.ReleaseMouseCapture();
        RefreshShapeEditorVisuals();
    }

    /// <summary>
    /// Resets only the point edit fields. The index -1 is the value that UpdateShape's range check
    /// rejects.
    /// </summary>
    private void ClearShapeToolPointEditState()
    {
        _shapeToolEditingPathId = null;
        _shapeToolEditingAnchorIndex = -1;
        _shapeToolEditingAnchorStart = null;
        _shapeToolEditingWasDragged = false;
    }
}
