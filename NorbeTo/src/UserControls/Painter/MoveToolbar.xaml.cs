/*
 * Keeps the move tool's toggle button in step with the active tool and reports when the user
 * checks it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
namespace NorbeTo.UserControls.Painter;

public partial class MoveToolbar : UserControl
{
    private bool _isUpdatingToolState;

    public event EventHandler<DrawingTool>? ToolSelected;

    public MoveToolbar()
    {
        InitializeComponent();

        BtnMove.Checked += (_, _) =>
        {
            if (_isUpdatingToolState)
                return;

            SelectTool(DrawingTool.Move);
            ToolSelected?.Invoke(this, DrawingTool.Move);
        };
        BtnMove.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // Ignoring presses on a checked button stops the user from unchecking it.
            if (BtnMove.IsChecked == true)
                e.Handled = true;
        };
    }

    public void SelectTool(DrawingTool tool)
    {
        // The flag keeps the Checked handler from raising ToolSelected when the change comes from
        // outside.
        _isUpdatingToolState = true;
        BtnMove.IsChecked = tool == DrawingTool.Move;
        _isUpdatingToolState = false;
    }
}
