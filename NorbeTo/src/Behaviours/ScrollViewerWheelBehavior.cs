/*
 * Attached property that replaces default mouse-wheel scrolling with a fixed number of line steps
 * on the nearest ScrollViewer found by walking up the visual tree. The handler is added with
 * handledEventsToo, so it runs even after an inner control has handled the wheel event. It marks
 * the event handled so the ScrollViewer does not also scroll by its own amount.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace NorbeTo.Behaviours;

public static class ScrollViewerWheelBehavior
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(ScrollViewerWheelBehavior),
            new PropertyMetadata(false, OnIsEnabledChanged));

    /// <summary>
    /// One shared delegate instance is used for both AddHandler and RemoveHandler.
    /// </summary>
    private static readonly MouseWheelEventHandler Handler = OnPreviewMouseWheel;

    public static void SetIsEnabled(DependencyObject element, bool value)
        => element.SetValue(IsEnabledProperty, value);

    public static bool GetIsEnabled(DependencyObject element)
        => (bool)element.GetValue(IsEnabledProperty);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement element)
        {
            return;
        }

        if (e.NewValue is bool on && on)
        {
            element.AddHandler(UIElement.PreviewMouseWheelEvent, Handler, handledEventsToo: true);
        }
        else
        {
            element.RemoveHandler(UIElement.PreviewMouseWheelEvent, Handler);
        }
    }

    private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Prefer the visual ancestor of the wheel's real target over the attaching element.
        ScrollViewer? sv = FindParentScrollViewer(e.OriginalSource as DependencyObject)
                         ?? FindParentScrollViewer(sender as DependencyObject);
        if (sv is null)
        {
            return;
        }

        e.Handled = true;

        // Each event scrolls WheelScrollLines lines whatever the size of Delta, falling back to 3
        // when the setting is zero or negative; a Delta of zero scrolls down.
        int lines = SystemParameters.WheelScrollLines;
        if (lines <= 0)
        {
            lines = 3;
        }

        if (e.Delta > 0)
        {
            for (int i = 0; i < lines; i++) sv.LineUp();
        }
        else
        {
            for (int i = 0; i < lines; i++) sv.LineDown();
        }
    }

    /// <summary>
    /// Starts at the given element itself, so a ScrollViewer passed in is returned directly.
    /// </summary>
    private static ScrollViewer? FindParentScrollViewer(DependencyObject? current)
    {
        while (current is not null)
        {
            if (current is ScrollViewer sv)
            {
                return sv;
            }
            current = VisualTreeHelper.GetParent(current);
        }
        return null;
    }
}
