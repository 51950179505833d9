/*
 * Shows a small popup of fixed color swatches next to an element and returns the chosen hex
 * string, or null if dismissed, as a task. ShowAtMouseAsync builds a fresh picker on every call,
 * and ShowAsync places it in a new Popup and captures the mouse to its subtree. The task completes
 * on whichever happens first: a swatch click, a click outside, lost capture, or the popup closing.
 * Every path closes the popup, and Popup_Closed then releases capture and detaches the popup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Button = System.Windows.Controls.Button;
using UserControl = System.Windows.Controls.UserControl;

namespace NorbeTo.UserControls;

public partial class NodeColorPickerPopup : UserControl
{
    public IReadOnlyList<string> Colors { get; } =
    [
        "#3FDC94", "#27c2db", "#70631f", "#7B8C84", "#613A34"
    ];
    /// <summary>
    /// Never replaced, so one picker can report only one result. TrySetResult on every path lets
    /// the first outcome win, and later ones, such as the Closed event after a swatch click, are
    /// ignored.
    /// </summary>
    private readonly TaskCompletionSource<string> _result = new();
    private Popup _popup;
    public NodeColorPickerPopup()
    {
        InitializeComponent();
        // Click-away dismissal: mouse is captured to this control while the popup is open,
        // so non-captured mouse-down releases capture and raises this tunnel event (docs).
        AddHandler(
            Mouse.PreviewMouseDownOutsideCapturedElementEvent,
            new MouseButtonEventHandler(Popup_PreviewMouseDownOutsideCapturedElement),
            true);
        // Capture taken elsewhere (or lost on deactivation) while open also dismisses the picker.
        AddHandler(
            Mouse.LostMouseCaptureEvent,
            new MouseEventHandler(Picker_LostMouseCapture),
            true);
    }
    public static Task<string> ShowAtMouseAsync(UIElement placementTarget)
    {
        ArgumentNullException.ThrowIfNull(placementTarget);
        var picker = new NodeColorPickerPopup();
        return picker.ShowAsync(placementTarget);
    }
    public Task<string> ShowAsync(UIElement placementTarget)
    {
        ArgumentNullException.ThrowIfNull(placementTarget);

        // StaysOpen keeps the popup from closing itself on outside clicks, leaving dismissal to
        // the capture handlers registered in the constructor.
        _popup = new Popup
        {
            Child = this,
            PlacementTarget = placementTarget,
            Placement = PlacementMode.Relative,
            AllowsTransparency = true,
            StaysOpen = true,
            Focusable = false
        };
        _popup.Closed += Popup_Closed;
        _popup.IsOpen = true;
        // SubTree capture still lets the swatch buttons inside receive clicks, while a press
        // anywhere else raises the outside-captured-element event.
        Mouse.Capture(this, CaptureMode.SubTree);
        return _result.Task;
    }
    private void ColorButton_Click(object sender, RoutedEventArgs e)
    {
        // Only a button whose Tag is a string counts; any other sender leaves the popup open with
        // no result.
        if (sender is not Button { Tag: string color })
        {
            return;
        }
        _result.TrySetResult(color);
        ClosePopup();
    }
    private void Popup_PreviewMouseDownOutsideCapturedElement(object sender, MouseButtonEventArgs e)
    {
        _result.TrySetResult(null);
        ClosePopup();
    }
    private void Picker_LostMouseCapture(object sender, MouseEventArgs e)
    {
        if (_popup == null || !_popup.IsOpen)
        {
            return;
        }
        // Capture moved to a descendant, such as a pressed swatch button, so the pointer is still
        // inside the picker.
        if (Mouse.Captured is DependencyObject captured && IsAncestorOf(captured))
        {
            return;
        }
        // A child (such as a color button) released its own capture: take it back for this control.
        if (Mouse.Captured == null && e.OriginalSource != this && Mouse.Capture(this, CaptureMode.SubTree))
        {
            return;
        }
        // Capture went outside the picker or could not be taken back, so this counts as a
        // dismissal.
        _result.TrySetResult(null);
        ClosePopup();
    }
    private void Popup_Closed(object sender, EventArgs e)
    {
        // Covers a close this class did not start; if a color was already chosen this is a no-op.
        _result.TrySetResult(null);
        ClearPopup();
    }
    private void ClosePopup()
    {
        if (_popup == null)
        {
            return;
        }

        _popup.IsOpen = false;
    }
    private void ClearPopup()
    {
        // Releases capture only if this control still holds it, so capture taken by another
        // element is left alone.
        if (Mouse.Captured == this)
        {
            Mouse.Capture(null);
        }
        if (_popup == null)
        {
            return;
        }
        _popup.Closed -= Popup_Closed;
        _popup.Child = null;
        _popup = null;
    }
}
