/*
 * Shows the brightness and contrast controls for one adjustment layer. The constructor binds the
 * layer and hooks both sliders into the base class's edit handling. Reset zeroes both values
 * between StartInteractiveEdit and CompleteInteractiveEdit, so they change as one edit.
 */
using System.Windows;
using System.Windows.Input;
using NorbeTo.UserControls.Painter.Adjustments;

namespace NorbeTo.UserControls.Painter;

public partial class BrightnessContrastAdjustmentWindow : PainterAdjustmentWindowBase
{
    internal BrightnessContrastAdjustmentWindow(PainterAdjustmentLayer adjustment)
    {
        InitializeComponent();
        InitializeAdjustment(adjustment);
        // This runs after InitializeComponent because the sliders are created by the XAML load and
        // are null before it.
        AttachSliderInteraction(BrightnessSlider);
        AttachSliderInteraction(ContrastSlider);
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        DragWindow(e);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        StartInteractiveEdit();
        Adjustment.Brightness = 0;
        Adjustment.Contrast = 0;
        CompleteInteractiveEdit();
    }
}
