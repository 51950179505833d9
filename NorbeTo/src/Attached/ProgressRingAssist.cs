/*
 * Inheritable attached Thickness for progress rings, defaulting to 0. Because of Inherits, a value
 * set on a container reaches its descendants, and AffectsRender redraws the element when the value
 * changes.
 */
using System.Windows;

namespace NorbeTo.Attached;

public static class ProgressRingAssist
{
    public static readonly DependencyProperty ThicknessProperty =
        DependencyProperty.RegisterAttached(
            "Thickness",
            typeof(double),
            typeof(ProgressRingAssist),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits));

    public static void SetThickness(DependencyObject element, double value)
    {
        element.SetValue(ThicknessProperty, value);
    }

    public static double GetThickness(DependencyObject element)
    {
        return (double)element.GetValue(ThicknessProperty);
    }
}
