using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.Animation;

namespace NodeEditor.Wpf.Attached
{
    /// <summary>
    /// Provides a reusable attached behavior that draws a sweeping “alert” highlight on a <see cref="Path"/>
    /// by animating a horizontal gradient stroke (a small hot spot that travels across the line forever).
    /// </summary>
    public static class AlertFlow
    {
        // --- Public API -------------------------------------------------------

        /// <summary>
        /// Attached boolean. When true, the sweeping highlight animation runs on the target <see cref="Path"/>.
        /// When false, the original Stroke/StrokeThickness are restored and the animation stops.
        /// </summary>
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached(
                "IsEnabled",
                typeof(bool),
                typeof(AlertFlow),
                new PropertyMetadata(false, OnIsEnabledChanged));

        public static void SetIsEnabled(DependencyObject element, bool value)
            => element.SetValue(IsEnabledProperty, value);
        public static bool GetIsEnabled(DependencyObject element)
            => (bool)element.GetValue(IsEnabledProperty);

        /// <summary>
        /// Attached double (seconds). Duration of one full sweep across the path.
        /// Lower = faster. Values below 0.05 are clamped. Default is 1s.
        /// </summary>
        public static readonly DependencyProperty PeriodSecondsProperty =
            DependencyProperty.RegisterAttached(
                "PeriodSeconds",
                typeof(double),
                typeof(AlertFlow),
                new PropertyMetadata(1.0, OnPeriodChanged));

        public static void SetPeriodSeconds(DependencyObject element, double value)
            => element.SetValue(PeriodSecondsProperty, value);
        public static double GetPeriodSeconds(DependencyObject element)
            => (double)element.GetValue(PeriodSecondsProperty);

        /// <summary>
        /// Attached double. The stroke thickness to use for the alert override while animation is active.
        /// Values around 4–6 look nicely for links meant to stand out.
        /// </summary>
        public static readonly DependencyProperty AlertThicknessProperty =
            DependencyProperty.RegisterAttached(
                "AlertThickness",
                typeof(double),
                typeof(AlertFlow),
                new PropertyMetadata(4.5));

        public static void SetAlertThickness(DependencyObject element, double value)
            => element.SetValue(AlertThicknessProperty, value);
        public static double GetAlertThickness(DependencyObject element)
            => (double)element.GetValue(AlertThicknessProperty);

        // --- Internal state stored on the target Path -------------------------

        private class State
        {
            public Brush? OriginalStroke;
            public double? OriginalThickness;
            /// <summary>
            /// Saved and restored even though ApplyFlow never changes CacheMode, so RemoveFlow puts
            /// back whatever was present.
            /// </summary>
            public CacheMode OriginalCacheMode;
            public LinearGradientBrush? AlertBrush;
            public TranslateTransform? FlowTransform;
            public bool UnloadedHooked;
        }

        private static readonly DependencyProperty StateProperty =
            DependencyProperty.RegisterAttached(
                "State",
                typeof(State),
                typeof(AlertFlow),
                new PropertyMetadata(null));

        private static State? GetState(DependencyObject d) => (State?)d.GetValue(StateProperty);
        private static void SetState(DependencyObject d, State? value) => d.SetValue(StateProperty, value);

        // --- Attach / detach logic -------------------------------------------

        private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Path path) return;

            if ((bool)e.NewValue)
                ApplyFlow(path);
            else
                RemoveFlow(path);
        }

        private static void OnPeriodChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Path path) return;

            // If the animation is currently running, re-create it with the new timing.
            if (GetIsEnabled(path))
            {
                // Remove then apply rebuilds the animation, since ApplyFlow returns early while
                // State exists.
                RemoveFlow(path);
                ApplyFlow(path);
            }
        }

        /// <summary>
        /// Idempotent: a second call while State exists does nothing, so the hook and animation are
        /// never doubled.
        /// </summary>
        private static void ApplyFlow(Path path)
        {
            var existing = GetState(path);
            if (existing != null)
                return; // already applied

            var state = new State
            {
                OriginalStroke = path.Stroke,
                OriginalThickness = path.StrokeThickness,
                OriginalCacheMode = path.CacheMode
            };

            // Build the horizontal “traveling highlight” stroke.
            // Gradient: base line → teal pulse → base line, repeated
            // Then we move it horizontally by animating an included TranslateTransform,
            // not by animating gradient offsets (prevents stop collisions).
            var brush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 0),
                MappingMode = BrushMappingMode.RelativeToBoundingBox,
                SpreadMethod = GradientSpreadMethod.Repeat
            };

            // Base line (dark steel)
            brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#5e5e5e"), 0.0));
            // Teal flow in the middle
            brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#00FFFF"), 0.35));
            // Back to base line color
            brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#5e5e5e"), 0.70));

            // Animating the relative transform moves the whole pattern; X from 0 to 1 is one
            // bounding-box width, e.g. a 200 px wide path scrolls 200 px per period.
            var transform = new TranslateTransform(0, 0);
            brush.RelativeTransform = transform;

            path.Stroke = brush;
            path.StrokeThickness = GetAlertThickness(path);

            // Start a gentle, endless travel across 0→1
            var period = Math.Max(0.05, GetPeriodSeconds(path));
            var anim = new DoubleAnimation(0.0, 1.0, TimeSpan.FromSeconds(period))
            {
                RepeatBehavior = RepeatBehavior.Forever
            };

            transform.BeginAnimation(TranslateTransform.XProperty, anim);

            // Cleanup if the Path gets unloaded while animated
            path.Unloaded += Path_Unloaded;
            state.UnloadedHooked = true;

            // Save state so we can restore cleanly
            state.AlertBrush = brush;
            state.FlowTransform = transform;
            SetState(path, state);
        }

        private static void RemoveFlow(Path path)
        {
            var state = GetState(path);
            if (state == null) return;

            try
            {
                // Stop animating and restore original brush/thickness
                if (state.FlowTransform != null)
                {
                    // Passing null ends the animation clock so the transform no longer keeps the
                    // brush animating.
                    state.FlowTransform.BeginAnimation(TranslateTransform.XProperty, null);
                }

                // Assigned even when null, so a Path that had no stroke goes back to none.
                path.Stroke = state.OriginalStroke;
                if (state.OriginalThickness.HasValue)
                {
                    path.StrokeThickness = state.OriginalThickness.Value;
                }

                path.CacheMode = state.OriginalCacheMode;
            }
            finally
            {
                // The finally block always unhooks and clears State, even if restoring a property
                // throws, so a later ApplyFlow can run again.
                if (state.UnloadedHooked)
                    path.Unloaded -= Path_Unloaded;

                SetState(path, null);
            }
        }

        private static void Path_Unloaded(object sender, RoutedEventArgs e)
        {
            if (sender is Path path)
                RemoveFlow(path);
        }
    }
}
