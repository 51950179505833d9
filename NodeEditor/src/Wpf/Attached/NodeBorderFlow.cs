/*
 * Adds an animated stroke effect to a WPF Shape through attached properties. Turning IsEnabled on
 * saves the shape's stroke, dash, effect and opacity into a private per-shape State, restyles the
 * stroke, and then either scrolls a dash pattern along the border (Flow) or fades the shape's
 * opacity in and out (Pulse). Every other attached property goes through OnRebuild, which re-runs
 * TryConfigure only while IsEnabled is true, so values set earlier take effect once the shape is
 * enabled. TryConfigure also re-runs on SizeChanged and once more after Loaded, because dash
 * lengths depend on the measured size. Turning IsEnabled off stops both animations, restores the
 * saved values and detaches the handlers.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace NodeEditor.Wpf.Attached
{
    /// <summary>
    /// Attached properties that add a marquee/flow effect to a Shape's border,
    /// using the Shape's geometry and theming.
    /// </summary>
    public static class NodeBorderFlow
    {
        /// <summary>
        /// Changes to this property drive Apply and Remove; it is the only callback that adds or
        /// removes the saved State and the event handlers.
        /// </summary>
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached(
                "IsEnabled", typeof(bool), typeof(NodeBorderFlow),
                new PropertyMetadata(false, OnIsEnabledChanged));

        /// <summary>
        /// Selects Flow, Pulse or None; any value other than Flow or Pulse falls into the None
        /// branch of TryConfigure, which stops both animations.
        /// </summary>
        public static readonly DependencyProperty EffectProperty =
            DependencyProperty.RegisterAttached(
                "Effect", typeof(NodeEditor.Enums.NodeBorderEffect),
                typeof(NodeBorderFlow),
                new PropertyMetadata(NodeEditor.Enums.NodeBorderEffect.None, OnRebuild));

        /// <summary>
        /// Seconds per lap of the flow animation, floored at 0.05; with ScaleDurationWithLaps on it
        /// is multiplied by LapsPerCycle to give the full cycle duration.
        /// </summary>
        public static readonly DependencyProperty PeriodSecondsProperty =
            DependencyProperty.RegisterAttached(
                "PeriodSeconds", typeof(double), typeof(NodeBorderFlow),
                new PropertyMetadata(1.2, OnRebuild));

        /// <summary>
        /// Fade-in and fade-out are each floored at 0.05 seconds; the defaults give a 3.0 second
        /// pulse, 2.2 seconds up to full opacity and 0.8 seconds back down.
        /// </summary>
        public static readonly DependencyProperty PulseFadeInSecondsProperty =
            DependencyProperty.RegisterAttached(
                "PulseFadeInSeconds", typeof(double), typeof(NodeBorderFlow),
                new PropertyMetadata(2.2, OnRebuild));

        public static readonly DependencyProperty PulseFadeOutSecondsProperty =
            DependencyProperty.RegisterAttached(
                "PulseFadeOutSeconds", typeof(double), typeof(NodeBorderFlow),
                new PropertyMetadata(0.8, OnRebuild));

        /// <summary>
        /// How many dash-pattern lengths the offset travels per animation cycle; values below 1 are
        /// treated as 1.
        /// </summary>
        public static readonly DependencyProperty LapsPerCycleProperty =
            DependencyProperty.RegisterAttached(
                "LapsPerCycle", typeof(double), typeof(NodeBorderFlow),
                new PropertyMetadata(1.0, OnRebuild));

        /// <summary>
        /// When true the duration grows with the laps, so travel speed per lap stays the same; when
        /// false, more laps means faster motion within the same period.
        /// </summary>
        public static readonly DependencyProperty ScaleDurationWithLapsProperty =
            DependencyProperty.RegisterAttached(
                "ScaleDurationWithLaps", typeof(bool), typeof(NodeBorderFlow),
                new PropertyMetadata(true, OnRebuild));

        /// <summary>
        /// Replaces StrokeThickness while enabled; the arc-mode dash math and the glow scaling read
        /// the thickness back from the shape after it has been applied.
        /// </summary>
        public static readonly DependencyProperty FlowThicknessProperty =
            DependencyProperty.RegisterAttached(
                "FlowThickness", typeof(double), typeof(NodeBorderFlow),
                new PropertyMetadata(3.0, OnRebuild));

        /// <summary>
        /// A new SolidColorBrush is built from this color on every reconfigure.
        /// </summary>
        public static readonly DependencyProperty FlowColorProperty =
            DependencyProperty.RegisterAttached(
                "FlowColor", typeof(Color), typeof(NodeBorderFlow),
                new PropertyMetadata((Color)ColorConverter.ConvertFromString("#00FFFF"), OnRebuild));

        /// <summary>
        /// Forces the fixed ten-unit segment pattern even when ArcPercent has a value.
        /// </summary>
        public static readonly DependencyProperty IsDashedProperty =
            DependencyProperty.RegisterAttached(
                "IsDashed", typeof(bool), typeof(NodeBorderFlow),
                new PropertyMetadata(false, OnRebuild));

        /// <summary>
        /// Share of a ten-unit dash pattern that is drawn as dash, floored at 0.02; used only in
        /// segment mode.
        /// </summary>
        public static readonly DependencyProperty SegmentPercentProperty =
            DependencyProperty.RegisterAttached(
                "SegmentPercent", typeof(double), typeof(NodeBorderFlow),
                new PropertyMetadata(0.18, OnRebuild));

        /// <summary>
        /// NaN by default, which selects segment mode; any other value is the share of the
        /// rectangle's perimeter covered by one dash, clamped to 0..1.
        /// </summary>
        public static readonly DependencyProperty ArcPercentProperty =
            DependencyProperty.RegisterAttached(
                "ArcPercent", typeof(double), typeof(NodeBorderFlow),
                new PropertyMetadata(Double.NaN, OnRebuild));

        public static readonly DependencyProperty DashCapProperty =
            DependencyProperty.RegisterAttached(
                "DashCap", typeof(PenLineCap), typeof(NodeBorderFlow),
                new PropertyMetadata(PenLineCap.Round, OnRebuild));

        /// <summary>
        /// When false, a Round DashCap is demoted to Flat; Square and Triangle are kept as set.
        /// </summary>
        public static readonly DependencyProperty UseRoundCapsProperty =
            DependencyProperty.RegisterAttached(
                "UseRoundCaps", typeof(bool), typeof(NodeBorderFlow),
                new PropertyMetadata(true, OnRebuild));

        /// <summary>
        /// Lower bounds, in stroke-thickness units, for the arc-mode dash and gap; they are raised
        /// to 1.25 for round caps, 0.6 for triangle caps and 0.5 otherwise.
        /// </summary>
        public static readonly DependencyProperty MinArcUnitsProperty =
            DependencyProperty.RegisterAttached(
                "MinArcUnits", typeof(double), typeof(NodeBorderFlow),
                new PropertyMetadata(1.25, OnRebuild));

        public static readonly DependencyProperty MinGapUnitsProperty =
            DependencyProperty.RegisterAttached(
                "MinGapUnits", typeof(double), typeof(NodeBorderFlow),
                new PropertyMetadata(1.25, OnRebuild));

        /// <summary>
        /// Affects only Flow; when true the dash offset moves through BlendedPowerEase instead of
        /// at a constant speed.
        /// </summary>
        public static readonly DependencyProperty UseEasingProperty =
            DependencyProperty.RegisterAttached(
                "UseEasing", typeof(bool), typeof(NodeBorderFlow),
                new PropertyMetadata(false, OnRebuild));

        public static readonly DependencyProperty EaseModeProperty =
            DependencyProperty.RegisterAttached(
                "EaseMode", typeof(EasingMode), typeof(NodeBorderFlow),
                new PropertyMetadata(EasingMode.EaseInOut, OnRebuild));

        public static readonly DependencyProperty EasePowerProperty =
            DependencyProperty.RegisterAttached(
                "EasePower", typeof(double), typeof(NodeBorderFlow),
                new PropertyMetadata(2.0, OnRebuild));

        /// <summary>
        /// Clamped to 0..1; 0 keeps the motion linear even with UseEasing on, and 1 uses the full
        /// power curve.
        /// </summary>
        public static readonly DependencyProperty EaseBlendProperty =
            DependencyProperty.RegisterAttached(
                "EaseBlend", typeof(double), typeof(NodeBorderFlow),
                new PropertyMetadata(0.0, OnRebuild));

        /// <summary>
        /// When the travel per cycle is a whole number of pattern lengths, it is shortened by
        /// SeamEpsilon dash units, with SeamEpsilon floored at 0.25.
        /// </summary>
        public static readonly DependencyProperty AvoidSeamProperty =
            DependencyProperty.RegisterAttached(
                "AvoidSeam", typeof(bool), typeof(NodeBorderFlow),
                new PropertyMetadata(true, OnRebuild));

        public static readonly DependencyProperty SeamEpsilonProperty =
            DependencyProperty.RegisterAttached(
                "SeamEpsilon", typeof(double), typeof(NodeBorderFlow),
                new PropertyMetadata(0.5, OnRebuild));

        /// <summary>
        /// Adds a zero-depth DropShadowEffect that replaces the shape's Effect; turning it off
        /// restores the Effect saved when the shape was enabled.
        /// </summary>
        public static readonly DependencyProperty GlowEnabledProperty =
            DependencyProperty.RegisterAttached(
                "GlowEnabled", typeof(bool), typeof(NodeBorderFlow),
                new PropertyMetadata(false, OnRebuild));

        public static readonly DependencyProperty GlowColorProperty =
            DependencyProperty.RegisterAttached(
                "GlowColor", typeof(Color), typeof(NodeBorderFlow),
                new PropertyMetadata((Color)ColorConverter.ConvertFromString("#00FFFF"), OnRebuild));

        public static readonly DependencyProperty GlowOpacityProperty =
            DependencyProperty.RegisterAttached(
                "GlowOpacity", typeof(double), typeof(NodeBorderFlow),
                new PropertyMetadata(0.75, OnRebuild));

        public static readonly DependencyProperty GlowRadiusProperty =
            DependencyProperty.RegisterAttached(
                "GlowRadius", typeof(double), typeof(NodeBorderFlow),
                new PropertyMetadata(14.0, OnRebuild));

        /// <summary>
        /// Multiplies GlowRadius by half the stroke thickness, with the thickness floored at 0.5;
        /// for example, radius 14 at thickness 3 becomes 21.
        /// </summary>
        public static readonly DependencyProperty GlowScaleWithThicknessProperty =
            DependencyProperty.RegisterAttached(
                "GlowScaleWithThickness", typeof(bool), typeof(NodeBorderFlow),
                new PropertyMetadata(true, OnRebuild));

        // 0 = none (default)
        public static readonly DependencyProperty StartDelaySecondsProperty =
            DependencyProperty.RegisterAttached(
                "StartDelaySeconds", typeof(double), typeof(NodeBorderFlow),
                new PropertyMetadata(0.0, OnRebuild));

        /// <summary>
        /// Power-curve easing mixed linearly with the raw time by Mix, so Mix 0 returns t
        /// unchanged. Example for EaseInOut with Power 2, Mix 0.5 and t 0.25: eased = 0.5 * 0.5^2 =
        /// 0.125, and the result is 0.5*0.25 + 0.5*0.125 = 0.1875.
        /// </summary>
        private sealed class BlendedPowerEase : IEasingFunction
        {
            public double Power { get; set; } = 2.0;
            public EasingMode Mode { get; set; } = EasingMode.EaseInOut;
            public double Mix { get; set; } = 0.0;

            public double Ease(double t)
            {
                double eased;

                // Each branch maps 0 to 0 and 1 to 1, so the blend leaves the animation's start
                // and end values fixed.
                if (Mode == EasingMode.EaseOut)
                    eased = Math.Pow(t, Power);
                else if (Mode == EasingMode.EaseIn)
                    eased = 1.0 - Math.Pow(1.0 - t, Power);
                else // EaseInOut (power curve)
                    eased = (t < 0.5)
                        ? 0.5 * Math.Pow(t * 2.0, Power)
                        : 1.0 - 0.5 * Math.Pow((1.0 - t) * 2.0, Power);

                return (1.0 - Mix) * t + Mix * eased;
            }
        }

        /// <summary>
        /// Per-shape snapshot of the values Apply overwrites, plus flags recording which handlers
        /// were attached so that Remove detaches exactly those.
        /// </summary>
        private class State
        {
            public Brush? OriginalStroke;
            public double? OriginalThickness;
            public DoubleCollection? OriginalDashArray;
            public PenLineCap? OriginalDashCap;
            public PenLineJoin? OriginalJoin;
            public Effect? OriginalEffect;
            public double OriginalOpacity;
            public bool SizeHooked;
            public bool LoadedHooked;
        }

        /// <summary>
        /// Private attached slot holding the State; it defaults to null, which is how Apply and
        /// Remove tell whether the shape is currently enabled.
        /// </summary>
        private static readonly DependencyProperty StateProperty =
            DependencyProperty.RegisterAttached("State", typeof(State), typeof(NodeBorderFlow));

        // ---------------- Getters/Setters ----------------

        public static void SetIsEnabled(DependencyObject d, bool v) => d.SetValue(IsEnabledProperty, v);
        public static bool GetIsEnabled(DependencyObject d) => (bool)d.GetValue(IsEnabledProperty);

        public static void SetEffect(DependencyObject d, NodeEditor.Enums.NodeBorderEffect v) => d.SetValue(EffectProperty, v);
        public static NodeEditor.Enums.NodeBorderEffect GetEffect(DependencyObject d) => (NodeEditor.Enums.NodeBorderEffect)d.GetValue(EffectProperty);

        public static void SetPeriodSeconds(DependencyObject d, double v) => d.SetValue(PeriodSecondsProperty, v);
        public static double GetPeriodSeconds(DependencyObject d) => (double)d.GetValue(PeriodSecondsProperty);

        public static void SetPulseFadeInSeconds(DependencyObject d, double v) => d.SetValue(PulseFadeInSecondsProperty, v);
        public static double GetPulseFadeInSeconds(DependencyObject d) => (double)d.GetValue(PulseFadeInSecondsProperty);

        public static void SetPulseFadeOutSeconds(DependencyObject d, double v) => d.SetValue(PulseFadeOutSecondsProperty, v);
        public static double GetPulseFadeOutSeconds(DependencyObject d) => (double)d.GetValue(PulseFadeOutSecondsProperty);

        public static void SetLapsPerCycle(DependencyObject d, double v) => d.SetValue(LapsPerCycleProperty, v);
        public static double GetLapsPerCycle(DependencyObject d) => (double)d.GetValue(LapsPerCycleProperty);

        public static void SetScaleDurationWithLaps(DependencyObject d, bool v) => d.SetValue(ScaleDurationWithLapsProperty, v);
        public static bool GetScaleDurationWithLaps(DependencyObject d) => (bool)d.GetValue(ScaleDurationWithLapsProperty);

        public static void SetFlowThickness(DependencyObject d, double v) => d.SetValue(FlowThicknessProperty, v);
        public static double GetFlowThickness(DependencyObject d) => (double)d.GetValue(FlowThicknessProperty);

        public static void SetFlowColor(DependencyObject d, Color v) => d.SetValue(FlowColorProperty, v);
        public static Color GetFlowColor(DependencyObject d) => (Color)d.GetValue(FlowColorProperty);

        public static void SetIsDashed(DependencyObject d, bool v) => d.SetValue(IsDashedProperty, v);
        public static bool GetIsDashed(DependencyObject d) => (bool)d.GetValue(IsDashedProperty);

        public static void SetSegmentPercent(DependencyObject d, double v) => d.SetValue(SegmentPercentProperty, v);
        public static double GetSegmentPercent(DependencyObject d) => (double)d.GetValue(SegmentPercentProperty);

        public static void SetArcPercent(DependencyObject d, double v) => d.SetValue(ArcPercentProperty, v);
        public static double GetArcPercent(DependencyObject d) => (double)d.GetValue(ArcPercentProperty);

        public static void SetDashCap(DependencyObject d, PenLineCap v) => d.SetValue(DashCapProperty, v);
        public static PenLineCap GetDashCap(DependencyObject d) => (PenLineCap)d.GetValue(DashCapProperty);

        public static void SetUseRoundCaps(DependencyObject d, bool v) => d.SetValue(UseRoundCapsProperty, v);
        public static bool GetUseRoundCaps(DependencyObject d) => (bool)d.GetValue(UseRoundCapsProperty);

        public static void SetMinArcUnits(DependencyObject d, double v) => d.SetValue(MinArcUnitsProperty, v);
        public static double GetMinArcUnits(DependencyObject d) => (double)d.GetValue(MinArcUnitsProperty);

        public static void SetMinGapUnits(DependencyObject d, double v) => d.SetValue(MinGapUnitsProperty, v);
        public static double GetMinGapUnits(DependencyObject d) => (double)d.GetValue(MinGapUnitsProperty);

        public static void SetUseEasing(DependencyObject d, bool v) => d.SetValue(UseEasingProperty, v);
        public static bool GetUseEasing(DependencyObject d) => (bool)d.GetValue(UseEasingProperty);

        public static void SetEaseMode(DependencyObject d, EasingMode v) => d.SetValue(EaseModeProperty, v);
        public static EasingMode GetEaseMode(DependencyObject d) => (EasingMode)d.GetValue(EaseModeProperty);

        public static void SetEasePower(DependencyObject d, double v) => d.SetValue(EasePowerProperty, v);
        public static double GetEasePower(DependencyObject d) => (double)d.GetValue(EasePowerProperty);

        public static void SetEaseBlend(DependencyObject d, double v) => d.SetValue(EaseBlendProperty, v);
        public static double GetEaseBlend(DependencyObject d) => (double)d.GetValue(EaseBlendProperty);

        public static void SetAvoidSeam(DependencyObject d, bool v) => d.SetValue(AvoidSeamProperty, v);
        public static bool GetAvoidSeam(DependencyObject d) => (bool)d.GetValue(AvoidSeamProperty);

        public static void SetSeamEpsilon(DependencyObject d, double v) => d.SetValue(SeamEpsilonProperty, v);
        public static double GetSeamEpsilon(DependencyObject d) => (double)d.GetValue(SeamEpsilonProperty);

        public static void SetGlowEnabled(DependencyObject d, bool v) => d.SetValue(GlowEnabledProperty, v);
        public static bool GetGlowEnabled(DependencyObject d) => (bool)d.GetValue(GlowEnabledProperty);

        public static void SetGlowColor(DependencyObject d, Color v) => d.SetValue(GlowColorProperty, v);
        public static Color GetGlowColor(DependencyObject d) => (Color)d.GetValue(GlowColorProperty);

        public static void SetGlowOpacity(DependencyObject d, double v) => d.SetValue(GlowOpacityProperty, v);
        public static double GetGlowOpacity(DependencyObject d) => (double)d.GetValue(GlowOpacityProperty);

        public static void SetGlowRadius(DependencyObject d, double v) => d.SetValue(GlowRadiusProperty, v);
        public static double GetGlowRadius(DependencyObject d) => (double)d.GetValue(GlowRadiusProperty);

        public static void SetGlowScaleWithThickness(DependencyObject d, bool v) => d.SetValue(GlowScaleWithThicknessProperty, v);
        public static bool GetGlowScaleWithThickness(DependencyObject d) => (bool)d.GetValue(GlowScaleWithThicknessProperty);

        public static void SetStartDelaySeconds(DependencyObject d, double v) => d.SetValue(StartDelaySecondsProperty, v);
        public static double GetStartDelaySeconds(DependencyObject d) => (double)d.GetValue(StartDelaySecondsProperty);

        private static State? GetState(DependencyObject d) => (State?)d.GetValue(StateProperty);
        private static void SetState(DependencyObject d, State? s) => d.SetValue(StateProperty, s);

        // ---------------- Callbacks ----------------

        private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Non-Shape targets are ignored, so setting the property on them has no effect.
            if (d is not Shape shape) return;

            if ((bool)e.NewValue) Apply(shape);
            else Remove(shape);
        }

        private static void OnRebuild(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Changes made while disabled are only stored; Apply picks them up when it runs
            // TryConfigure.
            if (d is Shape shape && GetIsEnabled(shape))
            {
                TryConfigure(shape);
            }
        }

        // ---------------- Core ----------------

        private static void Apply(Shape s)
        {
            // A second Apply on an enabled shape would overwrite the saved originals with already
            // restyled values and attach the handlers twice; the null check prevents both.
            if (GetState(s) != null) return;

            // Captured before ConfigureBaseVisuals runs, so these are the shape's values from
            // before any flow styling.
            var st = new State
            {
                OriginalStroke = s.Stroke,
                OriginalThickness = s.StrokeThickness,
                OriginalDashArray = s.StrokeDashArray,
                OriginalDashCap = s.StrokeDashCap,
                OriginalJoin = s.StrokeLineJoin,
                OriginalEffect = s.Effect,
                OriginalOpacity = s.Opacity
            };

            if (s is FrameworkElement fe)
            {
                // A size change alters the perimeter, and with it the arc-mode dash lengths and
                // the zero-size check in TryConfigure.
                fe.SizeChanged += Fe_SizeChanged;
                st.SizeHooked = true;

                // One more shot after it gets a real size/geometry
                fe.Loaded += Fe_Loaded;
                st.LoadedHooked = true;
            }

            // State must be stored before TryConfigure, because ConfigureGlow reads OriginalEffect
            // from it when glow is off.
            SetState(s, st);
            TryConfigure(s);
        }

        private static void Fe_Loaded(object? sender, RoutedEventArgs e)
        {
            if (sender is Shape s)
            {
                // Queued on the dispatcher at Loaded priority instead of called inside the event.
                // The handler stays attached until Remove, so this runs again each time the shape
                // is loaded.
                Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() => TryConfigure(s)), DispatcherPriority.Loaded);
            }
        }

        private static void Fe_SizeChanged(object? sender, SizeChangedEventArgs e)
        {
            if (sender is Shape s) TryConfigure(s);
        }

        private static void TryConfigure(Shape s)
        {
            // Only w and h are used here; a zero width or height means layout has not produced a
            // size yet.
            ExtractRoundedRect(s, out double w, out double h, out double rx, out double ry);

            // Stroke, dash and glow styling are applied even when the size is unknown, so the
            // shape appears restyled before it starts animating.
            ConfigureBaseVisuals(s);

            // Don’t animate until we know the size—but keep our own state
            if (w <= 0 || h <= 0)
            {
                StopFlowAnimation(s);
                StopPulseAnimation(s);
                return;
            }

            // Each branch stops the other effect first, so switching Effect never leaves the
            // previous animation running.
            switch (GetEffect(s))
            {
                case NodeEditor.Enums.NodeBorderEffect.Flow:
                    StopPulseAnimation(s);
                    ConfigureFlowAnimation(s);
                    break;

                case NodeEditor.Enums.NodeBorderEffect.Pulse:
                    StopFlowAnimation(s);
                    ConfigurePulseAnimation(s);
                    break;

                case NodeEditor.Enums.NodeBorderEffect.None:
                default:
                    StopFlowAnimation(s);
                    StopPulseAnimation(s);
                    break;
            }
        }

        private static void ConfigureBaseVisuals(Shape s)
        {
            // A fresh brush each time, so the original brush saved in State is never modified.
            s.Stroke = new SolidColorBrush(GetFlowColor(s));
            s.StrokeThickness = GetFlowThickness(s);
            s.StrokeLineJoin = PenLineJoin.Round;

            var cap = GetDashCap(s);
            // The same cap resolution is repeated in ConfigureDashArray; both must agree, because
            // the minimum dash units depend on the cap that is actually drawn.
            if (!GetUseRoundCaps(s) && cap == PenLineCap.Round) cap = PenLineCap.Flat;
            s.StrokeDashCap = cap;

            // Must follow the thickness assignment above, because arc-mode dash units are computed
            // from s.StrokeThickness.
            ConfigureDashArray(s);
            ConfigureGlow(s);
        }

        private static void ConfigureDashArray(Shape s)
        {
            // If user requests simple single segment mode, use segment percent
            if (GetIsDashed(s) || double.IsNaN(GetArcPercent(s)))
            {
                // The 0.02 floors keep both dash and gap positive. Example: SegmentPercent 0.18
                // gives {1.8, 8.2}. Values above 1 push dash past 10, and gap is then held at 0.02.
                double segmentPercent = Math.Max(0.02, GetSegmentPercent(s));
                double dash = 10.0 * segmentPercent;
                double gap = Math.Max(0.02, 10.0 - dash);

                s.StrokeDashArray = new DoubleCollection { dash, gap };
                return;
            }

            double arc = GetArcPercent(s);
            // For example, ArcPercent 1.3 becomes 1 and -0.2 becomes 0.
            arc = Math.Max(0.0, Math.Min(1.0, arc));

            ExtractRoundedRect(s, out double w, out double h, out double rx, out double ry);

            // Approx rounded rect perimeter
            double safeRx = Math.Max(0.0, Math.Min(Math.Min(rx, ry), Math.Min(w, h) / 2.0));
            // The corner radius is the smaller of rx and ry, capped at half the shorter side.
            // Example: w 100, h 50, rx = ry = 10 gives safeRx 10, straight 2*(80+30) = 220 and
            // corners 2π*10 ≈ 62.83, so total ≈ 282.83.
            double straight = 2.0 * (Math.Max(0, w - 2 * safeRx) + Math.Max(0, h - 2 * safeRx));
            double corners = 2.0 * Math.PI * safeRx;

            // Total geometry length of the path
            double total = Math.Max(1.0, straight + corners);

            // Floored at 0.1 so a zero thickness cannot cause a division by zero. Continuing the
            // example at thickness 3, unitsPerLen ≈ 282.83/3 ≈ 94.28.
            double baseThick = Math.Max(0.1, s.StrokeThickness);

            // Dash arrays are measured in multiples of the stroke thickness
            double unitsPerLen = total / baseThick;

            double minArcUnits = GetMinArcUnits(s);
            double minGapUnits = GetMinGapUnits(s);

            var cap = GetDashCap(s);
            if (!GetUseRoundCaps(s) && cap == PenLineCap.Round) cap = PenLineCap.Flat;

            // With the defaults and round caps, both minimums stay at 1.25; a caller can raise the
            // floors here but not lower them.
            if (cap == PenLineCap.Round) { minArcUnits = Math.Max(minArcUnits, 1.25); minGapUnits = Math.Max(minGapUnits, 1.25); }
            else if (cap == PenLineCap.Triangle) { minArcUnits = Math.Max(minArcUnits, 0.6); minGapUnits = Math.Max(minGapUnits, 0.6); }
            else { minArcUnits = Math.Max(minArcUnits, 0.5); minGapUnits = Math.Max(minGapUnits, 0.5); }

            // Exact formulation in stroke-dash units:
            // target arc ratio is computed in stroke units by scaling the arc fraction by (total / strokeThicknessPx).
            double arcUnits = Math.Max(minArcUnits, unitsPerLen * arc);

            // With ArcPercent 0.25 in the example, arcUnits = 23.57, maxArc = 94.28 − 1.25 = 93.03
            // and the gap is 70.71, so the pair sums to 94.28. On a tiny shape with unitsPerLen 2,
            // both values end at 1.25 and sum to 2.5, so the minimums take priority over an exact
            // match with the perimeter.
            double maxArc = Math.Max(minArcUnits, unitsPerLen - minGapUnits);
            arcUnits = Math.Min(arcUnits, maxArc);

            // ArcPercent 1 leaves a gap of exactly minGapUnits rather than a solid line.
            double gapUnits = Math.Max(minGapUnits, unitsPerLen - arcUnits);

            // This sums to total/strokeThickness, so it's stable across any w/h
            s.StrokeDashArray = new DoubleCollection { arcUnits, gapUnits };
        }


        private static void ConfigureGlow(Shape s)
        {
            // This restore runs on every reconfigure, so turning GlowEnabled off brings back the
            // effect the shape had before it was enabled.
            if (!GetGlowEnabled(s))
            {
                var st = GetState(s);
                s.Effect = st?.OriginalEffect;
                return;
            }

            double radius = Math.Max(0.0, GetGlowRadius(s));

            if (GetGlowScaleWithThickness(s))
                radius *= (Math.Max(0.5, s.StrokeThickness) / 2.0);

            // ShadowDepth 0 centers the shadow on the stroke, so it spreads evenly on all sides as
            // a glow.
            s.Effect = new DropShadowEffect
            {
                Color = GetGlowColor(s),
                BlurRadius = radius,
                ShadowDepth = 0,
                Opacity = Math.Max(0.0, Math.Min(1.0, GetGlowOpacity(s))),
                RenderingBias = RenderingBias.Performance
            };
        }

        private static void ConfigureFlowAnimation(Shape s)
        {
            // Clears any pulse animation and its zero opacity, so the flowing dashes are fully
            // visible.
            s.BeginAnimation(UIElement.OpacityProperty, null);
            s.Opacity = 1.0;

            // For seam-safety and the “travel distance” of the pattern,
            // the natural period is the dash pattern length.
            double pattern = 0.0;
            // In segment mode the sum is 10 (for example 1.8 + 8.2); in arc mode it is the
            // perimeter in thickness units.
            if (s.StrokeDashArray != null)
                foreach (double d in s.StrokeDashArray) pattern += d;

            // With no pattern length there is nothing to scroll, so no animation is started.
            if (pattern <= 0) return;

            // Laps per full animation cycle
            double laps = Math.Max(1.0, GetLapsPerCycle(s));
            double basePeriod = Math.Max(0.05, GetPeriodSeconds(s));

            double speedMultiplier = GetScaleDurationWithLaps(s) ? laps : 1.0;
            // Example: PeriodSeconds 1.2 with LapsPerCycle 2 gives a 2.4 second cycle when scaling
            // is on and 1.2 seconds when it is off.
            double period = basePeriod * speedMultiplier;

            // Total travel for the cycle; optionally avoid the seam
            double cycle = pattern * laps;
            double by = cycle;

            // Example: pattern 10 with 2 laps gives a cycle of 20, an exact multiple, so By
            // becomes 19.5 with the default epsilon 0.5; LapsPerCycle 2.5 gives 25, which is not a
            // multiple, so By stays 25.
            if (GetAvoidSeam(s))
            {
                double eps = Math.Max(0.25, GetSeamEpsilon(s));

                // Only subtract if we're at an exact integer multiple of the pattern
                if (NearlyMultiple(cycle, pattern))
                    by = cycle - eps;
            }

            // IsCumulative makes each repeat continue from where the last one ended instead of
            // jumping back, and IsAdditive adds the motion to the StrokeDashOffset base value,
            // which StopFlowAnimation sets to 0. BeginAnimation replaces the running flow
            // animation each time this method runs.
            var anim = new DoubleAnimation
            {
                By = by,
                Duration = TimeSpan.FromSeconds(period),
                RepeatBehavior = RepeatBehavior.Forever,
                IsCumulative = true,
                IsAdditive = true,
                AutoReverse = false
            };

            if (GetUseEasing(s))
            {
                anim.EasingFunction = new BlendedPowerEase
                {
                    Mode = GetEaseMode(s),
                    Power = Math.Max(0.1, GetEasePower(s)),
                    Mix = Math.Max(0.0, Math.Min(1.0, GetEaseBlend(s)))
                };
            }

            // Negative delays are treated as zero; the delay applies only before the first cycle,
            // because BeginTime is set on the repeating animation itself.
            var delay = Math.Max(0.0, GetStartDelaySeconds(s));
            if (delay > 0.0)
                anim.BeginTime = TimeSpan.FromSeconds(delay);

            s.BeginAnimation(Shape.StrokeDashOffsetProperty, anim);
        }


        private static void ConfigurePulseAnimation(Shape s)
        {
            // Both phases are positive, so the three key times are strictly increasing: 0, fadeIn,
            // then fadeIn + fadeOut.
            double fadeIn = Math.Max(0.05, GetPulseFadeInSeconds(s));
            double fadeOut = Math.Max(0.05, GetPulseFadeOutSeconds(s));
            double total = fadeIn + fadeOut;

            s.BeginAnimation(UIElement.OpacityProperty, null);
            // The base opacity of 0 matches the first key frame, so the shape starts hidden.
            s.Opacity = 0.0;

            var anim = new DoubleAnimationUsingKeyFrames
            {
                RepeatBehavior = RepeatBehavior.Forever
            };

            // Start fully transparent
            anim.KeyFrames.Add(new DiscreteDoubleKeyFrame(
                0.0,
                KeyTime.FromTimeSpan(TimeSpan.Zero)));

            // Fade in smoothly
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(
                1.0,
                KeyTime.FromTimeSpan(TimeSpan.FromSeconds(fadeIn)),
                new CubicEase { EasingMode = EasingMode.EaseIn }));

            // Fade out smoothly
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(
                0.0,
                KeyTime.FromTimeSpan(TimeSpan.FromSeconds(total)),
                new CubicEase { EasingMode = EasingMode.EaseOut }));

            // This animates the shape's whole Opacity, so the fill and any glow fade along with
            // the stroke.
            s.BeginAnimation(UIElement.OpacityProperty, anim);
        }

        private static void StopFlowAnimation(Shape s)
        {
            s.BeginAnimation(Shape.StrokeDashOffsetProperty, null);
            // The animation is removed before the base value is reset, otherwise the running
            // animation would keep overriding the assignment.
            s.StrokeDashOffset = 0.0;
        }

        private static void StopPulseAnimation(Shape s)
        {
            s.BeginAnimation(UIElement.OpacityProperty, null);
            // Sets opacity to 1, not the saved original; only Remove restores OriginalOpacity.
            s.Opacity = 1.0;
        }

        private static bool NearlyMultiple(double value, double step)
        {
            if (step <= 0.0) return false;

            // The tolerance is checked on both sides because a floating-point remainder can land
            // just below step; for example, 0.3 % 0.1 gives about 0.09999999999999998. Another
            // example: 20 % 10 = 0 returns true, while 25 % 10 = 5 returns false.
            double r = value % step;
            return r < 1e-6 || Math.Abs(r - step) < 1e-6;
        }

        private static void ExtractRoundedRect(Shape s, out double w, out double h, out double rx, out double ry)
        {
            w = 0; h = 0; rx = 0; ry = 0;

            switch (s)
            {
                // A Rectangle reports its laid-out size together with its own corner radii.
                case System.Windows.Shapes.Rectangle r:
                    w = r.ActualWidth; h = r.ActualHeight; rx = r.RadiusX; ry = r.RadiusY;
                    return;

                // For a Path holding a RectangleGeometry, the geometry's Rect size is used rather
                // than the element's layout size.
                case System.Windows.Shapes.Path p when p.Data is RectangleGeometry rg:
                    w = rg.Rect.Width; h = rg.Rect.Height; rx = rg.RadiusX; ry = rg.RadiusY;
                    return;

                // Any other shape uses its laid-out size with square corners, so arc mode measures
                // it as a plain rectangle.
                default:
                    if (s is FrameworkElement fe) { w = fe.ActualWidth; h = fe.ActualHeight; }
                    rx = 0; ry = 0;
                    return;
            }
        }

        private static void Remove(Shape s)
        {
            var st = GetState(s);
            if (st == null) return;

            // Animations are stopped first; while an animation holds Opacity or StrokeDashOffset,
            // assigning base values would not change what is shown.
            StopFlowAnimation(s);
            StopPulseAnimation(s);

            // Assigned even when null, so a shape that had no stroke goes back to none.
            s.Stroke = st.OriginalStroke;
            if (st.OriginalThickness.HasValue) s.StrokeThickness = st.OriginalThickness.Value;

            s.StrokeDashArray = st.OriginalDashArray;

            if (st.OriginalDashCap.HasValue) s.StrokeDashCap = st.OriginalDashCap.Value;
            if (st.OriginalJoin.HasValue) s.StrokeLineJoin = st.OriginalJoin.Value;

            s.Effect = st.OriginalEffect;
            s.Opacity = st.OriginalOpacity;

            if (s is FrameworkElement fe)
            {
                // Only the handlers that Apply recorded are detached.
                if (st.SizeHooked) fe.SizeChanged -= Fe_SizeChanged;
                if (st.LoadedHooked) fe.Loaded -= Fe_Loaded;
            }

            // Clearing State lets a later IsEnabled = true capture a fresh set of originals.
            SetState(s, null);
        }
    }
}
