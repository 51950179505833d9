/*
 * Shows the hue and saturation controls for one adjustment layer. The constructor binds the layer
 * and hooks both sliders into the base class's edit handling. Reset zeroes both values between
 * StartInteractiveEdit and CompleteInteractiveEdit, so they change as one edit.
 */
using System.Windows;
using System.Windows.Input;
using NorbeTo.UserControls.Painter.Adjustments;

namespace NorbeTo.UserControls.Painter;

public partial class HueSaturationAdjustmentWindow : PainterAdjustmentWindowBase
{
    internal HueSaturationAdjustmentWindow(PainterAdjustmentLayer adjustment)
    {
        InitializeComponent();
        InitializeAdjustment(adjustment);
        // This runs after InitializeComponent because HueSlider and SaturationSlider exist only
        // once the XAML has loaded.
        AttachSliderInteraction(HueSlider);
        AttachSliderInteraction(SaturationSlider);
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
        Adjustment.Hue = 0;
        Adjustment.Saturation = 0;
        CompleteInteractiveEdit();
    }
}
