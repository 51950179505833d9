/*
 * Gives an outlined shape a looping highlight in one of two modes: a dash that travels around the
 * outline, or a solid stroke whose brush fades in and out under a glow. Start measures the outline
 * from the points, scales thickness and dash length by the inverse view scale so they keep a
 * steady on-screen size, and calls Stop first so a previous highlight's animations do not stack.
 * Stop removes every animation and the drop shadow that either mode sets. Both modes repeat
 * forever until Stop runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace NorbeTo.UserControls.Painter.Application;

internal static class ShapePulseAnimator
{
    public static void Start(Shape shape, IReadOnlyList<Point> points, bool isRectangle, double viewScale, ShapePulseMode mode = ShapePulseMode.Spin)
    {
        // An empty point list returns before Stop, so any highlight already running on the shape
        // keeps going.
        if (shape is null || points.Count == 0)
        {
            return;
        }

        Stop(shape);
        // Flooring at 1 keeps dash and gap lengths positive for degenerate shapes whose points all
        // coincide.
        var perimeter = Math.Max(1, EstimatePerimeter(points, isRectangle));
        // Two screen units expressed in shape units: at viewScale 4 this is 0.5. The 0.001 floor
        // prevents division by zero.
        var thickness = 2d / Math.Max(viewScale, 0.001);
        // The dash is 24 screen units or 18% of the perimeter, whichever is longer: perimeter 400
        // at scale 1 gives max(24, 72) = 72, leaving a gap of 328.
        var visibleDash = Math.Max(24d / Math.Max(viewScale, 0.001), perimeter * 0.18);
        // When the dash already covers the outline, the gap is floored at 1, so the pattern can
        // run longer than the perimeter.
        var gapDash = Math.Max(1, perimeter - visibleDash);
        shape.Stroke = Brushes.Cyan;
        shape.StrokeThickness = thickness;
        shape.StrokeDashCap = PenLineCap.Round;
        shape.StrokeLineJoin = PenLineJoin.Round;
        shape.Opacity = 1;

        if (mode == ShapePulseMode.Pulse)
        {
            StartPulse(shape, thickness);
            return;
        }

        // WPF measures dash lengths in multiples of stroke thickness, hence the division: 72 and
        // 328 at thickness 2 become 36 and 164.
        shape.StrokeDashArray = new DoubleCollection { visibleDash / thickness, gapDash / thickness };
        // Shifting by exactly one pattern length (dash plus gap) per cycle makes the restart land
        // on an identical frame, so the loop has no visible jump.
        var offsets = new DoubleAnimation(0, -(visibleDash + gapDash) / thickness, TimeSpan.FromSeconds(1.15))
        {
            RepeatBehavior = RepeatBehavior.Forever,
            EasingFunction = CreateEase()
        };
        // Opacity dips to 0.72 and peaks at 1 on the same 1.15-second period as the dash travel,
        // so one brightness swell matches one dash pass.
        var opacity = new DoubleAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever, Duration = TimeSpan.FromSeconds(1.15) };
        opacity.KeyFrames.Add(new EasingDoubleKeyFrame(0.72, KeyTime.FromPercent(0), CreateEase()));
        opacity.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromPercent(0.5), CreateEase()));
        opacity.KeyFrames.Add(new EasingDoubleKeyFrame(0.72, KeyTime.FromPercent(1), CreateEase()));
        // Running animations override the local values set above until Stop removes them.
        shape.BeginAnimation(Shape.StrokeDashOffsetProperty, offsets);
        shape.BeginAnimation(UIElement.OpacityProperty, opacity);
    }

    public static void Stop(Shape shape)
    {
        if (shape is null)
        {
            return;
        }

        // Passing null removes an animation, so the property falls back to its local value.
        shape.BeginAnimation(Shape.StrokeDashOffsetProperty, null);
        shape.BeginAnimation(Shape.StrokeThicknessProperty, null);
        shape.BeginAnimation(UIElement.OpacityProperty, null);
        // The check skips frozen brushes such as Brushes.Cyan from spin mode, because starting or
        // clearing an animation on a frozen object throws.
        if (shape.Stroke is SolidColorBrush { IsFrozen: false } brush)
        {
            brush.BeginAnimation(Brush.OpacityProperty, null);
        }

        shape.Effect = null;
    }

    private static void StartPulse(Shape shape, double thickness)
    {
        // Clearing the dash pattern and offset gives pulse mode a solid outline.
        shape.StrokeDashArray = null;
        shape.StrokeDashOffset = 0;
        shape.StrokeThickness = thickness;
        shape.Opacity = 1;
        // A fresh brush is needed because the shared Brushes.Cyan assigned in Start is frozen and
        // its opacity cannot be animated.
        shape.Stroke = new SolidColorBrush(Colors.Cyan);
        // The blur grows as the stroke gets thinner, with a floor of 4: thickness 2 gives 7.5 and
        // thickness 0.5 gives 30.
        shape.Effect = new DropShadowEffect
        {
            Color = Color.FromRgb(0x80, 0xFF, 0xFF),
            BlurRadius = Math.Max(4d, 15d / Math.Max(thickness, 0.1)),
            ShadowDepth = 0,
            Opacity = 1,
            RenderingBias = RenderingBias.Performance
        };
        // This 2.4-second loop animates the brush's opacity rather than the shape's: it goes 1,
        // eases down to 0.10 at 1.2 s, and returns to 1.
        var animation = new DoubleAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever };
        animation.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        animation.KeyFrames.Add(new EasingDoubleKeyFrame(0.10, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.2)), new SineEase { EasingMode = EasingMode.EaseInOut }));
        animation.KeyFrames.Add(new EasingDoubleKeyFrame(1.00, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(2.4)), new SineEase { EasingMode = EasingMode.EaseInOut }));
        if (shape.Stroke is SolidColorBrush brush)
        {
            brush.BeginAnimation(Brush.OpacityProperty, animation);
        }
    }

    /// <summary>
    /// Mixes linear progress with a power curve, so motion speeds up and slows down without
    /// stalling at the ends. With the defaults, Ease(0.25) = 0.3·0.25 + 0.7·(0.5·0.5⁴) ≈ 0.097.
    /// Ease(0.5) = 0.5, and the endpoints map to 0 and 1.
    /// </summary>
    private sealed class BlendedPowerEase : IEasingFunction
    {
        public double Mix { get; set; } = 0.7;
        public double Power { get; set; } = 4;
        public EasingMode Mode { get; set; } = EasingMode.EaseInOut;

        public double Ease(double t)
        {
            var powered = Mode switch
            {
                EasingMode.EaseIn => Math.Pow(t, Power),
                EasingMode.EaseOut => 1 - Math.Pow(1 - t, Power),
                _ => t < 0.5 ? 0.5 * Math.Pow(t * 2, Power) : 1 - (0.5 * Math.Pow((1 - t) * 2, Power))
            };
            // Mix 0 gives plain linear timing and Mix 1 gives the pure power curve.
            return ((1 - Mix) * t) + (Mix * powered);
        }
    }

    private static IEasingFunction CreateEase() => new BlendedPowerEase { Mix = 0.7, Power = 4, Mode = EasingMode.EaseInOut };

    /// <summary>
    /// Rectangles use their bounding box. Other shapes are treated as a closed polygon that
    /// includes the edge from the last point back to the first: (0,0), (3,0), (0,4) gives 3 + 5 + 4
    /// = 12.
    /// </summary>
    private static double EstimatePerimeter(IReadOnlyList<Point> points, bool isRectangle)
    {
        if (isRectangle)
        {
            var bounds = GetBounds(points);
            return (bounds.Width + bounds.Height) * 2;
        }

        var total = 0d;
        for (var i = 0; i < points.Count; i++)
        {
            var next = i == points.Count - 1 ? 0 : i + 1;
            total += (points[next] - points[i]).Length;
        }

        return total;
    }

    /// <summary>
    /// The LINQ Min and Max calls throw on an empty list, and Start's early return is what keeps
    /// that from happening.
    /// </summary>
    private static Rect GetBounds(IReadOnlyList<Point> points)
    {
        var minX = points.Min(point => point.X);
        var minY = points.Min(point => point.Y);
        var maxX = points.Max(point => point.X);
        var maxY = points.Max(point => point.Y);
        return new Rect(new Point(minX, minY), new Point(maxX, maxY));
    }
}
