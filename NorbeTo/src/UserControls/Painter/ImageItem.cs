/*
 * Implements an image layer control that sits on a Canvas inside a PainterView and can be
 * selected, locked, removed through a context menu, moved and resized. A left press arms a move,
 * which only starts once the pointer travels more than 2 units. During the move a
 * TranslateTransform shows the snapped position. On mouse up or capture loss the final
 * Canvas.Left/Top are written, and the start geometry goes to CommitImageGeometryChanged. Resizing
 * is driven by BeginResize, then ResizeSide or ResizeCorner, then EndResize; input only queues the
 * latest rectangle, and a CompositionTarget.Rendering handler applies it once per frame. Both
 * gestures share the _history* start fields and _canvas, and route snapping, overlays, previews
 * and diagnostics through the ancestor PainterView.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace NorbeTo.UserControls.Painter;

public class ImageItem : Control
{
    public static readonly DependencyProperty SourceProperty =
        DependencyProperty.Register(
            nameof(Source),
            typeof(ImageSource),
            typeof(ImageItem),
            new FrameworkPropertyMetadata()
        );
    public static readonly DependencyProperty ImageOpacityMaskProperty =
        DependencyProperty.Register(
            nameof(ImageOpacityMask),
            typeof(Brush),
            typeof(ImageItem),
            new FrameworkPropertyMetadata()
        );

    /// <summary>
    /// Registered with a change callback, so both selecting and deselecting update the resize
    /// adorner through the ancestor PainterView. The default is false.
    /// </summary>
    public static readonly DependencyProperty IsSelectedProperty =
        DependencyProperty.Register(
            nameof(IsSelected),
            typeof(bool),
            typeof(ImageItem),
            new FrameworkPropertyMetadata(false, OnIsSelectedChanged)
        );

    /// <summary>
    /// When true, Remove and BeginResize return without acting, a left press deselects the item
    /// instead of arming a move, and the Remove menu entry is hidden.
    /// </summary>
    public static readonly DependencyProperty IsLockedProperty =
        DependencyProperty.Register(
            nameof(IsLocked),
            typeof(bool),
            typeof(ImageItem),
            new FrameworkPropertyMetadata(false)
        );

    public static readonly DependencyProperty IsDocumentSourceProperty =
        DependencyProperty.Register(
            nameof(IsDocumentSource),
            typeof(bool),
            typeof(ImageItem),
            new FrameworkPropertyMetadata(false)
        );

    /// <summary>
    /// Lower bound for the width in ResizeSide and ResizeCorner and for the height in ResizeSide;
    /// the default is 24. ResizeCorner instead bounds the height at MinImageSize / aspect, so a
    /// wide image can end up shorter than this.
    /// </summary>
    public static readonly DependencyProperty MinImageSizeProperty =
        DependencyProperty.Register(
            nameof(MinImageSize),
            typeof(double),
            typeof(ImageItem),
            new FrameworkPropertyMetadata(24.0)
        );

    /// <summary>
    /// Points the default style key at this type, so the theme style for ImageItem supplies the
    /// template whose PART_Image element is read in OnApplyTemplate.
    /// </summary>
    static ImageItem()
    {
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(ImageItem),
            new FrameworkPropertyMetadata(typeof(ImageItem)));
    }

    /// <summary>
    /// Listens with handledEventsToo, and OnRequestBringIntoView marks the event handled. A
    /// bring-into-view request raised from the item, such as one that can follow the Focus() call
    /// in OnLmbDown, therefore stops here and does not reach ancestor scroll containers.
    /// </summary>
    public ImageItem()
    {
        AddHandler(RequestBringIntoViewEvent, new RequestBringIntoViewEventHandler(OnRequestBringIntoView), true);
    }

    public ImageSource Source
    {
        get => (ImageSource)GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    public ImageSource OriginalSource { get; set; }

    internal ImageSource SourceMaskPreviewBaseSource { get; set; }

    internal System.Windows.Media.Imaging.WriteableBitmap SourceMaskPreviewBitmap { get; set; }

    internal byte[] SourceMaskPreviewBasePixels { get; set; }

    internal int SourceMaskPreviewBaseStride { get; set; }

    internal int SourceMaskPreviewMaskVersion { get; set; } = -1;

    internal System.Windows.Media.Imaging.BitmapSource LayerThumbnailPreview { get; set; }

    internal ImageSource LayerThumbnailPreviewSource { get; set; }

    internal double LayerThumbnailPreviewWidth { get; set; }

    internal double LayerThumbnailPreviewHeight { get; set; }

    public string LayerName { get; set; }

    public Brush ImageOpacityMask
    {
        get => (Brush)GetValue(ImageOpacityMaskProperty);
        set => SetValue(ImageOpacityMaskProperty, value);
    }

    public bool IsSelected
    {
        get => (bool)GetValue(IsSelectedProperty);
        set => SetValue(IsSelectedProperty, value);
    }

    /// <summary>
    /// If the item is already under a PainterView, the adorner is updated at once for both
    /// selection and deselection.
    /// </summary>
    private static void OnIsSelectedChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        if (dependencyObject is not ImageItem image)
        {
            return;
        }

        var painter = FindAncestor<PainterView>(image);
        if (painter != null)
        {
            painter.UpdateImageResizeAdorner(image, (bool)e.NewValue);
            return;
        }

        // With no painter yet, only a selection is retried, once, at Loaded priority, by which
        // time the item may have been attached. A deselection without a painter is dropped, and a
        // retry that still finds no painter does nothing.
        if ((bool)e.NewValue)
        {
            image.Dispatcher.BeginInvoke(
                new Action(() => FindAncestor<PainterView>(image)?.UpdateImageResizeAdorner(image, true)),
                System.Windows.Threading.DispatcherPriority.Loaded
            );
        }
    }

    public bool IsLocked
    {
        get => (bool)GetValue(IsLockedProperty);
        set => SetValue(IsLockedProperty, value);
    }

    public bool IsDocumentSource
    {
        get => (bool)GetValue(IsDocumentSourceProperty);
        set => SetValue(IsDocumentSourceProperty, value);
    }

    public double MinImageSize
    {
        get => (double)GetValue(MinImageSizeProperty);
        set => SetValue(MinImageSizeProperty, value);
    }

    /// <summary>
    /// Recreated each time EnsureContextMenu runs and shown or collapsed in OnContextMenuOpening.
    /// Both are null until the template has been applied.
    /// </summary>
    private MenuItem _addImageMenuItem;
    private MenuItem _removeImageMenuItem;
    /// <summary>
    /// Builds a new context menu and caches PART_Image, which is null if the template lacks an
    /// Image of that name. The mouse handlers are added with handledEventsToo = true, so presses
    /// still reach this item when a template child has already handled them.
    /// </summary>
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        EnsureContextMenu();
        _imageVisual = GetTemplateChild("PART_Image") as Image;
        AddHandler(MouseLeftButtonDownEvent, new MouseButtonEventHandler(OnLmbDown), true);
        AddHandler(MouseMoveEvent, new MouseEventHandler(OnMouseMove), true);
        AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler(OnLmbUp), true);
        AddHandler(LostMouseCaptureEvent, new MouseEventHandler(OnDragCaptureLost), true);
    }

    /// <summary>
    /// Forces the template to apply first, so _imageVisual is filled before it is returned.
    /// </summary>
    internal FrameworkElement GetAdjustmentEffectTarget()
    {
        ApplyTemplate();
        return _imageVisual;
    }

    /// <summary>
    /// Opening the menu on an unlocked item also selects it and makes it the active image layer, so
    /// the chosen action targets this item.
    /// </summary>
    private void EnsureContextMenu()
    {
        _addImageMenuItem = new MenuItem
        {
            Header = "Add image"
        };
        // The painter is looked up at click time, so Add image does nothing once the item is
        // outside a PainterView.
        _addImageMenuItem.Click += (_, _) => FindAncestor<PainterView>(this)?.AddImagesFromDialog();

        _removeImageMenuItem = new MenuItem
        {
            Header = "Remove"
        };
        _removeImageMenuItem.Click += (_, _) => Remove();

        // Assigning a new ContextMenu replaces any menu built by an earlier template application.
        ContextMenu = new ContextMenu();
        ContextMenu.Items.Add(_addImageMenuItem);
        ContextMenu.Items.Add(_removeImageMenuItem);
        ContextMenu.Opened += (_, _) =>
        {
            if (IsLocked)
            {
                return;
            }

            IsSelected = true;
            FindAncestor<PainterView>(this)?.SelectLayerByTarget(this, PainterLayerKind.Image);
        };
    }

    /// <summary>
    /// Add image shows only when a PainterView ancestor is in move mode, and Remove only when the
    /// item is unlocked. For example, a locked item outside move mode shows neither entry.
    /// </summary>
    protected override void OnContextMenuOpening(ContextMenuEventArgs e)
    {
        var painter = FindAncestor<PainterView>(this);
        if (_addImageMenuItem != null)
        {
            _addImageMenuItem.Visibility = painter?.IsMoveMode == true ? Visibility.Visible : Visibility.Collapsed;
        }

        if (_removeImageMenuItem != null)
        {
            _removeImageMenuItem.Visibility = IsLocked ? Visibility.Collapsed : Visibility.Visible;
        }

        // When both entries are hidden, handling the event cancels the menu instead of opening an
        // empty one. The != Visible test also counts a null item as hidden.
        if (_addImageMenuItem?.Visibility != Visibility.Visible && _removeImageMenuItem?.Visibility != Visibility.Visible)
        {
            e.Handled = true;
            return;
        }

        base.OnContextMenuOpening(e);
    }

    /// <summary>
    /// Locked items are never removed through this path. Otherwise removal goes to the painter, and
    /// without a PainterView ancestor nothing happens.
    /// </summary>
    private void Remove()
    {
        if (IsLocked)
        {
            return;
        }

        var painter = FindAncestor<PainterView>(this);
        painter?.CommitImageRemoved(this);
    }

    /// <summary>
    /// _isPressing is set when OnLmbDown arms a move; _isDragging is set only after the pointer
    /// passes the 2-unit threshold. OnLmbUp and OnDragCaptureLost clear both.
    /// </summary>
    private bool _isPressing;
    private bool _isDragging;
    private System.Windows.Point _pressCanvasPt;
    private System.Windows.Point _dragStartImagePosition;
    /// <summary>
    /// Geometry and z-order at the start of a move or resize, passed to CommitImageGeometryChanged
    /// as the starting state when the gesture ends. Move and resize share these fields, so each
    /// gesture overwrites the other's values.
    /// </summary>
    private double _historyStartLeft;
    private double _historyStartTop;
    private double _historyStartWidth;
    private double _historyStartHeight;
    private int _historyStartZIndex;
    /// <summary>
    /// Holds the PainterView found at mouse down so later move events reuse it. When it is null, a
    /// fresh lookup is done.
    /// </summary>
    private PainterView _dragPainter;
    private Image _imageVisual;
    /// <summary>
    /// Offsets the rendered item during a move, so Canvas.Left/Top change only once, on release.
    /// _dragCurrentLeft/Top hold the latest snapped position to write at that point.
    /// </summary>
    private TranslateTransform _dragTransform;
    private double _dragCurrentLeft;
    private double _dragCurrentTop;
    private void OnRequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
    {
        e.Handled = true;
    }

    /// <summary>
    /// Runs for every left press, handled or not. It first makes this the only selected image, then
    /// takes one outcome. A resize thumb press only activates the layer. A locked item is
    /// deselected and its layer activated. With no painter or outside move mode, nothing more
    /// happens. On an inactive layer the press only activates it, so the first click selects and a
    /// second click can move. Otherwise a move is armed and the mouse captured.
    /// </summary>
    private void OnLmbDown(object sender, MouseButtonEventArgs e)
    {
        Focus();
        var painter = FindAncestor<PainterView>(this);
        painter?.SelectOnlyImageItem(this);
        IsSelected = true;

        PainterDebug.Write(
            $"[Painter][ImageDebug] ImageItem LMB down " +
            $"image={GetHashCode()} original={e.OriginalSource?.GetType().Name} handled={e.Handled} " +
            $"isMove={painter?.IsMoveMode} tool={painter?.Tool} imageVisible={Visibility} imageHit={IsHitTestVisible} z={Panel.GetZIndex(this)}");

        // 如果点在手柄上，让手柄自己处理逻辑即可
        var thumb = FindAncestor<Thumb>(e.OriginalSource as DependencyObject);
        // FindAncestor starts at the original source itself, so a press directly on a Thumb
        // matches. The thumb named PART_Move falls through to the normal move logic.
        if (thumb != null && thumb.Name != "PART_Move")
        {
            PainterDebug.Write(
                $"[Painter][ImageDebug] ImageItem LMB ignored by resize thumb " +
                $"image={GetHashCode()} thumb={thumb.Name}");
            if (painter != null && !painter.IsActiveLayerTarget(this, PainterLayerKind.Image))
            {
                painter.SelectLayerByTarget(this, PainterLayerKind.Image);
            }
            return;
        }

        int zIndex = Panel.GetZIndex(this);
        if (IsLocked)
        {
            painter?.DeselectAllImageItems();
            IsSelected = false;
            if (painter != null && !painter.IsActiveLayerTarget(this, PainterLayerKind.Image))
            {
                painter.SelectLayerByTarget(this, PainterLayerKind.Image);
            }

            return;
        }

        if (painter == null || !painter.IsMoveMode)
        {
            PainterDebug.Write(
                $"[Painter][ImageDebug] ImageItem drag not started image={GetHashCode()} painterNull={painter == null} isMove={painter?.IsMoveMode} tool={painter?.Tool}");
            return;
        }

        if (!painter.IsActiveLayerTarget(this, PainterLayerKind.Image))
        {
            painter.SelectLayerByTarget(this, PainterLayerKind.Image);
            PainterDebug.Write(
                $"[Painter][ImageDebug] ImageItem drag not started image={GetHashCode()} inactiveLayer=True");
            return;
        }

        // This Canvas is the coordinate space for the press point and for every later mouse move.
        // Resize sets the same field.
        _canvas = FindAncestor<Canvas>(this);
        if (_canvas == null)
        {
            PainterDebug.Write(
                $"[Painter][ImageDebug] ImageItem drag not started image={GetHashCode()} canvasNull=True");
            return;
        }

        _dragPainter = painter;
        _isPressing = true;
        _isDragging = false;

        // 记录 image 自身在 Canvas 中的位置
        double imageLeft = Canvas.GetLeft(this);
        double imageTop = Canvas.GetTop(this);
        // An unset Canvas.Left/Top reads as NaN. Without treating it as 0, NaN + dx would make
        // every proposed and snapped rectangle NaN.
        if (double.IsNaN(imageLeft)) imageLeft = 0;
        if (double.IsNaN(imageTop)) imageTop = 0;

        _dragStartImagePosition = new System.Windows.Point(imageLeft, imageTop);
        _historyStartLeft = imageLeft;
        _historyStartTop = imageTop;
        _historyStartWidth = Width;
        _historyStartHeight = Height;
        _historyStartZIndex = zIndex;
        _dragCurrentLeft = imageLeft;
        _dragCurrentTop = imageTop;

        // 记录鼠标在 Canvas 坐标系中的按下点
        _pressCanvasPt = e.GetPosition(_canvas);

        // 捕获鼠标，拖到窗外也能收到 Up
        CaptureMouse();
        PainterDebug.Write(
            $"[Painter][ImageDebug] ImageItem drag armed " +
            $"image={GetHashCode()} startLeft={_dragStartImagePosition.X:0.##} startTop={_dragStartImagePosition.Y:0.##} " +
            $"pressX={_pressCanvasPt.X:0.##} pressY={_pressCanvasPt.Y:0.##} captured={IsMouseCaptured}");
        // Only an armed press is marked handled; the earlier returns let the press keep bubbling
        // to the parents.
        e.Handled = true;
    }

    /// <summary>
    /// Acts only while a move is armed. The deltas are measured from the press point, not from the
    /// previous event, so the preview cannot drift. Example: press at (100,100), move to (101,102):
    /// dx=1 and dy=2, neither exceeds 2, so nothing moves; at (103,100), dx=3 starts the move.
    /// </summary>
    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isPressing || _canvas == null)
            return;

        // 只有在按下状态下才关心 Move
        System.Windows.Point curCanvasPt = e.GetPosition(_canvas);
        double dx = curCanvasPt.X - _pressCanvasPt.X;
        double dy = curCanvasPt.Y - _pressCanvasPt.Y;

        if (!_isDragging)
        {
            // 还没真正开始 drag，先判断是否超过阈值
            if (Math.Abs(dx) > 2 || Math.Abs(dy) > 2)
            {
                // From here the gesture counts as a move, so the release will write the position,
                // commit the geometry and end the move diagnostics.
                _isDragging = true;
                PainterDebug.Write(
                    $"[Painter][ImageDebug] ImageItem drag started " +
                    $"image={GetHashCode()} dx={dx:0.##} dy={dy:0.##} captured={IsMouseCaptured}");
                var diagnosticsPainter = _dragPainter ?? FindAncestor<PainterView>(this);
                diagnosticsPainter?.BeginImageMoveDiagnostics(this, "move");
            }
        }

        // The proposed rectangle is the start position plus the raw delta, at the current size.
        // ApplyImageSnap may adjust it; without a painter the raw rectangle is used.
        if (_isDragging)
        {
            var painter = _dragPainter ?? FindAncestor<PainterView>(this);
            bool diagnosticsEnabled = PainterDebug.Enabled;
            // Timestamps are taken only when PainterDebug.Enabled is set, so ordinary moves skip
            // the Stopwatch calls.
            long updateStart = diagnosticsEnabled ? Stopwatch.GetTimestamp() : 0;
            long snapStart = diagnosticsEnabled ? Stopwatch.GetTimestamp() : 0;
            var snapped = painter?.ApplyImageSnap(
                this,
                _dragStartImagePosition.X + dx,
                _dragStartImagePosition.Y + dy,
                Width,
                Height)
                ?? new System.Windows.Rect(_dragStartImagePosition.X + dx, _dragStartImagePosition.Y + dy, Width, Height);
            long snapTicks = diagnosticsEnabled ? Stopwatch.GetTimestamp() - snapStart : 0;

            _dragCurrentLeft = snapped.Left;
            _dragCurrentTop = snapped.Top;
            if (_dragTransform == null)
                _dragTransform = new TranslateTransform();

            // Only the render offset changes here, while the layout position stays at the start.
            // Example: start at (50,40), snapped to (60,40), gives X=10, Y=0.
            _dragTransform.X = snapped.Left - _dragStartImagePosition.X;
            _dragTransform.Y = snapped.Top - _dragStartImagePosition.Y;
            RenderTransform = _dragTransform;
            long previewStart = diagnosticsEnabled ? Stopwatch.GetTimestamp() : 0;
            // The preview uses the snapped position, the same position that the release will
            // write.
            bool requestedImagePreview = painter?.UpdateImageDragAdjustmentPreview(
                this,
                snapped.Left,
                snapped.Top,
                Width,
                Height) ?? false;
            long previewTicks = diagnosticsEnabled
                ? Stopwatch.GetTimestamp() - previewStart
                : 0;

            if (diagnosticsEnabled)
            {
                long updateTicks = Stopwatch.GetTimestamp() - updateStart;
                painter?.RecordImageMovePreviewUpdate(
                    updateTicks,
                    snapTicks,
                    previewTicks,
                    requestedImagePreview,
                    snapped.Left,
                    snapped.Top,
                    Width,
                    Height);
            }
        }
    }

    /// <summary>
    /// Ends an armed press. _isPressing is cleared before the capture is released, so a
    /// LostMouseCapture raised by the release makes OnDragCaptureLost return without finalizing a
    /// second time.
    /// </summary>
    private void OnLmbUp(object sender, MouseButtonEventArgs e)
    {
        // 如果正在拖动，就把最终偏移写回 Canvas.Left / Canvas.Top
        if (_isPressing)
        {
            bool wasDragging = _isDragging;
            _isPressing = false;
            _isDragging = false;

            // 释放鼠标捕获
            ReleaseMouseCapture();

            // A press that never passed the threshold writes no position and commits nothing; only
            // the transform is cleared and the snap guides are hidden.
            if (wasDragging)
            {
                Canvas.SetLeft(this, _dragCurrentLeft);
                Canvas.SetTop(this, _dragCurrentTop);
            }
            // The transform is dropped only after Left/Top are set, so the item shows at its final
            // position with no leftover offset.
            RenderTransform = null;
            _dragTransform = null;
            PainterDebug.Write(
                $"[Painter][ImageDebug] ImageItem LMB up image={GetHashCode()} wasDragging={wasDragging} " +
                $"left={Canvas.GetLeft(this):0.##} top={Canvas.GetTop(this):0.##}");
            var painter = _dragPainter ?? FindAncestor<PainterView>(this);
            painter?.HideSnapGuides();
            if (wasDragging)
            {
                painter?.CommitImageGeometryChanged(
                    this,
                    _historyStartLeft,
                    _historyStartTop,
                    _historyStartWidth,
                    _historyStartHeight,
                    _historyStartZIndex,
                    "Move image");
            }
            if (wasDragging)
            {
                painter?.RequestEndImageMoveDiagnostics("mouse-up");
            }

            _dragPainter = null;

            // Handled only when this item had armed the press; other releases pass on.
            e.Handled = true;
        }
    }

    /// <summary>
    /// Finalizes a press whose capture ended without a release reaching OnLmbUp, in the same way
    /// and keeping the last previewed position. The OriginalSource check ignores capture-lost
    /// events bubbling up from descendants.
    /// </summary>
    private void OnDragCaptureLost(object sender, MouseEventArgs e)
    {
        if (!_isPressing || e.OriginalSource != this)
        {
            return;
        }

        bool wasDragging = _isDragging;
        _isPressing = false;
        _isDragging = false;
        if (wasDragging)
        {
            Canvas.SetLeft(this, _dragCurrentLeft);
            Canvas.SetTop(this, _dragCurrentTop);
        }
        RenderTransform = null;
        _dragTransform = null;
        var painter = _dragPainter ?? FindAncestor<PainterView>(this);
        painter?.HideSnapGuides();
        if (wasDragging)
        {
            painter?.CommitImageGeometryChanged(
                this,
                _historyStartLeft,
                _historyStartTop,
                _historyStartWidth,
                _historyStartHeight,
                _historyStartZIndex,
                "Move image");
            painter?.RequestEndImageMoveDiagnostics("capture-lost");
        }

        _dragPainter = null;
    }

    // ---- 开始缩放：记录起始几何与固定锚点 ----
    internal void BeginResize(int xSign, int ySign)
    {
        // Starts a resize from a handle; a positive xSign or ySign means the right or bottom side
        // is dragged. Nothing starts on a locked item. When another layer is active, the call only
        // activates this one. EndResize must follow, because the static Rendering subscription
        // keeps this item referenced until EndResize removes it.
        if (IsLocked)
        {
            return;
        }

        var painter = FindAncestor<PainterView>(this);
        if (painter != null && !painter.IsActiveLayerTarget(this, PainterLayerKind.Image))
        {
            painter.SelectLayerByTarget(this, PainterLayerKind.Image);
            return;
        }

        _canvas = FindAncestor<Canvas>(this);
        if (_canvas == null) return;

        _isResizing = true;
        // The actual size is preferred, and a non-positive one, as before the first layout, falls
        // back to the set size. For example, ActualWidth 0 with Width 200 gives 200.
        _startW = ActualWidth > 0 ? ActualWidth : Width;
        _startH = ActualHeight > 0 ? ActualHeight : Height;
        if (_startW <= 0) _startW = Width;
        if (_startH <= 0) _startH = Height;

        _startLeft = Canvas.GetLeft(this);
        _startTop = Canvas.GetTop(this);
        if (double.IsNaN(_startLeft)) _startLeft = 0;
        if (double.IsNaN(_startTop)) _startTop = 0;

        // These record Width/Height as set, for the commit in EndResize, separate from
        // _startW/_startH, which drive the resize math.
        _historyStartLeft = _startLeft;
        _historyStartTop = _startTop;
        _historyStartWidth = Width;
        _historyStartHeight = Height;
        _historyStartZIndex = Panel.GetZIndex(this);
        _resizePainter = painter;
        _hasPendingResize = false;
        _hasResizeRenderingTime = false;
        // The flag keeps a repeated BeginResize from subscribing the handler twice.
        if (!_resizeRenderingAttached)
        {
            CompositionTarget.Rendering += OnResizeRendering;
            _resizeRenderingAttached = true;
        }

        // 固定角：与拖动方向相反的那个角
        double fixedX = xSign > 0 ? _startLeft : _startLeft + _startW;
        // Example: start at (10,20), size 100x50. Dragging bottom-right (1,1) anchors at (10,20);
        // dragging top-left (-1,-1) anchors at (110,70).
        double fixedY = ySign > 0 ? _startTop : _startTop + _startH;
        _fixedCornerCanvasPt = new System.Windows.Point(fixedX, fixedY);

        // Counters are reset and the LayoutUpdated handler attached only in debug mode.
        // OnResizeLayoutUpdated removes itself after the resize ends and every request has been
        // reported.
        if (PainterDebug.Enabled)
        {
            _resizeLayoutRequestSerial = 0;
            _resizeLayoutObservedSerial = 0;
            _resizeLayoutLastRequestTicks = 0;
            _resizeLayoutOldestPendingTicks = 0;
            if (!_resizeLayoutDiagnosticsAttached)
            {
                LayoutUpdated += OnResizeLayoutUpdated;
                _resizeLayoutDiagnosticsAttached = true;
            }
        }

        painter?.BeginImageMoveDiagnostics(this, "resize");
    }

    // ---- 边中间：只调 Width 或 Height（另一边固定） ----
    internal void ResizeSide(int xSign, int ySign)
    {
        // Handles edge handles: a nonzero xSign changes only the width, otherwise only the height.
        // The size is recomputed from the start geometry and the current mouse distance to the
        // anchor, so errors do not accumulate. The result is only queued and is applied on the
        // next frame.
        if (!_isResizing || _canvas == null) return;

        bool diagnosticsEnabled = PainterDebug.Enabled;
        long updateStart = diagnosticsEnabled ? Stopwatch.GetTimestamp() : 0;
        var pos = Mouse.GetPosition(_canvas);

        double left = _startLeft;
        double top = _startTop;
        double width = _startW;
        double height = _startH;

        // Example: right edge (xSign 1), anchor X=10, mouse X=150 gives width 140 and left 10.
        // Left edge (xSign -1), anchor X=110, mouse X=100: width 10 rises to 24, so left is 86.
        // Math.Abs keeps the width positive when the mouse crosses the anchor.
        if (xSign != 0)
        {
            // 左右边：更新 Width，并按 left/right 更新 Left
            width = Math.Max(MinImageSize, Math.Abs(pos.X - _fixedCornerCanvasPt.X));
            left = xSign > 0 ? _fixedCornerCanvasPt.X : _fixedCornerCanvasPt.X - width;
        }
        else
        {
            // 上下边：更新 Height，并按 top/bottom 更新 Top
            height = Math.Max(MinImageSize, Math.Abs(pos.Y - _fixedCornerCanvasPt.Y));
            top = ySign > 0 ? _fixedCornerCanvasPt.Y : _fixedCornerCanvasPt.Y - height;
        }

        long snapStart = diagnosticsEnabled ? Stopwatch.GetTimestamp() : 0;
        var painter = _resizePainter ?? FindAncestor<PainterView>(this);
        // The aspect is start width over start height, with the height floored at 1e-6 to avoid
        // dividing by zero. The snap may return a different rectangle; without a painter the
        // unsnapped one is used.
        var snapped = painter?.ApplyImageResizeSnap(
            this,
            xSign,
            ySign,
            _fixedCornerCanvasPt,
            _startW / Math.Max(1e-6, _startH),
            left,
            top,
            width,
            height)
            ?? new System.Windows.Rect(left, top, width, height);

        long snapTicks = diagnosticsEnabled
            ? Stopwatch.GetTimestamp() - snapStart
            : 0;
        QueueInteractiveResize(
            painter,
            snapped,
            diagnosticsEnabled,
            updateStart,
            snapTicks);
    }

    // ---- 角手柄：等比缩放（确保 >= 最小尺寸）----  
    internal void ResizeCorner(int xSign, int ySign)
    {
        // Handles corner handles with proportional resizing. The mouse vector from the anchor is
        // folded into the dragged corner's quadrant, so crossing the anchor mirrors the drag
        // instead of flipping the box. Each axis gives a scale against the start size, and the
        // larger one wins.
        if (!_isResizing || _canvas == null) return;

        bool diagnosticsEnabled = PainterDebug.Enabled;
        long updateStart = diagnosticsEnabled ? Stopwatch.GetTimestamp() : 0;
        var pos = Mouse.GetPosition(_canvas);

        // 固定角 F (Fx,Fy) 为“左上角/右上角/左下角/右下角”中选择的那个角
        // 方向向量：从 F 指向鼠标
        double vx = pos.X - _fixedCornerCanvasPt.X;
        double vy = pos.Y - _fixedCornerCanvasPt.Y;

        // 把方向向量“翻正”到与对角线同象限，避免过头穿过中心导致翻转
        vx = Math.Sign(xSign) * Math.Abs(vx);
        vy = Math.Sign(ySign) * Math.Abs(vy);

        double aspect = _startW / _startH;

        // 计算“按鼠标需要的缩放比例”（相对起始宽高的比例）
        // 同时考虑 X 和 Y 两个方向的比例，再统一取较大的，保证两边都不小于最小尺寸
        double sx = Math.Abs(vx) / Math.Max(1e-6, (_startW));
        double sy = Math.Abs(vy) / Math.Max(1e-6, (_startH));
        // Example: start 200x100, anchor at (0,0), mouse at (300,120): sx=1.5, sy=1.2, s=1.5, so
        // the new size is 300x150. The height follows the width, not the pointer's Y.
        double s = Math.Max(sx, sy);

        // 等比：宽高都按同一个因子缩放
        double newW = Math.Max(MinImageSize, _startW * s);
        // The height is derived from the new width to keep the ratio. The floor MinImageSize /
        // aspect is the height that matches the minimum width; with aspect 2 and a tiny s, newW=24
        // and newH=max(12,12)=12.
        double newH = Math.Max(MinImageSize / aspect, newW / aspect);
        // As in ResizeSide, a positive sign keeps the left or top edge on the anchor; otherwise
        // the box extends back from the anchor.
        double left = xSign > 0 ? _fixedCornerCanvasPt.X : _fixedCornerCanvasPt.X - newW;
        double top = ySign > 0 ? _fixedCornerCanvasPt.Y : _fixedCornerCanvasPt.Y - newH;

        long snapStart = diagnosticsEnabled ? Stopwatch.GetTimestamp() : 0;
        var painter = _resizePainter ?? FindAncestor<PainterView>(this);
        var snapped = painter?.ApplyImageResizeSnap(
            this,
            xSign,
            ySign,
            _fixedCornerCanvasPt,
            aspect,
            left,
            top,
            newW,
            newH)
            ?? new System.Windows.Rect(left, top, newW, newH);

        long snapTicks = diagnosticsEnabled
            ? Stopwatch.GetTimestamp() - snapStart
            : 0;
        QueueInteractiveResize(
            painter,
            snapped,
            diagnosticsEnabled,
            updateStart,
            snapTicks);
    }

    /// <summary>
    /// Keeps only the latest rectangle and overwrites any earlier one not yet applied, so several
    /// mouse moves within one frame cost one layout update. The timing values travel with the
    /// rectangle, so the diagnostics measure from input to application.
    /// </summary>
    private void QueueInteractiveResize(
        PainterView painter,
        System.Windows.Rect snapped,
        bool diagnosticsEnabled,
        long updateStart,
        long snapTicks)
    {
        // Uses the painter found here if BeginResize stored none.
        if (_resizePainter == null)
        {
            _resizePainter = painter;
        }

        _pendingResizeRect = snapped;
        _pendingResizeDiagnosticsEnabled = diagnosticsEnabled;
        _pendingResizeUpdateStart = updateStart;
        _pendingResizeSnapTicks = snapTicks;
        _hasPendingResize = true;

        if (diagnosticsEnabled)
        {
            painter?.RecordImageResizeInputUpdate();
        }
    }

    /// <summary>
    /// Rendering can fire more than once for the same frame. Comparing RenderingTime skips the
    /// repeats, so at most one queued resize is applied per frame time. Args of any other type skip
    /// this check.
    /// </summary>
    private void OnResizeRendering(object sender, EventArgs e)
    {
        if (e is RenderingEventArgs rendering)
        {
            if (_hasResizeRenderingTime
                && rendering.RenderingTime == _lastResizeRenderingTime)
            {
                return;
            }

            _hasResizeRenderingTime = true;
            _lastResizeRenderingTime = rendering.RenderingTime;
        }

        ApplyPendingInteractiveResize();
    }

    /// <summary>
    /// The flag is cleared before applying, so a rectangle is applied only once. After EndResize
    /// clears _isResizing, any leftover is ignored.
    /// </summary>
    private void ApplyPendingInteractiveResize()
    {
        if (!_hasPendingResize || !_isResizing)
        {
            return;
        }

        var painter = _resizePainter ?? FindAncestor<PainterView>(this);
        var snapped = _pendingResizeRect;
        bool diagnosticsEnabled = _pendingResizeDiagnosticsEnabled;
        long updateStart = _pendingResizeUpdateStart;
        long snapTicks = _pendingResizeSnapTicks;
        _hasPendingResize = false;

        ApplyInteractiveResize(
            painter,
            snapped,
            diagnosticsEnabled,
            updateStart,
            snapTicks);
    }

    /// <summary>
    /// Unlike a move, a resize sets Width/Height and Canvas.Left/Top directly on each applied
    /// frame. The painter then receives both the start and the new geometry for its overlays, plus
    /// the new geometry for the preview.
    /// </summary>
    private void ApplyInteractiveResize(
        PainterView painter,
        System.Windows.Rect snapped,
        bool diagnosticsEnabled,
        long updateStart,
        long snapTicks)
    {
        // The gap between the request and observed serials counts layout requests that no layout
        // pass has yet seen. The oldest timestamp is set only when nothing was outstanding.
        // Example: three frames applied before one LayoutUpdated give serial 3, observed 0, and
        // the oldest time set to the first request's time.
        if (diagnosticsEnabled)
        {
            long requestTicks = Stopwatch.GetTimestamp();
            if (_resizeLayoutRequestSerial == _resizeLayoutObservedSerial)
            {
                _resizeLayoutOldestPendingTicks = requestTicks;
            }

            _resizeLayoutLastRequestTicks = requestTicks;
            _resizeLayoutRequestSerial++;
        }

        Width = snapped.Width;  // ✅ 同步改真实尺寸
        Height = snapped.Height;

        Canvas.SetLeft(this, snapped.Left);
        Canvas.SetTop(this, snapped.Top);

        painter?.UpdateImageResizeOverlays(
            this,
            _startLeft,
            _startTop,
            _startW,
            _startH,
            snapped.Left,
            snapped.Top,
            snapped.Width,
            snapped.Height);

        long previewStart = diagnosticsEnabled ? Stopwatch.GetTimestamp() : 0;
        bool requestedImagePreview = painter?.UpdateImageDragAdjustmentPreview(
            this,
            snapped.Left,
            snapped.Top,
            snapped.Width,
            snapped.Height) ?? false;
        long previewTicks = diagnosticsEnabled
            ? Stopwatch.GetTimestamp() - previewStart
            : 0;

        if (diagnosticsEnabled)
        {
            long updateTicks = Stopwatch.GetTimestamp() - updateStart;
            painter?.RecordImageMovePreviewUpdate(
                updateTicks,
                snapTicks,
                previewTicks,
                requestedImagePreview,
                snapped.Left,
                snapped.Top,
                snapped.Width,
                snapped.Height);
        }
    }

    /// <summary>
    /// Per layout pass, reports the delay since the newest and the oldest unobserved request and
    /// how many requests were merged, then marks them observed. Example: serial 5 with observed 2
    /// gives coalescedRequests 3. LayoutUpdated also fires for layout elsewhere in the tree, and
    /// passes with nothing pending report nothing.
    /// </summary>
    private void OnResizeLayoutUpdated(object sender, EventArgs e)
    {
        if (!_resizeLayoutDiagnosticsAttached)
        {
            return;
        }

        if (_resizeLayoutRequestSerial != _resizeLayoutObservedSerial
            && _resizeLayoutLastRequestTicks != 0)
        {
            long observedTicks = Stopwatch.GetTimestamp();
            long newestDelay = observedTicks - _resizeLayoutLastRequestTicks;
            long oldestDelay = _resizeLayoutOldestPendingTicks != 0
                ? observedTicks - _resizeLayoutOldestPendingTicks
                : newestDelay;
            long coalescedRequests = _resizeLayoutRequestSerial
                - _resizeLayoutObservedSerial;
            _resizeLayoutObservedSerial = _resizeLayoutRequestSerial;
            _resizeLayoutOldestPendingTicks = 0;

            var painter = _resizePainter ?? FindAncestor<PainterView>(this);
            painter?.RecordImageResizeLayoutUpdate(
                newestDelay,
                oldestDelay,
                coalescedRequests,
                ActualWidth,
                ActualHeight);
        }

        // Detaches only after the resize has ended and every request has been reported, so the
        // last frame's delay is still recorded after EndResize.
        if (!_isResizing
            && _resizeLayoutRequestSerial == _resizeLayoutObservedSerial)
        {
            LayoutUpdated -= OnResizeLayoutUpdated;
            _resizeLayoutDiagnosticsAttached = false;
        }
    }

    // ---- 结束缩放 ----
    internal void EndResize()
    {
        // Does nothing without an active resize. It first applies any rectangle queued since the
        // last frame so the final pointer position is kept, then stops the per-frame handler. The
        // geometry captured in BeginResize is committed even if the size never changed.
        if (!_isResizing)
        {
            return;
        }

        ApplyPendingInteractiveResize();
        if (_resizeRenderingAttached)
        {
            CompositionTarget.Rendering -= OnResizeRendering;
            _resizeRenderingAttached = false;
        }
        _hasPendingResize = false;
        _isResizing = false;
        var painter = _resizePainter ?? FindAncestor<PainterView>(this);
        painter?.HideSnapGuides();
        painter?.CommitImageGeometryChanged(
            this,
            _historyStartLeft,
            _historyStartTop,
            _historyStartWidth,
            _historyStartHeight,
            _historyStartZIndex,
            "Resize image");
        if (painter != null)
        {
            painter.RequestEndImageMoveDiagnostics("resize-completed");
        }
        _resizePainter = null;
    }

    /// <summary>
    /// Walks visual parents starting at start itself, so start is returned when it already is a T.
    /// Returns null for a null start or when no ancestor matches.
    /// </summary>
    private static T FindAncestor<T>(DependencyObject start) where T : DependencyObject
    {
        DependencyObject cur = start;
        while (cur != null && cur is not T)
            cur = VisualTreeHelper.GetParent(cur);
        return cur as T;
    }
    /// <summary>
    /// Set from BeginResize until EndResize; outside that span, ResizeSide, ResizeCorner and the
    /// queued apply do nothing.
    /// </summary>
    private bool _isResizing;
    private double _startW;      // 拖拽开始时的宽度
    private double _startH;      // 拖拽开始时的高度
    private double _startLeft;   // 拖拽开始时：Rect 左上角 X（来自 Canvas.Left）
    private double _startTop;    // 拖拽开始时：Rect 左上角 Y（来自 Canvas.Top）
    private System.Windows.Point _fixedCornerCanvasPt; // 拖拽锚点（Canvas 坐标系）
    /// <summary>
    /// Shared by move and resize and set at the start of either gesture.
    /// </summary>
    private Canvas _canvas;
    private PainterView _resizePainter;
    private bool _resizeLayoutDiagnosticsAttached;
    /// <summary>
    /// Read as a pair: equal values mean every applied resize has been seen by a layout pass.
    /// </summary>
    private long _resizeLayoutRequestSerial;
    private long _resizeLayoutObservedSerial;
    private long _resizeLayoutLastRequestTicks;
    private long _resizeLayoutOldestPendingTicks;
    private bool _resizeRenderingAttached;
    /// <summary>
    /// Tells "no frame seen yet" apart from a real zero RenderingTime. It is reset in BeginResize
    /// so the first frame of each resize is never skipped.
    /// </summary>
    private bool _hasResizeRenderingTime;
    private TimeSpan _lastResizeRenderingTime;
    /// <summary>
    /// The pending rectangle and the diagnostics values captured with it. QueueInteractiveResize
    /// writes them and ApplyPendingInteractiveResize consumes them.
    /// </summary>
    private bool _hasPendingResize;
    private System.Windows.Rect _pendingResizeRect;
    private bool _pendingResizeDiagnosticsEnabled;
    private long _pendingResizeUpdateStart;
    private long _pendingResizeSnapTicks;

}
