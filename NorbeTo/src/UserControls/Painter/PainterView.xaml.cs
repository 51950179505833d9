/*
 * Hosts the painting surface: the constructor builds the controllers, services and debounce
 * timers, then runs a fixed set of initialization steps and hooks up toolbars, commands and
 * load/unload handling. Most state lives in one shared session object; the constructor hands it to
 * each controller, and the private properties below forward to it, so the view and its controllers
 * read and write the same values. Geometry helpers convert points between canvas space and the
 * local space of an image's shape mask, and measure distances and polygon containment. Layer
 * changes flow through the layer controller, which gets a freshly built context of canvases and
 * callbacks on each call.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using NorbeTo.Messages;
using NorbeTo.Services;
using NorbeTo.Services.Clipboard;
using NorbeTo.Services.Pulse;
using NorbeTo.UserControls.Painter.Adjustments;
using NorbeTo.UserControls.Painter.Application;
using NorbeTo.UserControls.Painter.History;
using NorbeTo.UserControls.Painter.History.Commands;
using NorbeTo.UserControls.Painter.Rendering;
using NorbeTo.UserControls.Painter.Tools;
using Wpf.Ui;

namespace NorbeTo.UserControls.Painter;

public partial class PainterView : UserControl, IPainterHistoryTarget
{
    /// <summary>
    /// Maps a canvas point into the local space of the active image shape mask. While a resize
    /// preview for the same image is in progress, the preview's offset and scale are undone.
    /// Otherwise only the image's canvas position is subtracted. For example, with Left=10,
    /// Width=200 and BeforeWidth=100, scaleX is 2 and canvas X=50 becomes (50-10)/2=20. Layers that
    /// are not images get the point back unchanged.
    /// </summary>
    private Point CanvasToShapePoint(Point point)
    {
        if (_session.ActiveShapeMaskLayer is { Kind: PainterLayerKind.Image, Target: ImageItem image })
        {
            var resize = _imageShapeMaskResizePreview;
            if (resize is not null && ReferenceEquals(resize.Image, image))
            {
                // The 0.000001 floor keeps a zero starting size from causing a division by zero.
                var scaleX = resize.Width / Math.Max(0.000001d, resize.BeforeWidth);
                var scaleY = resize.Height / Math.Max(0.000001d, resize.BeforeHeight);
                return new Point((point.X - resize.Left) / scaleX, (point.Y - resize.Top) / scaleY);
            }

            return new Point(point.X - GetCanvasCoordinate(image, Canvas.LeftProperty), point.Y - GetCanvasCoordinate(image, Canvas.TopProperty));
        }

        return point;
    }

    /// <summary>
    /// Inverse of CanvasToShapePoint, using the same resize-preview and canvas-offset cases. With
    /// Left=10, Width=200 and BeforeWidth=100, shape X=20 maps to 10+20*200/100=50, which
    /// round-trips the example above.
    /// </summary>
    private Point ShapeToCanvasPoint(Point point)
    {
        if (_session.ActiveShapeMaskLayer is { Kind: PainterLayerKind.Image, Target: ImageItem image })
        {
            var resize = _imageShapeMaskResizePreview;
            if (resize is not null && ReferenceEquals(resize.Image, image))
            {
                return new Point(
                    resize.Left + (point.X * resize.Width / Math.Max(0.000001d, resize.BeforeWidth)),
                    resize.Top + (point.Y * resize.Height / Math.Max(0.000001d, resize.BeforeHeight)));
            }

            return new Point(point.X + GetCanvasCoordinate(image, Canvas.LeftProperty), point.Y + GetCanvasCoordinate(image, Canvas.TopProperty));
        }

        return point;
    }

    /// <summary>
    /// Keeps a shape-space point inside the active mask's render size. With width 300, X=-5 becomes
    /// 0 and X=320 becomes 300. With no active shape mask, the point passes through unchanged.
    /// </summary>
    private Point ClampShapePoint(Point point)
    {
        if (!TryGetActiveShapeMask(out var identity, out _))
        {
            return point;
        }

        var (width, height) = ResolveShapeMaskRenderSize(identity);
        return new Point(Math.Clamp(point.X, 0, width), Math.Clamp(point.Y, 0, height));
    }

    /// <summary>
    /// Squared distance skips the square root; comparing squared values still orders distances
    /// correctly.
    /// </summary>
    private static double DistanceSquared(Point a, Point b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return (dx * dx) + (dy * dy);
    }

    /// <summary>
    /// Projects the point onto segment a-b, clamping t to [0,1] so the nearest point never leaves
    /// the segment. Example: a=(0,0), b=(10,0), p=(15,3) gives t=150/100=1.5, clamped to 1, so the
    /// nearest point is (10,0) and the result is 25+9=34.
    /// </summary>
    private static double DistanceToSegmentSquared(Point point, Point a, Point b)
    {
        var segment = b - a;
        var lengthSquared = segment.LengthSquared;
        // A zero-length segment would divide by zero in the projection, so it is measured as the
        // single point a.
        if (lengthSquared <= double.Epsilon)
        {
            return DistanceSquared(point, a);
        }

        var t = Math.Clamp(Vector.Multiply(point - a, segment) / lengthSquared, 0, 1);
        return DistanceSquared(point, a + (segment * t));
    }

    /// <summary>
    /// Even-odd ray casting: each edge that straddles the point's Y and lies to the right of it
    /// toggles the result. For square (0,0),(10,0),(10,10),(0,10) and point (5,5), only the edge at
    /// x=10 counts, so the result is true. An empty list returns false.
    /// </summary>
    private static bool IsPointInShape(Point point, IReadOnlyList<Point> polygon)
    {
        var inside = false;
        // j trails i, so the first pass pairs the last vertex with the first and closes the
        // polygon.
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            var pi = polygon[i];
            var pj = polygon[j];
            // The straddle test guarantees pj.Y differs from pi.Y, so the division on the next
            // line cannot be by zero.
            if ((pi.Y > point.Y) != (pj.Y > point.Y) &&
                point.X < (pj.X - pi.X) * (point.Y - pi.Y) / (pj.Y - pi.Y) + pi.X)
            {
                inside = !inside;
            }
        }

        return inside;
    }

    private PainterShapeOperation _shapeDrawingOperation = PainterShapeOperation.Combine;
    /// <summary>
    /// Anchor indices use -1 to mean no anchor.
    /// </summary>
    private int _selectedShapeAnchorIndex = -1;
    private int _shapeToolEditingAnchorIndex = -1;
    private int _movingShapeAnchorIndex = -1;
    /// <summary>
    /// Keyed by path id and anchor index, so anchors from several paths can be selected at once,
    /// and selecting the same anchor twice stores it once.
    /// </summary>
    private readonly HashSet<(Guid PathId, int AnchorIndex)> _selectedShapeAnchors = new();
    private int _filletShapeAnchorIndex = -1;

    /// <summary>
    /// These properties keep field-style names but store their values in _session, so controllers
    /// built with the same session see every change made here.
    /// </summary>
    private ImageItem? _selectedImage
    {
        get => _session.SelectedImage;
        set => _session.SelectedImage = value;
    }

    private bool _isSavingDrawing
    {
        get => _session.IsSavingDrawing;
        set => _session.IsSavingDrawing = value;
    }

    private bool _isSyncingLayerVisibility
    {
        get => _session.IsSyncingLayerVisibility;
        set => _session.IsSyncingLayerVisibility = value;
    }

    private bool _isSyncingLayerSelection
    {
        get => _session.IsSyncingLayerSelection;
        set => _session.IsSyncingLayerSelection = value;
    }

    private bool _isRebuildingPainterLayers
    {
        get => _session.IsRebuildingPainterLayers;
        set => _session.IsRebuildingPainterLayers = value;
    }

    private ImageItem? _sourceImageItem
    {
        get => _session.SourceImageItem;
        set => _session.SourceImageItem = value;
    }

    private double _painterDpiX
    {
        get => _session.PainterDpiX;
        set => _session.PainterDpiX = value;
    }

    private double _painterDpiY
    {
        get => _session.PainterDpiY;
        set => _session.PainterDpiY = value;
    }

    /// <summary>
    /// Filled and kept in sync by the layer controller through RebuildPainterLayers and
    /// SyncPainterLayerItems.
    /// </summary>
    public ObservableCollection<PainterLayerItem> PainterLayers { get; } = new ObservableCollection<PainterLayerItem>();

    private NorbeTo.UserControls.Painter.Tools.PainterToolController _toolController
    {
        get => _session.ToolController;
        set => _session.ToolController = value;
    }
    /// <summary>
    /// The single session instance passed to every controller the constructor creates.
    /// </summary>
    private readonly NorbeTo.UserControls.Painter.Application.PainterSession _session = new();
    private readonly PainterFileSaveService _fileSaveService = new();
    private readonly PainterCursorService _cursorService = new();
    private readonly FileImportService _fileImportService = new();
    private readonly NorbeTo.UserControls.Painter.Adjustments.PainterAdjustmentVisualController _adjustmentVisualController = new();
    private readonly NorbeTo.UserControls.Painter.History.HistoryService _historyService = new();
    private readonly NorbeTo.UserControls.Painter.Rendering.ExportRenderer _exportRenderer = new();
    private readonly NorbeTo.UserControls.Painter.Rendering.PainterPreviewRenderer _previewRenderer = new();
    private string _interactiveAdjustmentVisualReason = "Interactive";

    private readonly List<Point> _lassoMarquePoints = new();
    private readonly Dictionary<Guid, PainterAiGenerationLayerSelection> _aiGenerationLayerSelections = new();
    private readonly Dictionary<Guid, AiGenerationSelectionVisual> _aiGenerationSelectionVisuals = new();
    private readonly Dictionary<Guid, PainterShapeMask> _aiGenerationShapeMasks = new();
    /// <summary>
    /// Latest render scale waiting for the composite-scale timer; starts at 1.
    /// </summary>
    private double _pendingAdjustmentCompositeRenderScale = 1d;
    /// <summary>
    /// Ordinal comparison makes the identity keys exact and case-sensitive.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _shapeMaskRenderCtsByIdentity = new(StringComparer.Ordinal);
    private string _imageMoveDiagnosticsInteraction = "move";

    /// <summary>
    /// Open adjustment windows by layer id; CloseAllAdjustmentWindows runs on Unloaded.
    /// </summary>
    private readonly Dictionary<Guid, PainterAdjustmentWindowBase> _adjustmentWindows = new();
    private readonly HashSet<Guid> _interactiveAdjustmentEdits = new();

    /// <summary>
    /// InitializeComponent runs first so named elements such as Ink and the toolbars exist before
    /// any controller or initialization step touches them. Every controller gets the same _session.
    /// </summary>
    public PainterView()
    {
        InitializeComponent();
        _viewportController = new PainterViewportController(_session);
        _layerController = new PainterLayerController(_session, PainterLayerPixelTileSize);
        _adjustmentLayerController = new PainterAdjustmentLayerController(_session);
        _maskController = new PainterMaskController(_session);
        _inkStrokeEngine = new InkStrokeInteractionEngine(_session);
        _softBrushSurface = new SoftBrushSurface(_session, PainterLayerPixelTileSize, MinimumSoftBrushSpacingPx);
        _dataObjectImageImportService = new DataObjectImageImportService(_fileImportService);
        _imageController = new PainterImageController(_dataObjectImageImportService);
        _imageWorkflow = new PainterViewImageWorkflow(this);
        _historyWorkflow = new PainterViewHistoryWorkflow(this);
        // The preview service gets delegates rather than values, so each render reads the current
        // enabled flag and maximum size.
        _previewRenderService = new NorbeTo.UserControls.Painter.Application.PainterPreviewRenderService(
            Dispatcher,
            () => IsPreviewGenerationEnabled,
            () => PreviewMaxPixelSize,
            RenderPainterPreviewAsync,
            bitmap => SetCurrentValue(PreviewBitmapProperty, bitmap));
        _adjustmentPreviewService = new NorbeTo.UserControls.Painter.Application.PainterAdjustmentPreviewService(
            HasVisibleAdjustmentLayers,
            RenderAdjustmentCompositePreviewAsync,
            ApplyAdjustmentCompositePreview);
        // Background priority lets input and layout run before the debounced shape-mask render.
        _shapeMaskUpdateTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(ShapeMaskRenderDebounceMilliseconds)
        };
        _shapeMaskUpdateTimer.Tick += ShapeMaskUpdateTimer_Tick;
        _adjustmentCompositeScaleTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(AdjustmentCompositeScaleDebounceMilliseconds)
        };
        // The handler stops the timer first, so each scheduled run applies the scale once, using
        // the last value stored in _pendingAdjustmentCompositeRenderScale.
        _adjustmentCompositeScaleTimer.Tick += (_, _) =>
        {
            _adjustmentCompositeScaleTimer.Stop();
            _adjustmentVisualController.TryUpdateCompositeRenderScale(_pendingAdjustmentCompositeRenderScale);
        };

        // These steps run after the controllers exist because they depend on them; for example,
        // InitializePainterLayers calls RebuildPainterLayers, which uses _layerController.
        InitializeServices();
        InitializePainterDefaults();
        InitializePainterLayers();
        InitializeToolController();
        InitializeUiEventHandlers();
        InitializeCommandBindings();
        InitializeShortcuts();
        InitializeHistory();
        InitializeActiveStateHandlers();

        // The weak registration does not keep the view alive. The handler discards unsaved drawing
        // state when the message arrives.
        WeakReferenceMessenger.Default.Register<DiscardUnsavedDrawingsMessage>(
            this,
            (_, _) => DiscardUnsavedDrawingState());
    }


    private void InitializeServices()
    {
        // Each service comes from the App's provider; GetRequiredService throws if a service is
        // not registered.
        _clipboardImagePasteService = ((App)System.Windows.Application.Current).Services
            .GetRequiredService<IClipboardImagePasteService>();
        _snackbarService = ((App)System.Windows.Application.Current).Services.GetRequiredService<ISnackbarService>();
        _dialogManager = ((App)System.Windows.Application.Current).Services.GetRequiredService<IContentDialogManager>();
        _uiPulseService = ((App)System.Windows.Application.Current).Services.GetRequiredService<IUiPulseService>();
        InitializeAiGenerationServices();
    }

    /// <summary>
    /// FitToCurve=false keeps strokes as raw input points, and IgnorePressure=true gives every
    /// stroke a uniform 40x40 tip.
    /// </summary>
    private void InitializePainterDefaults()
    {
        BrushColor = Colors.Red;
        Ink.DefaultDrawingAttributes = new DrawingAttributes
        {
            Color = Colors.Red,
            Width = 40,
            Height = 40,
            FitToCurve = false,
            IgnorePressure = true
        };
    }

    private void InitializeUiEventHandlers()
    {
        // Every toolbar routes its selection into Tool, so the Tool property is the one place a
        // tool change takes effect.
        MoveToolbar.ToolSelected += (_, tool) => Tool = tool;

        Toolbar.ToolSelected += (_, tool) => Tool = tool;
        MarqueToolbar.ToolSelected += (_, tool) => Tool = tool;
        SoftToolbar.SoftBrushSelected += (_, _) => Tool = DrawingTool.SoftBrush;
        ShapeToolbar.ToolSelected += (_, tool) => Tool = tool;
        ShapeToolbar.OperationSelected += (_, operation) => OnShapeOperationSelected(operation);
        ShapeToolbar.SettingsChangeCommitted += (_, _) => CommitPendingShapeMaskSettingsEdit();
        // Reuses the add-image click handler, passing the image toolbar as sender and a new
        // RoutedEventArgs.
        this.ImageToolbar.AddImageRequested += (s, e) => { this.BtnAddImage_Click(this.ImageToolbar, new RoutedEventArgs()); };


        Loaded += (_, _) => { ScheduleViewScaleUpdate(); PublishRenderDrawingCallback(); UpdateRenderDiagnosticsSubscription(); SchedulePreviewRender("Loaded"); };
        // WPF runs these Unloaded handlers in the order they were added: cancel the preview,
        // cancel the adjustment preview, clear effects, stop the scale timer, then close
        // adjustment windows.
        Unloaded += (_, _) => _previewRenderService.Cancel(false, "Unloaded");
        Unloaded += (_, _) => _adjustmentPreviewService.Cancel(true, "Unloaded");
        Unloaded += (_, _) => _adjustmentVisualController.ClearEffects();
        Unloaded += (_, _) => _adjustmentCompositeScaleTimer.Stop();
        Unloaded += (_, _) => CloseAllAdjustmentWindows();

        PreviewHost.SizeChanged += (_, _) => ScheduleViewScaleUpdate();
        SizeChanged += PainterView_SizeChanged;

        Ink.StrokeCollected += Ink_StrokeCollected;
        Ink.StrokeErased += (_, _) => { };
        PreviewKeyDown += PainterView_PreviewKeyDown;

        ImageCanvas.PreviewMouseLeftButtonDown += ImageCanvas_PreviewMouseLeftButtonDown;
        ImageCanvas.MouseLeftButtonDown += ImageCanvas_MouseLeftButtonDown;
    }

    /// <summary>
    /// The same binding instances go into three collections, so paste, undo, redo, save and
    /// add-as-node have a handler on the view, on Ink and on ImageCanvas.
    /// </summary>
    private void InitializeCommandBindings()
    {
        var paste = new CommandBinding(ApplicationCommands.Paste, OnPasteExecuted, OnCanPaste);
        var undo = new CommandBinding(ApplicationCommands.Undo, OnUndoExecuted, OnCanUndo);
        var redo = new CommandBinding(ApplicationCommands.Redo, OnRedoExecuted, OnCanRedo);
        var savePainter = new CommandBinding(SaveDrawingCommand, OnSaveDrawingExecuted, OnCanSaveDrawing);
        var addRenderedImageAsNode = new CommandBinding(AddRenderedImageAsNodeCommand, OnAddRenderedImageAsNodeExecuted, OnCanAddRenderedImageAsNode);
        AddPainterCommandBindings(CommandBindings, paste, undo, redo, savePainter, addRenderedImageAsNode);
        AddPainterCommandBindings(Ink.CommandBindings, paste, undo, redo, savePainter, addRenderedImageAsNode);
        AddPainterCommandBindings(ImageCanvas.CommandBindings, paste, undo, redo, savePainter, addRenderedImageAsNode);
    }

    private static void AddPainterCommandBindings(CommandBindingCollection target, params CommandBinding[] bindings)
    {
        foreach (var binding in bindings)
        {
            target.Add(binding);
        }
    }

    private void InitializeShortcuts()
    {
        PainterShortcuts.Register(this, this, Ink, ImageCanvas, AnnotationCanvas);
    }

    /// <summary>
    /// Applies the editing mode and brush for the starting tool, then calls OnToolChanged with null
    /// arguments so tool-dependent UI matches the initial tool before the first Loaded.
    /// </summary>
    private void InitializeActiveStateHandlers()
    {
        NorbeTo.UserControls.Painter.Tools.PainterToolController.ApplyEditingMode(Ink, Tool);
        ApplyBrush();
        OnToolChanged(null, null);
        Loaded += (_, _) =>
        {
            // A layout swap sets this flag on Unloaded, so the next Loaded skips re-applying
            // active state exactly once.
            if (_skipNextLoadedActiveState)
            {
                _skipNextLoadedActiveState = false;
                PainterDebug.Write("[Painter][LayoutSwap][Loaded][SkipActiveState]");
                return;
            }

            ApplyActiveState();
        };
        Unloaded += (_, _) =>
        {
            // Set by SuppressNextUnloadPersistenceForLayoutSwap. The unload is treated as a move
            // rather than a close: nothing is saved or cleaned up, only diagnostics are detached,
            // and the following Loaded is told to skip active-state setup.
            if (_suppressNextUnloadPersistence)
            {
                _suppressNextUnloadPersistence = false;
                _skipNextLoadedActiveState = true;
                PainterDebug.Write("[Painter][LayoutSwap][Unloaded][SkipPersistence]");
                DetachRenderDiagnostics();
                return;
            }

            // On a real unload, the painter is reported closed, the drawing is saved, the render
            // callback is cleared, AI generation is cleaned up and any pending image load is
            // cancelled.
            NotifyPainterClosed();
            SaveActiveDrawing();
            SetCurrentValue(RenderDrawingAsyncProperty, null);
            CleanupAiGeneration();
            _imageController.CancelPendingLoad(_session);
            DetachRenderDiagnostics();
        };
    }

    /// <summary>
    /// One-shot flag that the next Unloaded handler consumes and clears.
    /// </summary>
    internal void SuppressNextUnloadPersistenceForLayoutSwap()
    {
        _suppressNextUnloadPersistence = true;
    }

    private void InitializePainterLayers()
    {
        RebuildPainterLayers();
    }

    private PainterDrawingLayer EnsureActiveDrawingLayer()
    {
        return _layerController.EnsureActiveDrawingLayer(PainterLayers, CreateDrawingLayerContext());
    }

    private void EnsureInkDrawingLayer()
    {
        // The stroke count shows -1 when Ink is null.
        PainterDebug.Write($"[Painter][InkLayer][EnsureForInkTool] tool={Tool} activeDrawing={(_session.ActiveDrawingLayer is null ? "null" : "present")} strokes={Ink?.Strokes.Count ?? -1}");
        _layerController.EnsureInkDrawingLayer(PainterLayers, CreateDrawingLayerContext());
    }

    private void PainterView_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (LayersPanel is null)
        {
            return;
        }

        // Collapses the layers panel below 400 pixels of width; 399 collapses it and 400 expands
        // it.
        LayersPanel.IsCollapsed = e.NewSize.Width < 400;
    }

    private void SetToolbarTool(DrawingTool tool)
    {
        // Updates the toolbar's visible selection before setting Tool, so the two stay consistent.
        Toolbar.SelectTool(tool);
        Tool = tool;
    }

    private void RefreshPainterCursor()
    {
        if (Ink is null || CanvasHost is null)
        {
            return;
        }

        // The cursor depends on the tool, on whether the soft brush is being adjusted, and on
        // brush size and view scale, so this runs again whenever any of these change.
        _cursorService.Apply(
            CanvasHost,
            Ink,
            AnnotationCanvas,
            Tool,
            _softBrushSurface.IsAdjusting,
            SoftBrushSize,
            EffectiveViewScale);
    }

    private void PainterLayer_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // While layer selection is being synced, mask-selection changes are logged and ignored so
        // that programmatic selection does not re-enter the mask selection handlers.
        if (_isSyncingLayerSelection && sender is PainterLayerItem suppressedLayer && (e.PropertyName == nameof(PainterLayerItem.IsMaskSelected) || e.PropertyName == nameof(PainterLayerItem.IsShapeMaskSelected)))
        {
            PainterDebug.Write($"[Painter][LayerSelect][MaskSelectionSuppressed] layer={suppressedLayer.DisplayName}:{suppressedLayer.Kind} key={GetLayerIdentity(suppressedLayer)} isMaskSelected={suppressedLayer.IsMaskSelected}");
            return;
        }

        // Changes made during a visibility sync, a selection sync or a rebuild come from the code
        // itself and are ignored.
        if (_isSyncingLayerVisibility || _isSyncingLayerSelection || _isRebuildingPainterLayers || sender is not PainterLayerItem layer)
        {
            return;
        }

        if (e.PropertyName == nameof(PainterLayerItem.IsVisible))
        {
            // try/finally resets the apply-visibility flag even if SetLayerVisibility throws.
            _isApplyingLayerVisibility = true;
            try
            {
                SetLayerVisibility(layer, layer.IsVisible);
            }
            finally
            {
                _isApplyingLayerVisibility = false;
            }

            // A visibility change marks the drawing dirty and schedules both an adjustment preview
            // and a save, then returns without checking mask properties.
            MarkDrawingDirty(false);
            ScheduleLayerVisibilityAdjustmentPreview(layer);
            ScheduleActiveDrawingSave();
            return;
        }

        if (e.PropertyName == nameof(PainterLayerItem.IsMaskSelected))
        {
            OnLayerMaskSelectionChanged(layer, layer.IsMaskSelected);
        }

        // A separate if rather than else-if; only one property name matches per event anyway.
        if (e.PropertyName == nameof(PainterLayerItem.IsShapeMaskSelected))
        {
            OnLayerShapeMaskSelectionChanged(layer, layer.IsShapeMaskSelected);
        }
    }

    private void UpdateLayerMaskEditingState()
    {
        // The previous value is captured so the tool is reset only when shape editing actually
        // ends, not on every call while it is off.
        var wasShapeMaskEditing = IsShapeMaskEditing;
        IsLayerMaskEditing = _session.ActiveMaskLayer is not null && _session.ActiveMask is not null;
        IsShapeMaskEditing = _session.ActiveShapeMaskLayer is not null;
        // Entering shape editing with a non-shape tool switches to ShapeMove. Leaving it while a
        // shape tool is active switches to None.
        if (IsShapeMaskEditing && !Tool.IsShapeTool())
        {
            Tool = DrawingTool.ShapeMove;
        }
        else if (!IsShapeMaskEditing && wasShapeMaskEditing && Tool.IsShapeTool())
        {
            Tool = DrawingTool.None;
        }

        RefreshShapeEditorVisuals();
    }

    private void SetLayerVisibility(PainterLayerItem layer, bool isVisible)
    {
        _layerController.SetLayerVisibility(layer, isVisible, CreateLayerStackContext());
        // After the visibility change, the input surface is re-applied for marquee and ink tools;
        // other tools are left as they are.
        if (Tool.IsMarqueTool())
        {
            PainterDebug.Write($"[Painter][Marque][LayerVisibility][RestoreInputSurface] layer={layer.DisplayName}:{layer.Kind} visible={isVisible} tool={Tool}");
            ApplyMarqueInputSurfaceState(Tool);
        }
        else if (Tool.IsInkDrawingTool())
        {
            PainterDebug.Write($"[Painter][InkLayer][LayerVisibility][KeepInputSurface] layer={layer.DisplayName}:{layer.Kind} visible={isVisible} tool={Tool}");
            ApplyInkDrawingInputSurfaceState(Tool);
        }
    }

    private void SyncPainterLayerItems()
    {
        _layerController.SyncLayerItems(PainterLayers, CreateLayerStackContext());
        UpdateDrawingGenerationState();
    }

    private void RebuildPainterLayers()
    {
        // Unlike SyncPainterLayerItems, a rebuild also resubscribes the adjustment layers.
        _layerController.RebuildLayers(PainterLayers, CreateLayerStackContext());
        SubscribeAdjustmentLayers();
        UpdateDrawingGenerationState();
    }

    private LayerStackContext CreateLayerStackContext()
    {
        // Built fresh on each call, so the bitmap width and height reflect current values. The
        // getter and setter delegates let the controller read and write live view properties, and
        // the subscribe and unsubscribe delegates attach PainterLayer_PropertyChanged to each
        // layer item.
        return new LayerStackContext(
            ImageCanvas,
            AnnotationCanvas,
            DrawingLayersCanvas,
            SoftBrushLayer,
            SoftBrushPreviewCanvas,
            MarqueCanvas,
            ShapeCanvas,
            SnapGuideCanvas,
            Ink,
            PainterBitmapWidth,
            PainterBitmapHeight,
            () => IsSelectedAreaActive,
            () => IsSoftBrushLayerVisible,
            () => IsDrawingInputSurfaceVisible,
            value => IsSoftBrushLayerVisible = value,
            value => IsDrawingInputSurfaceVisible = value,
            () => GetArrowTextController().PendingItem,
            layer => layer.PropertyChanged += PainterLayer_PropertyChanged,
            layer => layer.PropertyChanged -= PainterLayer_PropertyChanged,
            UpdateLayerMaskEditingState,
            GetOrCreateLayerMask,
            layer => _maskController.GetExistingLayerMask(layer)?.Preview,
            identity => _session.ShapeMasks.TryGetValue(identity, out var mask) ? mask.Preview : null,
            ApplyLayerMasks,
            RefreshDrawingLayerVisuals,
            rebuildLayers => RefreshLayerPreviews(rebuildLayers),
            UpdateInstruction);
    }
}
