/*
 * Runs the toolbar for the shape tools: three toggle buttons for the shape tools, a popup that
 * picks a shape operation, and two sliders for feather and margin. A user check on a toggle goes
 * through SelectTool, which sets all three buttons while _isUpdatingToolState is raised so the
 * nested Checked events do not recurse, then raises ToolSelected. A popup item turns its Tag into
 * the enum, updates the shown icon and raises OperationSelected. When the mouse leaves the
 * selector, the popup closes after 180 ms unless the mouse comes back first. Ending a slider thumb
 * drag raises SettingsChangeCommitted.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace NorbeTo.UserControls.Painter;

public partial class ShapeToolbar : UserControl
{
    /// <summary>
    /// Default 10; BindsTwoWayByDefault lets a plain XAML binding write slider changes back to the
    /// source.
    /// </summary>
    public static readonly DependencyProperty FeatherProperty =
        DependencyProperty.Register(
            nameof(Feather),
            typeof(double),
            typeof(ShapeToolbar),
            new FrameworkPropertyMetadata(
                10d,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    /// <summary>
    /// Same as Feather, but the default is 0.
    /// </summary>
    public static readonly DependencyProperty MarginValueProperty =
        DependencyProperty.Register(
            nameof(MarginValue),
            typeof(double),
            typeof(ShapeToolbar),
            new FrameworkPropertyMetadata(
                0d,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    /// <summary>
    /// Closes the operation popup after a delay. MouseLeave stops the timer and starts it again, so
    /// each leave restarts the full 180 ms.
    /// </summary>
    private readonly DispatcherTimer _operationPopupCloseTimer;
    /// <summary>
    /// Set only while SelectTool writes IsChecked, so the Checked handlers can tell a programmatic
    /// check from a user one.
    /// </summary>
    private bool _isUpdatingToolState;

    /// <summary>
    /// Raised once when a feather or margin thumb drag ends, not on every value change during the
    /// drag.
    /// </summary>
    public event EventHandler? SettingsChangeCommitted;

    public event EventHandler<DrawingTool>? ToolSelected;

    public event EventHandler<PainterShapeOperation>? OperationSelected;

    public ShapeToolbar()
    {
        InitializeComponent();

        // Each handler calls SelectTool, which checks this same button again. Without the guard,
        // that nested Checked event would call SelectTool a second time.
        BtnShape.Checked += (_, _) =>
        {
            if (!_isUpdatingToolState) SelectTool(DrawingTool.Shape);
        };
        BtnShapeMove.Checked += (_, _) =>
        {
            if (!_isUpdatingToolState) SelectTool(DrawingTool.ShapeMove);
        };
        BtnShapeFillet.Checked += (_, _) =>
        {
            if (!_isUpdatingToolState) SelectTool(DrawingTool.ShapeFillet);
        };

        // Swallows a press on a toggle that is already checked, so a click cannot uncheck it and
        // leave no shape tool selected.
        BtnShape.PreviewMouseLeftButtonDown += ToolToggle_PreviewMouseLeftButtonDown;
        BtnShapeMove.PreviewMouseLeftButtonDown += ToolToggle_PreviewMouseLeftButtonDown;
        BtnShapeFillet.PreviewMouseLeftButtonDown += ToolToggle_PreviewMouseLeftButtonDown;

        // Bound to this control's Dispatcher, so Tick runs on the UI thread and may set IsOpen
        // directly.
        _operationPopupCloseTimer = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(180)
        };
        // Runs once per start: it stops itself before closing the popup.
        _operationPopupCloseTimer.Tick += (_, _) =>
        {
            _operationPopupCloseTimer.Stop();
            ShapeOperationPopup.IsOpen = false;
        };

        // Thumb.DragCompletedEvent is a routed event raised by the slider's inner thumb, so it is
        // attached with AddHandler on the slider.
        FeatherSlider.AddHandler(
            Thumb.DragCompletedEvent,
            new DragCompletedEventHandler((_, _) => SettingsChangeCommitted?.Invoke(this, EventArgs.Empty)));
        MarginSlider.AddHandler(
            Thumb.DragCompletedEvent,
            new DragCompletedEventHandler((_, _) => SettingsChangeCommitted?.Invoke(this, EventArgs.Empty)));
    }

    public double Feather
    {
        get => (double)GetValue(FeatherProperty);
        set => SetValue(FeatherProperty, value);
    }

    public double MarginValue
    {
        get => (double)GetValue(MarginValueProperty);
        set => SetValue(MarginValueProperty, value);
    }

    /// <summary>
    /// For example, SelectTool(ShapeMove) leaves only BtnShapeMove checked. Any tool that is not
    /// one of the three unchecks all of them. ToolSelected is raised only when IsShapeTool() is
    /// true for the tool.
    /// </summary>
    public void SelectTool(DrawingTool tool)
    {
        _isUpdatingToolState = true;
        BtnShape.IsChecked = tool == DrawingTool.Shape;
        BtnShapeMove.IsChecked = tool == DrawingTool.ShapeMove;
        BtnShapeFillet.IsChecked = tool == DrawingTool.ShapeFillet;
        _isUpdatingToolState = false;

        if (tool.IsShapeTool())
        {
            ToolSelected?.Invoke(this, tool);
        }
    }

    /// <summary>
    /// Updates only the display and raises no event. Disabling collapses the selector and closes an
    /// open popup, and the icon is updated in both cases.
    /// </summary>
    public void SelectOperation(PainterShapeOperation operation, bool isEnabled)
    {
        ShapeOperationSelector.Visibility = isEnabled ? Visibility.Visible : Visibility.Collapsed;
        if (!isEnabled)
        {
            ShapeOperationPopup.IsOpen = false;
        }

        UpdateOperationIcon(operation);
    }

    /// <summary>
    /// Shared by all three toggles. It acts only when the sender is a ToggleButton that is already
    /// checked.
    /// </summary>
    private static void ToolToggle_PreviewMouseLeftButtonDown(
        object sender,
        MouseButtonEventArgs e)
    {
        if (sender is ToggleButton { IsChecked: true })
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Stopping a pending close first keeps the timer from shutting a popup the user has just
    /// reopened.
    /// </summary>
    private void BtnShapeOperation_Click(object sender, RoutedEventArgs e)
    {
        _operationPopupCloseTimer.Stop();
        ShapeOperationPopup.IsOpen = !ShapeOperationPopup.IsOpen;
    }

    /// <summary>
    /// Each item's Tag holds the integer value of the enum as a string. A non-Button sender, a
    /// non-string Tag, text that is not an integer, or a number the enum does not define is ignored
    /// without raising an event.
    /// </summary>
    private void ShapeOperationItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string rawOperation } ||
            !int.TryParse(rawOperation, out var operationValue) ||
            !Enum.IsDefined(typeof(PainterShapeOperation), operationValue))
        {
            return;
        }

        var operation = (PainterShapeOperation)operationValue;
        UpdateOperationIcon(operation);
        ShapeOperationPopup.IsOpen = false;
        OperationSelected?.Invoke(this, operation);
    }

    /// <summary>
    /// The mouse coming back before the delay ends cancels the pending close.
    /// </summary>
    private void ShapeOperationSelector_MouseEnter(object sender, MouseEventArgs e)
    {
        _operationPopupCloseTimer.Stop();
    }

    /// <summary>
    /// Only an open popup schedules a close, so leaving while it is closed does nothing.
    /// </summary>
    private void ShapeOperationSelector_MouseLeave(object sender, MouseEventArgs e)
    {
        if (!ShapeOperationPopup.IsOpen) return;
        _operationPopupCloseTimer.Stop();
        _operationPopupCloseTimer.Start();
    }

    /// <summary>
    /// None is shown as Combine. Exactly one of the four icons stays visible, and the tooltip's
    /// default arm also falls back to Combine.
    /// </summary>
    private void UpdateOperationIcon(PainterShapeOperation operation)
    {
        if (operation == PainterShapeOperation.None)
        {
            operation = PainterShapeOperation.Combine;
        }

        CurrentCombineShapeOperationIcon.Visibility = operation == PainterShapeOperation.Combine
            ? Visibility.Visible
            : Visibility.Collapsed;
        CurrentSubtractShapeOperationIcon.Visibility = operation == PainterShapeOperation.Subtract
            ? Visibility.Visible
            : Visibility.Collapsed;
        CurrentIntersectShapeOperationIcon.Visibility = operation == PainterShapeOperation.Intersect
            ? Visibility.Visible
            : Visibility.Collapsed;
        CurrentExcludeShapeOperationIcon.Visibility = operation == PainterShapeOperation.Exclude
            ? Visibility.Visible
            : Visibility.Collapsed;
        BtnShapeOperation.ToolTip = operation switch
        {
            PainterShapeOperation.Combine => "Combine Shapes",
            PainterShapeOperation.Subtract => "Subtract Front Shape",
            PainterShapeOperation.Intersect => "Intersect Shape Areas",
            PainterShapeOperation.Exclude => "Exclude Overlapping Shapes",
            _ => "Combine Shapes"
        };
    }
}
