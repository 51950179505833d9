/*
 * Shows one toggle button for the marquee tools, with a hover popup that offers rectangle and
 * lasso variants. Entering the selector opens the popup at once. Leaving it starts a 180 ms timer
 * that closes the popup, and re-entering before then keeps it open. SelectTool is the single path
 * for changes: it remembers the last marquee variant, syncs the toggle without re-entering itself,
 * swaps the icon and raises ToolSelected.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
namespace NorbeTo.UserControls.Painter;

public partial class MarqueToolbar : UserControl
{
    private readonly System.Windows.Threading.DispatcherTimer _popupCloseTimer;
    /// <summary>
    /// Last marquee variant chosen. It is kept while a non-marquee tool is active, so checking the
    /// toggle again restores it.
    /// </summary>
    private DrawingTool _selectedTool = DrawingTool.RectangleMarque;
    /// <summary>
    /// Set while SelectTool changes IsChecked, so the Checked handler doesn't call SelectTool a
    /// second time.
    /// </summary>
    private bool _isUpdatingToolState;

    public event EventHandler<DrawingTool>? ToolSelected;

    public MarqueToolbar()
    {
        InitializeComponent();

        BtnMarque.Checked += (_, _) =>
        {
            if (!_isUpdatingToolState)
            {
                // Checking the toggle directly reselects the remembered variant, not a fixed
                // default.
                SelectTool(_selectedTool);
            }
        };
        BtnMarque.PreviewMouseLeftButtonDown += ToolToggle_PreviewMouseLeftButtonDown;
        _popupCloseTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(180)
        };
        _popupCloseTimer.Tick += (_, _) =>
        {
            _popupCloseTimer.Stop();
            MarquePopup.IsOpen = false;
        };
    }

    public void SelectTool(DrawingTool tool)
    {
        // Non-marquee tools leave _selectedTool unchanged, but they still uncheck the toggle and
        // are passed on through ToolSelected.
        if (tool.IsMarqueTool())
            _selectedTool = tool;

        _isUpdatingToolState = true;
        BtnMarque.IsChecked = tool.IsMarqueTool();
        _isUpdatingToolState = false;
        MarquePopup.IsOpen = false;
        if (tool.IsMarqueTool())
            UpdateIcon(tool);
        ToolSelected?.Invoke(this, tool);
    }

    private void ToolToggle_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is ToggleButton { IsChecked: true })
        {
            // Swallows presses on an already-checked toggle so the user can't uncheck it; only
            // SelectTool with another tool clears it.
            e.Handled = true;
        }
    }

    private void MarqueSelector_MouseEnter(object sender, MouseEventArgs e)
    {
        _popupCloseTimer.Stop();
        MarquePopup.IsOpen = true;
    }

    private void MarqueSelector_MouseLeave(object sender, MouseEventArgs e)
    {
        _popupCloseTimer.Stop();
        // Stopping and then starting restarts the 180 ms countdown from now.
        _popupCloseTimer.Start();
    }

    private void BtnRectangleMarque_Click(object sender, RoutedEventArgs e)
    {
        SelectTool(DrawingTool.RectangleMarque);
    }

    private void BtnLassoMarque_Click(object sender, RoutedEventArgs e)
    {
        SelectTool(DrawingTool.LassoMarque);
    }

    private void UpdateIcon(DrawingTool tool)
    {
        RectangleMarqueIcon.Visibility = tool == DrawingTool.RectangleMarque
            ? Visibility.Visible
            : Visibility.Collapsed;
        LassoMarqueIcon.Visibility = tool == DrawingTool.LassoMarque
            ? Visibility.Visible
            : Visibility.Collapsed;
        BtnMarque.ToolTip = tool == DrawingTool.LassoMarque ? "Polygonal lasso" : "Rectangle selection";
    }
}
