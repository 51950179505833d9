/*
 * Sizes and centres a single child so it keeps a width-to-height ratio inside whatever space the
 * parent offers. Measure and arrange both go through Fit, which picks the largest box of that
 * ratio within the given size. Arrange then shifts the child by half the leftover space on each
 * axis. A ratio of zero turns fitting off and passes the space through unchanged.
 */
using System.Windows;
using System.Windows.Controls;

namespace NorbeTo.UserControls.Player;

/// <summary>
/// Constrains its decorated child to a fixed aspect ratio, centred and
/// fitted inside the available space.
/// </summary>
public sealed class AspectRatioDecorator : Decorator
{
    /// <summary>Identifies <see cref="AspectRatio"/>.</summary>
    public static readonly DependencyProperty AspectRatioProperty =
        DependencyProperty.Register(nameof(AspectRatio), typeof(double),
            typeof(AspectRatioDecorator), new FrameworkPropertyMetadata(0.0,
                FrameworkPropertyMetadataOptions.AffectsMeasure
                | FrameworkPropertyMetadataOptions.AffectsArrange),
            value => value is double ratio && double.IsFinite(ratio) && ratio >= 0);

    /// <summary>Width-to-height proportion enforced around the child.</summary>
    public double AspectRatio
    {
        get => (double)GetValue(AspectRatioProperty);
        set => SetValue(AspectRatioProperty, value);
    }

    /// <inheritdoc />
    protected override Size MeasureOverride(Size constraint)
    {
        if (Child is null)
        {
            return default;
        }
        // With both dimensions unbounded there is no finite box to fit, so the child reports its
        // own desired size.
        if (AspectRatio == 0d
            || double.IsInfinity(constraint.Width) && double.IsInfinity(constraint.Height))
        {
            Child.Measure(constraint);
            return Child.DesiredSize;
        }
        var size = Fit(constraint);
        Child.Measure(size);
        return size;
    }

    /// <inheritdoc />
    protected override Size ArrangeOverride(Size arrangeSize)
    {
        var size = Fit(arrangeSize);
        // For an 800x600 slot the 800x450 box lands 75 down, leaving equal bands above and below.
        Child?.Arrange(new Rect((arrangeSize.Width - size.Width) / 2d,
            (arrangeSize.Height - size.Height) / 2d, size.Width, size.Height));
        return arrangeSize;
    }

    private Size Fit(Size available)
    {
        if (AspectRatio == 0d)
        {
            return available;
        }
        // Example: 800x600 at ratio 16/9 gives min(800, 1066.7) = 800 wide and 800 / 1.778 = 450
        // high.
        var width = Math.Min(available.Width, available.Height * AspectRatio);
        return new Size(width, width / AspectRatio);
    }
}
