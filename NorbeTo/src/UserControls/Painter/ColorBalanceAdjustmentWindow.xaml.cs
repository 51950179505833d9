/*
 * Edits the colour balance of an adjustment layer with one shared set of three sliders, which
 * stands for shadows, midtones or highlights depending on the tone combo box. SynchronizeTone
 * copies the stored values for the chosen tone into the sliders. BalanceSlider_ValueChanged copies
 * slider moves back into the layer. The _isSynchronizingTone flag stops that copy from running
 * while the sliders are being loaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorbeTo.UserControls.Painter.Adjustments;

namespace NorbeTo.UserControls.Painter;

public partial class ColorBalanceAdjustmentWindow : PainterAdjustmentWindowBase
{
    /// <summary>
    /// This is true only while SynchronizeTone writes slider values, so the ValueChanged events
    /// that it causes don't write back into the layer.
    /// </summary>
    private bool _isSynchronizingTone;

    internal ColorBalanceAdjustmentWindow(PainterAdjustmentLayer adjustment)
    {
        InitializeComponent();
        InitializeAdjustment(adjustment);
        AttachSliderInteraction(CyanRedSlider);
        AttachSliderInteraction(MagentaGreenSlider);
        AttachSliderInteraction(YellowBlueSlider);
        // Without this first sync, the sliders would keep their XAML defaults rather than the
        // layer's current values for the selected tone.
        SynchronizeTone();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        DragWindow(e);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void ToneComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while InitializeComponent is still loading the XAML, when the
        // sliders may not exist yet; the constructor's own sync covers that start.
        if (IsInitialized)
        {
            SynchronizeTone();
        }
    }

    private void BalanceSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Without this guard, switching from Shadows to Highlights would set CyanRedSlider first
        // and fire this handler. MagentaGreenSlider and YellowBlueSlider still hold the shadow
        // values at that point. The handler would then write those shadow values over
        // HighlightsMagentaGreen and HighlightsYellowBlue.
        if (_isSynchronizingTone || Adjustment == null)
        {
            return;
        }

        // Index 0 is shadows and 2 is highlights; any other index, including 1 and -1 for no
        // selection, maps to midtones. All three values are written even when only one slider
        // moved.
        switch (ToneComboBox.SelectedIndex)
        {
            case 0:
                Adjustment.ShadowsCyanRed = CyanRedSlider.Value;
                Adjustment.ShadowsMagentaGreen = MagentaGreenSlider.Value;
                Adjustment.ShadowsYellowBlue = YellowBlueSlider.Value;
                break;
            case 2:
                Adjustment.HighlightsCyanRed = CyanRedSlider.Value;
                Adjustment.HighlightsMagentaGreen = MagentaGreenSlider.Value;
                Adjustment.HighlightsYellowBlue = YellowBlueSlider.Value;
                break;
            default:
                Adjustment.MidtonesCyanRed = CyanRedSlider.Value;
                Adjustment.MidtonesMagentaGreen = MagentaGreenSlider.Value;
                Adjustment.MidtonesYellowBlue = YellowBlueSlider.Value;
                break;
        }
    }

    private void SynchronizeTone()
    {
        if (Adjustment == null)
        {
            return;
        }

        // The flag is raised before any slider is set, because each assignment raises ValueChanged
        // at once.
        _isSynchronizingTone = true;
        try
        {
            switch (ToneComboBox.SelectedIndex)
            {
                case 0:
                    CyanRedSlider.Value = Adjustment.ShadowsCyanRed;
                    MagentaGreenSlider.Value = Adjustment.ShadowsMagentaGreen;
                    YellowBlueSlider.Value = Adjustment.ShadowsYellowBlue;
                    break;
                case 2:
                    CyanRedSlider.Value = Adjustment.HighlightsCyanRed;
                    MagentaGreenSlider.Value = Adjustment.HighlightsMagentaGreen;
                    YellowBlueSlider.Value = Adjustment.HighlightsYellowBlue;
                    break;
                default:
                    CyanRedSlider.Value = Adjustment.MidtonesCyanRed;
                    MagentaGreenSlider.Value = Adjustment.MidtonesMagentaGreen;
                    YellowBlueSlider.Value = Adjustment.MidtonesYellowBlue;
                    break;
            }
        }
        finally
        {
            // This is cleared in finally so that a throwing setter can't leave slider edits
            // blocked for good.
            _isSynchronizingTone = false;
        }
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        // All nine values are reset inside one interactive edit, so the painter previews and saves
        // the reset once.
        StartInteractiveEdit();
        Adjustment.ShadowsCyanRed = 0;
        Adjustment.ShadowsMagentaGreen = 0;
        Adjustment.ShadowsYellowBlue = 0;
        Adjustment.MidtonesCyanRed = 0;
        Adjustment.MidtonesMagentaGreen = 0;
        Adjustment.MidtonesYellowBlue = 0;
        Adjustment.HighlightsCyanRed = 0;
        Adjustment.HighlightsMagentaGreen = 0;
        Adjustment.HighlightsYellowBlue = 0;
        // Refreshes the visible sliders to the zeroed values before the edit is completed, so the
        // display and the saved values agree.
        SynchronizeTone();
        CompleteInteractiveEdit();
    }
}
