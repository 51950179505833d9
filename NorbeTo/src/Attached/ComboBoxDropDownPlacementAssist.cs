/*
 * Attached behaviour for ComboBox that, just before the drop-down opens by a mouse press or an
 * opening key, measures the free space above and below the field on its monitor's working area,
 * then sets the popup's placement and MaxDropDownHeight. Turning the property on saves the current
 * MaxDropDownHeight in a private attached property and hooks the preview handlers. Turning it off
 * unhooks them and clears the saved value. Each placement pass sizes against that saved height
 * rather than the current one, since earlier passes overwrite the current one.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using DrawingRectangle = System.Drawing.Rectangle;
using WinForms = System.Windows.Forms;
using WpfPoint = System.Windows.Point;

namespace NorbeTo.Attached;

/// <summary>
/// Places a ComboBox popup above the field only when the space below is too small for the popup and there
/// is more space above, and limits the drop-down height to the chosen side of the working area.
/// </summary>
public static class ComboBoxDropDownPlacementAssist
{
    /// <summary>
    /// Allowance for the popup's border and shadow, in device-independent units. It is added to the
    /// requested popup height and subtracted from the available height.
    /// </summary>
    private const double PopupChromePadding = 10;
    private const double EdgePadding = 2;
    private const double MinimumDropDownHeight = 80;

    public static readonly DependencyProperty KeepWithinWorkAreaProperty =
        DependencyProperty.RegisterAttached(
            "KeepWithinWorkArea",
            typeof(bool),
            typeof(ComboBoxDropDownPlacementAssist),
            new PropertyMetadata(false, OnKeepWithinWorkAreaChanged));

    /// <summary>
    /// Holds the MaxDropDownHeight seen when the feature was enabled; NaN means nothing is stored.
    /// </summary>
    private static readonly DependencyProperty OriginalMaxDropDownHeightProperty =
        DependencyProperty.RegisterAttached(
            "OriginalMaxDropDownHeight",
            typeof(double),
            typeof(ComboBoxDropDownPlacementAssist),
            new PropertyMetadata(double.NaN));

    public static void SetKeepWithinWorkArea(DependencyObject element, bool value)
        => element.SetValue(KeepWithinWorkAreaProperty, value);

    public static bool GetKeepWithinWorkArea(DependencyObject element)
        => (bool)element.GetValue(KeepWithinWorkAreaProperty);

    private static void OnKeepWithinWorkAreaChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ComboBox comboBox)
        {
            return;
        }

        if ((bool)e.NewValue)
        {
            comboBox.SetValue(OriginalMaxDropDownHeightProperty, comboBox.MaxDropDownHeight);
            comboBox.PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
            comboBox.PreviewKeyDown += OnPreviewKeyDown;
        }
        else
        {
            comboBox.PreviewMouseLeftButtonDown -= OnPreviewMouseLeftButtonDown;
            comboBox.PreviewKeyDown -= OnPreviewKeyDown;
            comboBox.ClearValue(OriginalMaxDropDownHeightProperty);
        }
    }

    private static void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The press that opens the drop-down arrives here while the box is still closed, so
        // placement is set before the popup shows.
        if (sender is ComboBox { IsDropDownOpen: false } comboBox)
        {
            UpdatePlacement(comboBox);
        }
    }

    private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not ComboBox { IsDropDownOpen: false } comboBox)
        {
            return;
        }

        // Down, Up, F4, or any key pressed while Alt is held count as opening keys.
        bool opensDropDown = e.Key is Key.Down or Key.Up or Key.F4 ||
                             ((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt);
        if (opensDropDown)
        {
            UpdatePlacement(comboBox);
        }
    }

    private static void UpdatePlacement(ComboBox comboBox)
    {
        if (!comboBox.IsVisible || comboBox.ActualHeight <= 0)
        {
            return;
        }

        // Builds the template's visual tree if needed so PART_Popup can be found; the descendant
        // search covers templates that name the popup otherwise.
        comboBox.ApplyTemplate();
        Popup? popup = comboBox.Template.FindName("PART_Popup", comboBox) as Popup ??
                       FindDescendant<Popup>(comboBox);
        if (popup is null)
        {
            return;
        }

        // PointToScreen and the working area are in device pixels. This matrix converts them to
        // device-independent units to match MaxDropDownHeight, and falls back to identity when
        // there is no presentation source.
        Matrix deviceTransform = PresentationSource.FromVisual(comboBox)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
        WpfPoint comboTopLeftScreen = comboBox.PointToScreen(new WpfPoint(0, 0));
        WpfPoint comboBottomRightScreen = comboBox.PointToScreen(new WpfPoint(comboBox.ActualWidth, comboBox.ActualHeight));
        DrawingRectangle workingArea = WinForms.Screen.FromPoint(new System.Drawing.Point(
            (int)comboTopLeftScreen.X,
            (int)comboTopLeftScreen.Y)).WorkingArea;

        WpfPoint comboTopLeft = deviceTransform.Transform(comboTopLeftScreen);
        WpfPoint comboBottomRight = deviceTransform.Transform(comboBottomRightScreen);
        WpfPoint workingAreaTopLeft = deviceTransform.Transform(new WpfPoint(workingArea.Left, workingArea.Top));
        WpfPoint workingAreaBottomRight = deviceTransform.Transform(new WpfPoint(workingArea.Right, workingArea.Bottom));

        double availableAbove = Math.Max(0, comboTopLeft.Y - workingAreaTopLeft.Y - EdgePadding);
        double availableBelow = Math.Max(0, workingAreaBottomRight.Y - comboBottomRight.Y - EdgePadding);
        double originalMaxDropDownHeight = GetOriginalMaxDropDownHeight(comboBox);
        double requestedPopupHeight = originalMaxDropDownHeight + PopupChromePadding;
        // Above wins only when below cannot fit the full request and above has strictly more room.
        // Example: an original 300 requests 310; below 150 and above 500 give Top, available 490,
        // height 300. Below 150 and above 100 keep Bottom, available max(80, 140) = 140, height
        // 140.
        bool openAbove = availableBelow < requestedPopupHeight && availableAbove > availableBelow;
        double availableHeight = Math.Max(MinimumDropDownHeight, (openAbove ? availableAbove : availableBelow) - PopupChromePadding);

        popup.Placement = openAbove ? PlacementMode.Top : PlacementMode.Bottom;
        comboBox.MaxDropDownHeight = Math.Min(originalMaxDropDownHeight, availableHeight);
    }

    /// <summary>
    /// Falls back to the current MaxDropDownHeight when the stored value is NaN, infinite, zero or
    /// negative.
    /// </summary>
    private static double GetOriginalMaxDropDownHeight(ComboBox comboBox)
    {
        var storedHeight = (double)comboBox.GetValue(OriginalMaxDropDownHeightProperty);
        return double.IsFinite(storedHeight) && storedHeight > 0 ? storedHeight : comboBox.MaxDropDownHeight;
    }

    /// <summary>
    /// Depth-first, pre-order search that returns the first T found in the visual tree below the
    /// element, or null.
    /// </summary>
    private static T? FindDescendant<T>(DependencyObject dependencyObject)
        where T : DependencyObject
    {
        int childCount = VisualTreeHelper.GetChildrenCount(dependencyObject);
        for (int i = 0; i < childCount; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(dependencyObject, i);
            if (child is T match)
            {
                return match;
            }

            T? descendant = FindDescendant<T>(child);
            if (descendant is not null)
            {
                return descendant;
            }
        }

        return null;
    }
}
