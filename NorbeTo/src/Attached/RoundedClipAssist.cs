/*
 * Clips a FrameworkElement to a rounded rectangle the size of its current layout. Setting
 * CornerRadius hooks SizeChanged and builds the clip at once. After that, each resize calls
 * UpdateClip, which reads the radius back from the property.
 */
using System.Windows;
using System.Windows.Media;

namespace NorbeTo.Attached;

public static class RoundedClipAssist
{
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.RegisterAttached(
            "CornerRadius",
            typeof(double),
            typeof(RoundedClipAssist),
            new PropertyMetadata(0d, OnCornerRadiusChanged));

    public static double GetCornerRadius(DependencyObject obj) =>
        (double)obj.GetValue(CornerRadiusProperty);

    public static void SetCornerRadius(DependencyObject obj, double value) =>
        obj.SetValue(CornerRadiusProperty, value);

    private static void OnCornerRadiusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if((d as FrameworkElement) is not { } element)
        {
            return;
        }

        // Unsubscribing before subscribing keeps a single handler even when the radius is set many
        // times.
        element.SizeChanged -= Element_SizeChanged;
        element.SizeChanged += Element_SizeChanged;

        UpdateClip(element);
    }

    private static void Element_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if(sender is FrameworkElement element)
        {
            UpdateClip(element);
        }
    }

    private static void UpdateClip(FrameworkElement element)
    {
        var radius = GetCornerRadius(element);

        // A zero or negative radius, or an element that has not been measured yet, gets no clip.
        if(radius <= 0 || element.ActualWidth <= 0 || element.ActualHeight <= 0)
        {
            element.Clip = null;
            return;
        }

        // Both radii take the same value, so 8 on a 100×40 element rounds each corner by 8.
        element.Clip = new RectangleGeometry(new Rect(0, 0, element.ActualWidth, element.ActualHeight), radius, radius);
    }
}
