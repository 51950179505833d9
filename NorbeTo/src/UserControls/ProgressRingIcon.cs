/*
 * Icon element whose content is an indeterminate ProgressRing; InitializeChildren builds the ring
 * and binds its Width and Height to this element's own, so sizing the icon sizes the spinner.
 */
using System.Windows;
using System.Windows.Data;
using Wpf.Ui.Controls;

namespace NorbeTo.UserControls;

public class ProgressRingIcon : IconElement
{
    protected override UIElement InitializeChildren()
    {
        var ring = new ProgressRing
        {
            IsIndeterminate = true
        };

        ring.SetBinding(
            WidthProperty,
            new Binding(nameof(Width))
            {
                Source = this
            });

        ring.SetBinding(
            HeightProperty,
            new Binding(nameof(Height))
            {
                Source = this
            });

        return ring;
    }
}
