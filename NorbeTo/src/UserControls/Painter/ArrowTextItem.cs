/*
 * An interactive callout for a WPF canvas: a rounded dark label holding editable text and an
 * optional image, joined by an arrow to a tip point. The item is itself a Canvas. Its Left, Top,
 * Width and Height are recomputed to wrap the label and tip with padding. The label center and tip
 * are kept in item-local coordinates and converted to parent-canvas coordinates on demand. Mouse
 * handlers drag either the label or the tip, clamped to the parent canvas. Text and image changes
 * re-measure the label height. Before each edit a "before" snapshot is recorded and later passed
 * to the enclosing PainterView along with a history label. Snapshot methods rebuild a static,
 * scaled copy from plain shapes and text blocks.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using Microsoft.Win32;

namespace NorbeTo.UserControls.Painter;

/// <summary>
/// Children are added in z order: arrow, drag halo, label frame, then the placeholder caret. The
/// frame therefore covers the halo's center, and only the halo's padded rim receives presses aimed
/// at it.
/// </summary>
public sealed class ArrowTextItem : Canvas
{
    /// <summary>
    /// Size constants supplied at construction. Label width, minimum height, paddings, font, corner
    /// radii, caret size and arrow head length all come from here.
    /// </summary>
    private readonly PainterDrawingSizeResolver.Sizes _sizes;
    private readonly Path _arrow;
    private readonly Border _labelDragArea;
    private readonly Border _labelFrame;
    private readonly Grid _labelContent;
    private readonly Border _imageHost;
    private readonly TextBox _textBox;
    private readonly Border _emptyCaret;
    private ImageSource? _imageSource;
    /// <summary>
    /// Label center and tip are in this item's local coordinates, not the parent canvas.
    /// NormalizeBounds shifts them whenever the item's Left and Top move.
    /// </summary>
    private Point _labelCenter;
    private Point _tip;
    /// <summary>
    /// Drag state. It holds the pointer position in the parent canvas at press time, and the
    /// canvas-space label center and tip at that moment. Each move applies the total pointer delta
    /// to these start values instead of accumulating small steps.
    /// </summary>
    private Point _dragStart;
    private Point _startLabelCenter;
    private Point _startTip;
    private DragTarget _dragTarget;
    private double _labelWidth;
    private double _labelHeight;
    /// <summary>
    /// Set while a deferred re-measure is queued, so a burst of changes queues only one.
    /// </summary>
    private bool _resizePending;
    /// <summary>
    /// Pre-edit state filled by CaptureHistoryStart. It is handed unchanged to the painter as the
    /// "before" values when an edit is committed.
    /// </summary>
    private Point _historyStartLabelCenter;
    private Point _historyStartTip;
    private double _historyStartThickness;
    private ImageSource? _historyStartImageSource;
    private int _historyStartZIndex;
    private string _historyStartText = string.Empty;
    private Brush _historyStartBrush = Brushes.Transparent;

    internal ArrowTextItem(PainterDrawingSizeResolver.Sizes sizes)
    {
        _sizes = sizes;
        _labelWidth = sizes.ArrowTextLabelWidth;
        // The label starts at its configured width and minimum height. ResizeLabelToText later
        // grows only the height.
        _labelHeight = sizes.ArrowTextMinimumLabelHeight;
        _arrow = new Path
        {
            Stroke = new SolidColorBrush(Color.FromRgb(0, 255, 255)),
            StrokeThickness = sizes.ResolveArrowTextArrowThickness(sizes.DefaultBrushSize),
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Cursor = Cursors.SizeAll
        };
        _textBox = new TextBox
        {
            Padding = new Thickness(sizes.ArrowTextHorizontalPadding, sizes.ArrowTextVerticalPadding, sizes.ArrowTextHorizontalPadding, sizes.ArrowTextVerticalPadding),
            Background = Brushes.Transparent,
            Foreground = Brushes.White,
            CaretBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            FocusVisualStyle = null,
            Cursor = Cursors.IBeam,
            ForceCursor = true,
            FontSize = sizes.ArrowTextFontSize,
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true,
            MaxLength = 100
        };
        // The template keeps only a transparent rounded Border around a ScrollViewer named
        // PART_ContentHost, which is the part a TextBox uses to host its text. ResizeLabelToText
        // looks up this same part to read its extent height.
        _textBox.Template = CreateRoundedTextBoxTemplate();
        _imageHost = new Border
        {
            CornerRadius = new CornerRadius(sizes.ArrowTextInnerCornerRadius),
            ClipToBounds = true,
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
            Margin = new Thickness(sizes.ArrowTextHorizontalPadding, sizes.ArrowTextVerticalPadding, sizes.ArrowTextHorizontalPadding, 0)
        };
        // Two rows: an auto-height image row on top and a star row for the text. The image host
        // stays collapsed until an image is set, so the text fills the whole label by default.
        _labelContent = new Grid();
        _labelContent.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _labelContent.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(_imageHost, 0);
        Grid.SetRow(_textBox, 1);
        _labelContent.Children.Add(_imageHost);
        _labelContent.Children.Add(_textBox);
        _labelFrame = new Border
        {
            Width = _labelWidth,
            Height = _labelHeight,
            Padding = new Thickness(0),
            Background = new SolidColorBrush(Color.FromArgb(210, 0, 0, 0)),
            BorderBrush = _arrow.Stroke,
            BorderThickness = new Thickness(sizes.ArrowTextBorderThickness),
            CornerRadius = new CornerRadius(sizes.ArrowTextCornerRadius),
            Cursor = Cursors.SizeAll,
            Child = _labelContent
        };
        // The transparent background makes the halo hit-testable. Redraw sizes it larger than the
        // frame by the drag padding on each side, giving a grab margin around the label.
        _labelDragArea = new Border
        {
            Background = Brushes.Transparent,
            Cursor = Cursors.SizeAll
        };
        _emptyCaret = new Border
        {
            Width = sizes.ArrowTextCaretWidth,
            Height = sizes.ArrowTextCaretHeight,
            Background = Brushes.White,
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed
        };
        // Fades opacity from 1 to 0 over 530 ms and back, repeating forever.
        var caretBlink = new DoubleAnimation
        {
            From = 1,
            To = 0,
            Duration = TimeSpan.FromMilliseconds(530),
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever
        };
        _emptyCaret.BeginAnimation(OpacityProperty, caretBlink);

        Children.Add(_arrow);
        Children.Add(_labelDragArea);
        Children.Add(_labelFrame);
        Children.Add(_emptyCaret);

        _arrow.MouseLeftButtonDown += (_, e) => BeginDrag(DragTarget.Tip, e);
        _labelDragArea.MouseLeftButtonDown += (_, e) => BeginDrag(DragTarget.Label, e);
        // A preview handler sees the press before the text box does. It starts a label drag only
        // when the frame itself is the original source, so presses on the text or image content
        // are not taken over.
        _labelFrame.PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (ReferenceEquals(e.OriginalSource, _labelFrame))
            {
                BeginDrag(DragTarget.Label, e);
            }
        };
        MouseMove += OnMouseMove;
        MouseLeftButtonUp += OnMouseLeftButtonUp;
        // Resizes immediately and again after layout. The deferred pass measures once the
        // ScrollViewer extent read in ResizeLabelToText reflects the new text.
        _textBox.TextChanged += (_, _) =>
        {
            ResizeLabelToText();
            ScheduleResizeLabelToText();
            UpdateEmptyCaret();
            FindPainter()?.NotifyArrowTextChanged();
        };
        // Gaining focus records the pre-edit state. Losing focus commits it as "Edit arrow text",
        // so a whole typing session becomes one commit.
        _textBox.GotKeyboardFocus += (_, _) =>
        {
            CaptureHistoryStart();
            UpdateEmptyCaret();
        };
        _textBox.LostKeyboardFocus += (_, _) =>
        {
            UpdateEmptyCaret();
            FindPainter()?.CommitArrowTextGeometryChanged(
                this,
                _historyStartText,
                _historyStartLabelCenter,
                _historyStartTip,
                _historyStartBrush,
                _historyStartThickness,
                _historyStartImageSource,
                _historyStartZIndex,
                "Edit arrow text");
        };
        // One context menu instance is shared by the item and each of its parts, so a right-click
        // anywhere on the callout shows the same two actions.
        var remove = new MenuItem { Header = "Remove" };
        remove.Click += (_, _) => Remove();
        var addImage = new MenuItem { Header = "Add image" };
        addImage.Click += (_, _) => AddImageFromDialog();
        ContextMenu = new ContextMenu();
        ContextMenu.Items.Add(addImage);
        ContextMenu.Items.Add(remove);
        _arrow.ContextMenu = ContextMenu;
        _labelDragArea.ContextMenu = ContextMenu;
        _labelFrame.ContextMenu = ContextMenu;
        _textBox.ContextMenu = ContextMenu;
        // Registered with handledEventsToo set to true, so the erase check still runs when a child
        // has already marked the press handled.
        AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(OnPreviewMouseLeftButtonDown), true);
    }

    public string Text
    {
        get => _textBox.Text;
        // Assigning raises TextChanged, which resizes the label and notifies the painter.
        set => _textBox.Text = value;
    }

    public ImageSource? ImageSource
    {
        get => _imageSource;
        set => SetImageSource(value);
    }

    public Brush ArrowBrush
    {
        get => _arrow.Stroke;
        // The arrow stroke and the label border always share one brush. Geometry is unchanged, so
        // no redraw is needed.
        set
        {
            _arrow.Stroke = value;
            _labelFrame.BorderBrush = value;
        }
    }

    public double ArrowThickness
    {
        get => _arrow.StrokeThickness;
        // Redraws because the arrow head geometry is derived from the thickness.
        set
        {
            _arrow.StrokeThickness = value;
            Redraw();
        }
    }

    public Point LabelCenterOnCanvas => ToCanvas(_labelCenter);
    public Point TipOnCanvas => ToCanvas(_tip);
    internal double LabelWidth => _labelWidth;
    internal double LabelHeight => _labelHeight;
    /// <summary>
    /// An unset Left or Top reads as NaN and is treated as 0, matching ToCanvas.
    /// </summary>
    internal Rect BoundsOnCanvas
    {
        get
        {
            var left = GetLeft(this);
            var top = GetTop(this);
            return new Rect(double.IsNaN(left) ? 0 : left, double.IsNaN(top) ? 0 : top, Width, Height);
        }
    }

    /// <summary>
    /// Under the erase tool every part shows a cross cursor. Otherwise each part gets back its own
    /// cursor: SizeAll for draggable parts and IBeam for the text box.
    /// </summary>
    internal void ApplyTool(DrawingTool tool)
    {
        var cursor = tool == DrawingTool.Erase ? Cursors.Cross : null;
        Cursor = cursor;
        _arrow.Cursor = cursor ?? Cursors.SizeAll;
        _labelDragArea.Cursor = cursor ?? Cursors.SizeAll;
        _labelFrame.Cursor = cursor ?? Cursors.SizeAll;
        _textBox.Cursor = cursor ?? Cursors.IBeam;
    }

    /// <summary>
    /// This is for presses that the canvas routes here by position. It only acts for the erase
    /// and arrow-text (callout) tools, and only when a real child element is under the point, not
    /// just the item's empty bounding box.
    /// </summary>
    internal bool TryHandlePointerDownFromCanvas(Point canvasPoint, MouseButtonEventArgs e)
    {
        var painter = FindPainter();
        if (painter is null || painter.Tool is not (
                DrawingTool.Erase or
                DrawingTool.ArrowText))
        {
            return false;
        }

        var bounds = BoundsOnCanvas;
        if (!bounds.Contains(canvasPoint))
        {
            return false;
        }

        // InputHitTest takes item-local coordinates. A null result means the point lies in an
        // empty area of the bounding box rather than on a part.
        var local = new Point(canvasPoint.X - bounds.Left, canvasPoint.Y - bounds.Top);
        if (InputHitTest(local) is not DependencyObject hit)
        {
            return false;
        }

        if (painter.Tool == DrawingTool.Erase)
        {
            Remove();
            e.Handled = true;
            return true;
        }

        // Only the arrow-text tool reaches this point. A hit that does not map to a part is
        // declined, so the canvas can handle the press itself.
        var target = ResolveDragTarget(hit);
        if (target == DragTarget.None)
        {
            return false;
        }

        BeginDrag(target, e);
        return true;
    }

    /// <summary>
    /// Walks up the visual tree from the hit element and stops at this item. The first match
    /// decides the target, so a hit deep inside the text box's template resolves to Label.
    /// </summary>
    private DragTarget ResolveDragTarget(DependencyObject hit)
    {
        for (var current = hit; current != null && !ReferenceEquals(current, this); current = VisualTreeHelper.GetParent(current))
        {
            if (ReferenceEquals(current, _labelDragArea) ||
                ReferenceEquals(current, _labelFrame) ||
                ReferenceEquals(current, _textBox))
            {
                return DragTarget.Label;
            }

            if (ReferenceEquals(current, _arrow))
            {
                return DragTarget.Tip;
            }
        }

        return DragTarget.None;
    }

    /// <summary>
    /// Takes canvas coordinates. Left and Top are reset to 0 so the stored local points equal
    /// canvas points, and NormalizeBounds then moves the item and re-expresses both points relative
    /// to its new origin.
    /// </summary>
    public void SetGeometry(Point labelCenterOnCanvas, Point tipOnCanvas)
    {
        ConstrainGeometryToCanvas(ref labelCenterOnCanvas, ref tipOnCanvas);
        SetLeft(this, 0);
        SetTop(this, 0);
        _labelCenter = labelCenterOnCanvas;
        _tip = tipOnCanvas;
        NormalizeBounds();
    }

    /// <summary>
    /// Focusing the text box raises GotKeyboardFocus, which captures the history start before any
    /// typing.
    /// </summary>
    public void BeginTextEntry()
    {
        _textBox.Focus();
        Keyboard.Focus(_textBox);
        UpdateEmptyCaret();
    }

    /// <summary>
    /// Built in parent-canvas coordinates. Positions are scaled per axis, while stroke thickness,
    /// font size, border width and corner radius use the smaller factor so they keep their
    /// proportions. Example: scaleX 2 and scaleY 1.5 give a text scale of 1.5.
    /// </summary>
    public Canvas CreateSnapshot(double scaleX, double scaleY)
    {
        var snapshot = new Canvas();
        var labelCenter = LabelCenterOnCanvas;
        var tip = TipOnCanvas;
        var arrowStart = GetArrowStart(labelCenter, tip);
        snapshot.Children.Add(new Path
        {
            Data = CreateArrowGeometry(new Point(arrowStart.X * scaleX, arrowStart.Y * scaleY), new Point(tip.X * scaleX, tip.Y * scaleY), ArrowThickness * Math.Min(scaleX, scaleY)),
            Stroke = ArrowBrush,
            StrokeThickness = ArrowThickness * Math.Min(scaleX, scaleY),
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round
        });

        var frame = new Border
        {
            Width = _labelWidth * scaleX,
            Height = _labelHeight * scaleY,
            Padding = new Thickness(_sizes.ArrowTextHorizontalPadding * scaleX, _sizes.ArrowTextVerticalPadding * scaleY, _sizes.ArrowTextHorizontalPadding * scaleX, _sizes.ArrowTextVerticalPadding * scaleY),
            Background = new SolidColorBrush(Color.FromArgb(210, 0, 0, 0)),
            BorderBrush = ArrowBrush,
            BorderThickness = new Thickness(_sizes.ArrowTextBorderThickness * Math.Min(scaleX, scaleY)),
            CornerRadius = new CornerRadius(_sizes.ArrowTextCornerRadius * Math.Min(scaleX, scaleY)),
            Child = new TextBlock
            {
                Text = Text,
                Foreground = Brushes.White,
                FontSize = _sizes.ArrowTextFontSize * Math.Min(scaleX, scaleY),
                FontWeight = FontWeights.SemiBold,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            }
        };
        // With an image, the frame padding is zeroed because the content grid applies its own
        // scaled margins to the image and text.
        if (ImageSource is not null)
        {
            frame.Padding = new Thickness(0);
            frame.Child = CreateSnapshotLabelContent(Text, ImageSource, _labelWidth * scaleX, _labelHeight * scaleY, scaleX, scaleY, Math.Min(scaleX, scaleY), _sizes);
        }
        SetLeft(frame, (labelCenter.X - _labelWidth / 2) * scaleX);
        SetTop(frame, (labelCenter.Y - _labelHeight / 2) * scaleY);
        snapshot.Children.Add(frame);
        return snapshot;
    }

    /// <summary>
    /// Same output as CreateSnapshot, but in item-local coordinates on a canvas sized to the item's
    /// scaled bounds, at least 1x1.
    /// </summary>
    internal FrameworkElement CreateLocalSnapshot(double scaleX, double scaleY)
    {
        var snapshot = new Canvas
        {
            Width = Math.Max(1, Width * scaleX),
            Height = Math.Max(1, Height * scaleY),
            Background = Brushes.Transparent
        };
        var scale = Math.Min(scaleX, scaleY);
        var arrowStart = GetArrowStart(_labelCenter, _tip);
        snapshot.Children.Add(new Path
        {
            Data = CreateArrowGeometry(new Point(arrowStart.X * scaleX, arrowStart.Y * scaleY), new Point(_tip.X * scaleX, _tip.Y * scaleY), ArrowThickness * scale),
            Stroke = ArrowBrush,
            StrokeThickness = ArrowThickness * scale,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round
        });

        var frame = new Border
        {
            Width = _labelWidth * scaleX,
            Height = _labelHeight * scaleY,
            Padding = new Thickness(_sizes.ArrowTextHorizontalPadding * scaleX, _sizes.ArrowTextVerticalPadding * scaleY, _sizes.ArrowTextHorizontalPadding * scaleX, _sizes.ArrowTextVerticalPadding * scaleY),
            Background = new SolidColorBrush(Color.FromArgb(210, 0, 0, 0)),
            BorderBrush = ArrowBrush,
            BorderThickness = new Thickness(_sizes.ArrowTextBorderThickness * scale),
            CornerRadius = new CornerRadius(_sizes.ArrowTextCornerRadius * scale),
            Child = new TextBlock
            {
                Text = Text,
                Foreground = Brushes.White,
                FontSize = _sizes.ArrowTextFontSize * scale,
                FontWeight = FontWeights.SemiBold,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            }
        };
        if (ImageSource is not null)
        {
            frame.Padding = new Thickness(0);
            frame.Child = CreateSnapshotLabelContent(Text, ImageSource, _labelWidth * scaleX, _labelHeight * scaleY, scaleX, scaleY, scale, _sizes);
        }
        Canvas.SetLeft(frame, (_labelCenter.X - _labelWidth / 2) * scaleX);
        Canvas.SetTop(frame, (_labelCenter.Y - _labelHeight / 2) * scaleY);
        snapshot.Children.Add(frame);
        return snapshot;
    }

    /// <summary>
    /// Ignored under the erase tool or when not placed on a Canvas. It selects this item's layer if
    /// another layer is active, then records the start pointer and geometry. Mouse capture keeps
    /// moves and the release coming to this item even when the pointer leaves it.
    /// </summary>
    private void BeginDrag(DragTarget target, MouseButtonEventArgs e)
    {
        var painter = FindPainter();
        if (painter is null || painter.Tool == DrawingTool.Erase || Parent is not Canvas parent)
        {
            return;
        }

        if (!painter.IsActiveLayerTarget(parent, PainterLayerKind.ArrowTextGroup))
        {
            painter.SelectLayerByTarget(parent, PainterLayerKind.ArrowTextGroup);
        }

        _dragTarget = target;
        _dragStart = e.GetPosition(parent);
        _startLabelCenter = LabelCenterOnCanvas;
        _startTip = TipOnCanvas;
        CaptureHistoryStart();
        CaptureMouse();
        e.Handled = true;
    }

    private void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (FindPainter()?.Tool != DrawingTool.Erase)
        {
            return;
        }

        Remove();
        e.Handled = true;
    }

    /// <summary>
    /// Moves only the dragged point, and only while the left button stays pressed. Example: press
    /// at (100,100), pointer now at (130,90), delta (30,-10). The label center moves from (200,100)
    /// to (230,90) and the tip keeps its start value.
    /// </summary>
    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (_dragTarget == DragTarget.None || Parent is not Canvas parent || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        var position = e.GetPosition(parent);
        var delta = position - _dragStart;
        SetGeometry(
            _dragTarget == DragTarget.Label ? _startLabelCenter + delta : _startLabelCenter,
            _dragTarget == DragTarget.Tip ? _startTip + delta : _startTip);
        e.Handled = true;
    }

    /// <summary>
    /// The drag target is cleared before capture is released. The painter is then asked to resolve
    /// collisions for the part that moved, and the move is committed as "Move arrow text".
    /// </summary>
    private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_dragTarget == DragTarget.None)
        {
            return;
        }

        var draggedTarget = _dragTarget;
        _dragTarget = DragTarget.None;
        ReleaseMouseCapture();
        var painter = FindPainter();
        if (draggedTarget == DragTarget.Label)
        {
            painter?.ResolveArrowTextLabelCollision(this);
        }
        else if (draggedTarget == DragTarget.Tip)
        {
            painter?.ResolveArrowTextTipCollision(this);
        }
        painter?.CommitArrowTextGeometryChanged(
            this,
            _historyStartText,
            _historyStartLabelCenter,
            _historyStartTip,
            _historyStartBrush,
            _historyStartThickness,
            _historyStartImageSource,
            _historyStartZIndex,
            "Move arrow text");
        e.Handled = true;
    }

    /// <summary>
    /// Example with label 160x40 centered at (200,100), tip (50,300) and padding 10:
    /// left=min(120,50)-10=40, top=min(80,300)-10=70, right=max(280,50)+10=290,
    /// bottom=max(120,300)+10=310. The item is placed at (40,70), sized 250x240, with the local
    /// label center at (160,30) and the local tip at (10,230).
    /// </summary>
    private void NormalizeBounds()
    {
        var left = Math.Min(_labelCenter.X - _labelWidth / 2, _tip.X) - _sizes.ArrowTextBoundsPadding;
        var top = Math.Min(_labelCenter.Y - _labelHeight / 2, _tip.Y) - _sizes.ArrowTextBoundsPadding;
        var right = Math.Max(_labelCenter.X + _labelWidth / 2, _tip.X) + _sizes.ArrowTextBoundsPadding;
        var bottom = Math.Max(_labelCenter.Y + _labelHeight / 2, _tip.Y) + _sizes.ArrowTextBoundsPadding;
        SetLeft(this, left);
        SetTop(this, top);
        _labelCenter -= new Vector(left, top);
        _tip -= new Vector(left, top);
        Width = right - left;
        Height = bottom - top;
        Redraw();
    }

    /// <summary>
    /// Does nothing until the item has a Canvas parent. Math.Clamp needs min ≤ max, which holds
    /// because each half-size and head margin is capped at half the canvas dimension. Example:
    /// canvas 800 wide and label 160 wide keep the center X within [80,720].
    /// </summary>
    private void ConstrainGeometryToCanvas(ref Point labelCenter, ref Point tip)
    {
        if (Parent is not Canvas parent)
        {
            return;
        }

        var canvasWidth = parent.Width;
        var canvasHeight = parent.Height;
        var halfWidth = Math.Min(_labelWidth, canvasWidth) / 2;
        var halfHeight = Math.Min(_labelHeight, canvasHeight) / 2;
        labelCenter = new Point(
            Math.Clamp(labelCenter.X, halfWidth, canvasWidth - halfWidth),
            Math.Clamp(labelCenter.Y, halfHeight, canvasHeight - halfHeight));
        // The tip is kept at least one head length plus half the stroke from every edge, so the
        // arrow head stays inside the canvas.
        var headLength = Math.Min(
            _sizes.ResolveArrowTextHeadLength(ArrowThickness) + ArrowThickness / 2,
            Math.Min(canvasWidth, canvasHeight) / 2);
        tip = new Point(
            Math.Clamp(tip.X, headLength, canvasWidth - headLength),
            Math.Clamp(tip.Y, headLength, canvasHeight - headLength));
    }

    /// <summary>
    /// Draws the arrow from the label edge to the tip, and centers both the halo and the frame on
    /// the label center. The caret's Y is the middle of the text area: frame top, plus the image
    /// row with its margins, plus half the text height. The text height is floored at the minimum
    /// label height.
    /// </summary>
    private void Redraw()
    {
        var arrowStart = GetArrowStart(_labelCenter, _tip);
        _arrow.Data = CreateArrowGeometry(arrowStart, _tip, ArrowThickness);
        _labelDragArea.Width = _labelFrame.Width + _sizes.ArrowTextDragPadding * 2;
        _labelDragArea.Height = _labelFrame.Height + _sizes.ArrowTextDragPadding * 2;
        SetLeft(_labelDragArea, _labelCenter.X - _labelDragArea.Width / 2);
        SetTop(_labelDragArea, _labelCenter.Y - _labelDragArea.Height / 2);
        SetLeft(_labelFrame, _labelCenter.X - _labelFrame.Width / 2);
        SetTop(_labelFrame, _labelCenter.Y - _labelFrame.Height / 2);
        var imageHeight = ImageSource is null ? 0 : _imageHost.Height + _imageHost.Margin.Top + _imageHost.Margin.Bottom;
        var frameTop = _labelCenter.Y - _labelFrame.Height / 2;
        var textHeight = Math.Max(_sizes.ArrowTextMinimumLabelHeight, _labelFrame.Height - imageHeight);
        var caretY = frameTop + imageHeight + textHeight / 2;
        SetLeft(_emptyCaret, _labelCenter.X - _emptyCaret.Width / 2);
        SetTop(_emptyCaret, caretY - _emptyCaret.Height / 2);
    }

    /// <summary>
    /// Shows the placeholder bar only while the text box is focused and empty. In that case it
    /// hides the real caret; otherwise it restores it in white.
    /// </summary>
    private void UpdateEmptyCaret()
    {
        var shouldShow = _textBox.IsKeyboardFocused && string.IsNullOrEmpty(Text);
        _emptyCaret.Visibility = shouldShow ? Visibility.Visible : Visibility.Collapsed;
        _textBox.CaretBrush = shouldShow ? Brushes.Transparent : Brushes.White;
    }

    /// <summary>
    /// Measures with an off-tree TextBlock that uses the text box's font, at the usable width:
    /// label width minus borders, padding and a safety margin, at least 1. Empty text is measured
    /// as a space, so an empty label keeps one line's height. The result is the larger of this and
    /// the ScrollViewer extent.
    /// </summary>
    private void ResizeLabelToText()
    {
        var labelCenter = LabelCenterOnCanvas;
        var tip = TipOnCanvas;
        var availableTextWidth = Math.Max(1, _labelWidth - _labelFrame.BorderThickness.Left - _labelFrame.BorderThickness.Right - _textBox.Padding.Left - _textBox.Padding.Right - _sizes.ArrowTextMeasureWidthSafety);
        var measure = new TextBlock
        {
            Text = string.IsNullOrEmpty(Text) ? " " : Text,
            FontFamily = _textBox.FontFamily,
            FontSize = _textBox.FontSize,
            FontStyle = _textBox.FontStyle,
            FontStretch = _textBox.FontStretch,
            FontWeight = _textBox.FontWeight,
            TextWrapping = TextWrapping.Wrap,
            Width = availableTextWidth
        };
        measure.Measure(new Size(availableTextWidth, double.PositiveInfinity));
        var textHeight = measure.DesiredSize.Height;
        if (_textBox.Template.FindName("PART_ContentHost", _textBox) is ScrollViewer scrollViewer)
        {
            textHeight = Math.Max(textHeight, scrollViewer.ExtentHeight);
        }
        // The image row is 62% of the label width, for example 124 for a width of 200.
        var imageHeight = ImageSource is null ? 0 : _labelWidth * 0.62;
        _imageHost.Height = imageHeight;
        // The label height also adds one extra font size on top of the text, image, borders and
        // padding, and is never below the minimum label height.
        _labelHeight = Math.Max(_sizes.ArrowTextMinimumLabelHeight, textHeight + imageHeight + _labelFrame.BorderThickness.Top + _labelFrame.BorderThickness.Bottom + _textBox.Padding.Top + _textBox.Padding.Bottom + _textBox.FontSize);
        _labelFrame.Height = _labelHeight;
        // Re-applies the canvas-space points read before the height change, so the label stays
        // centered on the same canvas point while the bounds grow or shrink. Before the item is
        // placed, only the frame height is updated.
        if (Parent is not null)
        {
            SetGeometry(labelCenter, tip);
        }
    }

    /// <summary>
    /// Queued at Loaded priority on the dispatcher, so it runs after the layout triggered by the
    /// change.
    /// </summary>
    private void ScheduleResizeLabelToText()
    {
        if (_resizePending)
        {
            return;
        }

        _resizePending = true;
        Dispatcher.BeginInvoke(() =>
        {
            _resizePending = false;
            ResizeLabelToText();
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private ControlTemplate CreateRoundedTextBoxTemplate()
    {
        var template = new ControlTemplate(typeof(TextBox));
        var root = new FrameworkElementFactory(typeof(Border));
        root.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        root.SetValue(Border.CornerRadiusProperty, new CornerRadius(_sizes.ArrowTextInnerCornerRadius));
        var content = new FrameworkElementFactory(typeof(ScrollViewer));
        content.Name = "PART_ContentHost";
        root.AppendChild(content);
        template.VisualTree = root;
        return template;
    }

    /// <summary>
    /// OnLoad caching reads the whole file during EndInit, and Freeze makes the bitmap immutable.
    /// History is captured only after loading succeeds, so a file that fails to load changes
    /// nothing and is silently ignored.
    /// </summary>
    private void AddImageFromDialog()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Add image",
            Filter = "Image files (*.png;*.jpg;*.jpeg;*.webp)|*.png;*.jpg;*.jpeg;*.webp",
            Multiselect = false,
            CheckFileExists = true
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(dialog.FileName);
            bitmap.EndInit();
            bitmap.Freeze();
            CaptureHistoryStart();
            ImageSource = bitmap;
            FindPainter()?.CommitArrowTextGeometryChanged(
                this,
                _historyStartText,
                _historyStartLabelCenter,
                _historyStartTip,
                _historyStartBrush,
                _historyStartThickness,
                _historyStartImageSource,
                _historyStartZIndex,
                "Add arrow text image");
        }
        catch
        {
        }
    }

    /// <summary>
    /// The image is drawn as a Uniform-stretched brush on the host's background. The label is
    /// re-measured because the image row height is added to the label height.
    /// </summary>
    private void SetImageSource(ImageSource? source)
    {
        _imageSource = source;
        _imageHost.Visibility = source is null ? Visibility.Collapsed : Visibility.Visible;
        _imageHost.Background = source is null ? null : new ImageBrush(source)
        {
            Stretch = Stretch.Uniform
        };
        ResizeLabelToText();
        ScheduleResizeLabelToText();
        FindPainter()?.NotifyArrowTextChanged();
    }

    /// <summary>
    /// Rebuilds the live label layout with scaled values. The first row is the image height (62% of
    /// the scaled label width) plus the top padding, and the text fills the remaining row. Image
    /// width is the content width minus horizontal padding, at least 1. Clipping keeps overflowing
    /// text inside the frame.
    /// </summary>
    private static FrameworkElement CreateSnapshotLabelContent(
        string text,
        ImageSource imageSource,
        double labelWidth,
        double labelHeight,
        double scaleX,
        double scaleY,
        double scale,
        PainterDrawingSizeResolver.Sizes sizes)
    {
        var borderThickness = sizes.ArrowTextBorderThickness * scale;
        var contentWidth = Math.Max(1, labelWidth - borderThickness * 2);
        var imageHeight = labelWidth * 0.62;
        var imageWidth = Math.Max(1, contentWidth - sizes.ArrowTextHorizontalPadding * scaleX * 2);

        var grid = new Grid
        {
            ClipToBounds = true
        };
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(imageHeight + sizes.ArrowTextVerticalPadding * scaleY) });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var image = new Image
        {
            Source = imageSource,
            Width = imageWidth,
            Height = imageHeight,
            Margin = new Thickness(
                sizes.ArrowTextHorizontalPadding * scaleX,
                sizes.ArrowTextVerticalPadding * scaleY,
                sizes.ArrowTextHorizontalPadding * scaleX,
                0),
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetRow(image, 0);
        grid.Children.Add(image);

        var textBlock = new TextBlock
        {
            Text = text,
            Foreground = Brushes.White,
            FontSize = sizes.ArrowTextFontSize * scale,
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(
                sizes.ArrowTextHorizontalPadding * scaleX,
                sizes.ArrowTextVerticalPadding * scaleY,
                sizes.ArrowTextHorizontalPadding * scaleX,
                sizes.ArrowTextVerticalPadding * scaleY)
        };
        Grid.SetRow(textBlock, 1);
        grid.Children.Add(textBlock);
        return grid;
    }

    /// <summary>
    /// Returns where the ray from the label center toward the tip leaves the label rectangle, at a
    /// factor of min(halfWidth/|dx|, halfHeight/|dy|). Example: label 160x40 at (0,0) and tip
    /// (200,100) give 0.4 and 0.2, so the start is (40,20) on the bottom edge. Components under
    /// 0.001 are ignored; a tip closer than 1 unit starts at the center.
    /// </summary>
    private Point GetArrowStart(Point labelCenter, Point tip)
    {
        var direction = tip - labelCenter;
        if (direction.Length < 1)
        {
            return labelCenter;
        }

        var txSafe = Math.Abs(direction.X) < 0.001 ? double.MaxValue : (_labelWidth / 2) / Math.Abs(direction.X);
        var tySafe = Math.Abs(direction.Y) < 0.001 ? double.MaxValue : (_labelHeight / 2) / Math.Abs(direction.Y);
        return labelCenter + direction * Math.Min(txSafe, tySafe);
    }

    /// <summary>
    /// True when the inflated label rectangle meets the given rectangle, or when the arrow stroke,
    /// widened by the clearance on each side, overlaps it.
    /// </summary>
    internal bool CollidesWithLabel(Rect labelBounds, double clearance)
    {
        if (GetLabelBounds(LabelCenterOnCanvas, clearance).IntersectsWith(labelBounds))
        {
            return true;
        }

        var widened = CreateArrowGeometry(GetArrowStart(LabelCenterOnCanvas, TipOnCanvas), TipOnCanvas, ArrowThickness)
            .GetWidenedPathGeometry(new Pen(Brushes.Black, ArrowThickness + clearance * 2));
        return widened.FillContainsWithDetail(new RectangleGeometry(labelBounds)) != IntersectionDetail.Empty;
    }

    /// <summary>
    /// The label rectangle at the given center, inflated by the clearance on every side. It uses
    /// this item's current label size.
    /// </summary>
    internal Rect GetLabelBounds(Point center, double clearance)
    {
        return new Rect(
            center.X - _labelWidth / 2 - clearance,
            center.Y - _labelHeight / 2 - clearance,
            _labelWidth + clearance * 2,
            _labelHeight + clearance * 2);
    }

    /// <summary>
    /// Tests a candidate tip for this arrow against the other item's label and then its arrow. Both
    /// shapes are inflated by the clearance, so they must be about twice the clearance apart to
    /// pass.
    /// </summary>
    internal bool ArrowCollidesWith(ArrowTextItem other, Point tip, double clearance)
    {
        var myArrow = GetArrowCollisionGeometry(LabelCenterOnCanvas, tip, clearance);
        var otherLabel = new RectangleGeometry(other.GetLabelBounds(other.LabelCenterOnCanvas, clearance));
        if (myArrow.FillContainsWithDetail(otherLabel) != IntersectionDetail.Empty)
        {
            return true;
        }

        var otherArrow = other.GetArrowCollisionGeometry(other.LabelCenterOnCanvas, other.TipOnCanvas, clearance);
        return myArrow.FillContainsWithDetail(otherArrow) != IntersectionDetail.Empty;
    }

    /// <summary>
    /// Combines the current label center with any tip, so callers can try a tip before moving it.
    /// The stroke is widened to the thickness plus the clearance on both sides.
    /// </summary>
    private PathGeometry GetArrowCollisionGeometry(Point labelCenter, Point tip, double clearance)
    {
        var arrowStart = GetArrowStart(labelCenter, tip);
        var arrowGeometry = CreateArrowGeometry(arrowStart, tip, ArrowThickness);
        return arrowGeometry.GetWidenedPathGeometry(new Pen(Brushes.Black, ArrowThickness + clearance * 2));
    }

    /// <summary>
    /// The direction runs from the tip back to the start. For near-zero length it defaults to
    /// (0,-1), which treats the start as above the tip. The shaft and the two head lines are
    /// unfilled open figures drawn only by the stroke. The geometry is frozen before it is
    /// returned.
    /// </summary>
    private Geometry CreateArrowGeometry(Point start, Point tip, double thickness)
    {
        var direction = start - tip;
        if (direction.Length < 1)
        {
            direction = new Vector(0, -1);
        }
        direction.Normalize();
        var side = new Vector(-direction.Y, direction.X);
        var headLength = _sizes.ResolveArrowTextHeadLength(thickness);
        var headStart = tip + direction * headLength;
        var headWidth = PainterDrawingSizeResolver.Sizes.ResolveArrowHeadWidth(headLength);
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            ctx.BeginFigure(start, false, false);
            ctx.LineTo(tip, true, false);
            ctx.BeginFigure(headStart + side * headWidth, false, false);
            ctx.LineTo(tip, true, false);
            ctx.LineTo(headStart - side * headWidth, true, false);
        }
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// Adds the item's Left and Top to a local point. An unset value counts as 0.
    /// </summary>
    private Point ToCanvas(Point point)
    {
        var left = GetLeft(this);
        var top = GetTop(this);
        return new Point((double.IsNaN(left) ? 0 : left) + point.X, (double.IsNaN(top) ? 0 : top) + point.Y);
    }

    /// <summary>
    /// Walks up visual parents to the nearest PainterView. It returns null when the item is not
    /// inside one, and callers then skip the painter work.
    /// </summary>
    private PainterView? FindPainter()
    {
        DependencyObject? current = this;
        while (current != null && current is not PainterView)
        {
            current = VisualTreeHelper.GetParent(current);
        }

        return current as PainterView;
    }

    /// <summary>
    /// Removal is delegated to the painter as a commit; the item does not detach itself.
    /// </summary>
    private void Remove()
    {
        FindPainter()?.CommitArrowTextRemoved(this);
    }

    /// <summary>
    /// Stores the current state with positions in canvas coordinates, along with the item's
    /// z-index.
    /// </summary>
    private void CaptureHistoryStart()
    {
        _historyStartText = Text;
        _historyStartLabelCenter = LabelCenterOnCanvas;
        _historyStartTip = TipOnCanvas;
        _historyStartBrush = ArrowBrush;
        _historyStartThickness = ArrowThickness;
        _historyStartImageSource = ImageSource;
        _historyStartZIndex = GetZIndex(this);
    }

    /// <summary>
    /// None marks that no drag is in progress; mouse moves and releases are ignored while it is
    /// set.
    /// </summary>
    private enum DragTarget
    {
        None,
        Label,
        Tip
    }
}
