/*
 * Draws an animated outline around any FrameworkElement through attached properties: setting
 * IsRunning to true starts a continuous effect, bumping PulseToken runs a one-shot, and the other
 * properties tune color, thickness, speed, dash length, glow, easing, corner radius and outset.
 * The change callbacks hook the element's Loaded, Unloaded and SizeChanged events once, then
 * create a FlowAdorner in the element's adorner layer, but only after the element is loaded. The
 * adorner owns a single Path. In Pulse mode the whole outline fades in and out; in any other mode,
 * including the default Spin, a dash travels around a rounded rectangle by animating its dash
 * offset. Per-element state lives in a private attached property and is torn down on Unloaded.
 */
using System;
using System.Numerics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Documents;
using System.Windows.Controls;

namespace NorbeTo.Attached
{
    /// <summary>
    /// All members are static and every value is stored per element as an attached property, so one
    /// class drives any number of elements at once.
    /// </summary>
    public static class FlowPulseEffect
    {
        // ========= Public DPs =========

        public static readonly DependencyProperty IsRunningProperty =
            DependencyProperty.RegisterAttached(
                "IsRunning", typeof(bool), typeof(FlowPulseEffect),
                new PropertyMetadata(false, OnIsRunningChanged));

        public static void SetIsRunning(DependencyObject d, bool v) => d.SetValue(IsRunningProperty, v);
        public static bool GetIsRunning(DependencyObject d) => (bool)d.GetValue(IsRunningProperty);

        /// <summary>Bump/increment to perform a one-shot pulse.</summary>
        public static readonly DependencyProperty PulseTokenProperty =
            DependencyProperty.RegisterAttached(
                "PulseToken", typeof(int), typeof(FlowPulseEffect),
                new PropertyMetadata(0, OnPulseTokenChanged));

        public static void SetPulseToken(DependencyObject d, int v) => d.SetValue(PulseTokenProperty, v);
        public static int GetPulseToken(DependencyObject d) => (int)d.GetValue(PulseTokenProperty);

        /// <summary>Start pulsing (keeps running until Stop()).</summary>
        public static void Start(FrameworkElement element) => SetIsRunning(element, true);

        /// <summary>Stop and fade out smoothly.</summary>
        public static void Stop(FrameworkElement element) => SetIsRunning(element, false);

        /// <summary>Fire a one-shot flow that fades in and then out after a duration.</summary>
        public static void Pulse(FrameworkElement element)
        {
            // The token's value carries no meaning. Incrementing it ensures the property really
            // changes, because WPF raises OnPulseTokenChanged only when the new value differs, so
            // each call fires one pulse.
            SetPulseToken(element, GetPulseToken(element) + 1);
        }

        /// <summary>Fire a one-shot flow that stops after a specific duration (seconds).</summary>
        public static void Pulse(FrameworkElement element, double durationSeconds)
        {
            // The duration is stored on the element and stays in effect for later pulses as well.
            // For non-Pulse one-shots it is ignored whenever StopAfterCycles is above zero.
            SetPulseDurationSeconds(element, durationSeconds);
            Pulse(element);
        }

        // Configuration
        public static readonly DependencyProperty FlowColorProperty =
            DependencyProperty.RegisterAttached(
                "FlowColor", typeof(Color), typeof(FlowPulseEffect),
                new PropertyMetadata((Color)ColorConverter.ConvertFromString("#00FFFF"), OnConfigChanged));
        /// <summary>
        /// Every property registered with OnConfigChanged restyles a live adorner immediately.
        /// Values reach the path only through FlowAdorner.ApplyConfigFrom, which reads them all
        /// again each time.
        /// </summary>
        public static void SetFlowColor(DependencyObject d, Color v) => d.SetValue(FlowColorProperty, v);
        public static Color GetFlowColor(DependencyObject d) => (Color)d.GetValue(FlowColorProperty);

        /// <summary>Stroke thickness of the flowing line (in px).</summary>
        public static readonly DependencyProperty FlowThicknessProperty =
            DependencyProperty.RegisterAttached(
                "FlowThickness", typeof(double), typeof(FlowPulseEffect),
                new PropertyMetadata(2.0, OnConfigChanged));
        public static void SetFlowThickness(DependencyObject d, double v) => d.SetValue(FlowThicknessProperty, v);
        public static double GetFlowThickness(DependencyObject d) => (double)d.GetValue(FlowThicknessProperty);

        /// <summary>Duration (seconds) for a single pulse; used when StopAfterCycles == 0.</summary>
        public static readonly DependencyProperty PulseDurationSecondsProperty =
            DependencyProperty.RegisterAttached(
                "PulseDurationSeconds", typeof(double), typeof(FlowPulseEffect),
                new PropertyMetadata(1.2));
        /// <summary>
        /// PulseDurationSeconds has no change callback. It is read only when a pulse starts:
        /// ComputePulseStopSeconds uses it for the stop timer, and StartPulseAnimation splits it
        /// into a rise and a fall.
        /// </summary>
        public static void SetPulseDurationSeconds(DependencyObject d, double v) => d.SetValue(PulseDurationSecondsProperty, v);
        public static double GetPulseDurationSeconds(DependencyObject d) => (double)d.GetValue(PulseDurationSecondsProperty);

        /// <summary>If > 0, stop after this many cycles (PeriodSeconds each). Overrides PulseDurationSeconds.</summary>
        public static readonly DependencyProperty StopAfterCyclesProperty =
            DependencyProperty.RegisterAttached(
                "StopAfterCycles", typeof(double), typeof(FlowPulseEffect),
                new PropertyMetadata(0.0));
        /// <summary>
        /// Also read only when a one-shot starts. A fractional value works: 1.5 cycles at a 2 s
        /// period stops the flow after 3 s.
        /// </summary>
        public static void SetStopAfterCycles(DependencyObject d, double v) => d.SetValue(StopAfterCyclesProperty, v);
        public static double GetStopAfterCycles(DependencyObject d) => (double)d.GetValue(StopAfterCyclesProperty);

        /// <summary>Seconds to fully travel the perimeter once. Lower = faster.</summary>
        public static readonly DependencyProperty PeriodSecondsProperty =
            DependencyProperty.RegisterAttached(
                "PeriodSeconds", typeof(double), typeof(FlowPulseEffect),
                new PropertyMetadata(2.0, OnConfigChanged));
        /// <summary>
        /// The period sets the dash animation's duration and, together with StopAfterCycles, the
        /// one-shot stop time. Values below 0.05 s are raised to 0.05 in both places.
        /// </summary>
        public static void SetPeriodSeconds(DependencyObject d, double v) => d.SetValue(PeriodSecondsProperty, v);
        public static double GetPeriodSeconds(DependencyObject d) => (double)d.GetValue(PeriodSecondsProperty);

        /// <summary>Length of the visible segment as a fraction of the perimeter (0..1).</summary>
        public static readonly DependencyProperty ArcPercentProperty =
            DependencyProperty.RegisterAttached(
                "ArcPercent", typeof(double), typeof(FlowPulseEffect),
                new PropertyMetadata(0.20, OnConfigChanged));
        /// <summary>
        /// Values outside 0..1 are clamped. In ConfigureDashArray the dash is also capped so that
        /// the gap keeps its minimum length.
        /// </summary>
        public static void SetArcPercent(DependencyObject d, double v) => d.SetValue(ArcPercentProperty, v);
        public static double GetArcPercent(DependencyObject d) => (double)d.GetValue(ArcPercentProperty);

        /// <summary>Dash cap for the moving segment edges.</summary>
        public static readonly DependencyProperty DashCapProperty =
            DependencyProperty.RegisterAttached(
                "DashCap", typeof(PenLineCap), typeof(FlowPulseEffect),
                new PropertyMetadata(PenLineCap.Triangle, OnConfigChanged));
        /// <summary>
        /// The cap style also picks the minimum dash and gap lengths in ConfigureDashArray: 0.6
        /// stroke widths for Triangle, 1.25 for any other cap.
        /// </summary>
        public static void SetDashCap(DependencyObject d, PenLineCap v) => d.SetValue(DashCapProperty, v);
        public static PenLineCap GetDashCap(DependencyObject d) => (PenLineCap)d.GetValue(DashCapProperty);

        /// <summary>Soft outer glow on the moving segment.</summary>
        public static readonly DependencyProperty GlowEnabledProperty =
            DependencyProperty.RegisterAttached(
                "GlowEnabled", typeof(bool), typeof(FlowPulseEffect),
                new PropertyMetadata(true, OnConfigChanged));
        public static void SetGlowEnabled(DependencyObject d, bool v) => d.SetValue(GlowEnabledProperty, v);
        public static bool GetGlowEnabled(DependencyObject d) => (bool)d.GetValue(GlowEnabledProperty);

        /// <summary>
        /// Clamped to 0..1 before it becomes the drop shadow's opacity; it is only used while
        /// GlowEnabled is true.
        /// </summary>
        public static readonly DependencyProperty GlowOpacityProperty =
            DependencyProperty.RegisterAttached(
                "GlowOpacity", typeof(double), typeof(FlowPulseEffect),
                new PropertyMetadata(1.0, OnConfigChanged));
        public static void SetGlowOpacity(DependencyObject d, double v) => d.SetValue(GlowOpacityProperty, v);
        public static double GetGlowOpacity(DependencyObject d) => (double)d.GetValue(GlowOpacityProperty);

        /// <summary>
        /// Becomes the drop shadow's blur radius, with negative values raised to 0.
        /// </summary>
        public static readonly DependencyProperty GlowRadiusProperty =
            DependencyProperty.RegisterAttached(
                "GlowRadius", typeof(double), typeof(FlowPulseEffect),
                new PropertyMetadata(30.0, OnConfigChanged));
        public static void SetGlowRadius(DependencyObject d, double v) => d.SetValue(GlowRadiusProperty, v);
        public static double GetGlowRadius(DependencyObject d) => (double)d.GetValue(GlowRadiusProperty);

        /// <summary>Use a non-linear easing so the movement speeds up/slows down nicely.</summary>
        public static readonly DependencyProperty UseEasingProperty =
            DependencyProperty.RegisterAttached(
                "UseEasing", typeof(bool), typeof(FlowPulseEffect),
                new PropertyMetadata(true, OnConfigChanged));
        public static void SetUseEasing(DependencyObject d, bool v) => d.SetValue(UseEasingProperty, v);
        public static bool GetUseEasing(DependencyObject d) => (bool)d.GetValue(UseEasingProperty);

        /// <summary>
        /// EaseMode, EasePower and EaseBlend only shape the dash offset animation, and only while
        /// UseEasing is true. They have no effect in Pulse mode, which uses fixed cubic eases.
        /// </summary>
        public static readonly DependencyProperty EaseModeProperty =
            DependencyProperty.RegisterAttached(
                "EaseMode", typeof(EasingMode), typeof(FlowPulseEffect),
                new PropertyMetadata(EasingMode.EaseInOut, OnConfigChanged));
        public static void SetEaseMode(DependencyObject d, EasingMode v) => d.SetValue(EaseModeProperty, v);
        public static EasingMode GetEaseMode(DependencyObject d) => (EasingMode)d.GetValue(EaseModeProperty);

        /// <summary>Higher power = sharper/stronger ease</summary>
        public static readonly DependencyProperty EasePowerProperty =
            DependencyProperty.RegisterAttached(
                "EasePower", typeof(double), typeof(FlowPulseEffect),
                new PropertyMetadata(4.0, OnConfigChanged));
        public static void SetEasePower(DependencyObject d, double v) => d.SetValue(EasePowerProperty, v);
        public static double GetEasePower(DependencyObject d) => (double)d.GetValue(EasePowerProperty);

        /// <summary>0 = constant speed, 1 = full ease (blend of both)</summary>
        public static readonly DependencyProperty EaseBlendProperty =
            DependencyProperty.RegisterAttached(
                "EaseBlend", typeof(double), typeof(FlowPulseEffect),
                new PropertyMetadata(0.7, OnConfigChanged));
        public static void SetEaseBlend(DependencyObject d, double v) => d.SetValue(EaseBlendProperty, v);
        public static double GetEaseBlend(DependencyObject d) => (double)d.GetValue(EaseBlendProperty);

        /// <summary>
        /// Pulse mode skips the dash array and fades the whole outline with a keyframe opacity
        /// animation. Any other value runs the travelling dash.
        /// </summary>
        public static readonly DependencyProperty EffectModeProperty =
            DependencyProperty.RegisterAttached(
                "EffectMode", typeof(FlowPulseEffectMode), typeof(FlowPulseEffect),
                new PropertyMetadata(FlowPulseEffectMode.Spin, OnConfigChanged));
        public static void SetEffectMode(DependencyObject d, FlowPulseEffectMode v) => d.SetValue(EffectModeProperty, v);
        public static FlowPulseEffectMode GetEffectMode(DependencyObject d) => (FlowPulseEffectMode)d.GetValue(EffectModeProperty);

        /// <summary>
        /// Overrides the rounded rectangle corner radius. NaN = inherit from the element (Border only).
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.RegisterAttached(
                "CornerRadius", typeof(CornerRadius), typeof(FlowPulseEffect),
                new PropertyMetadata(new CornerRadius(double.NaN), OnConfigChanged));

        public static void SetCornerRadius(DependencyObject d, CornerRadius v) => d.SetValue(CornerRadiusProperty, v);
        public static CornerRadius GetCornerRadius(DependencyObject d) => (CornerRadius)d.GetValue(CornerRadiusProperty);

        /// <summary>Outset from the element border (the flow path is drawn around the outside edge).</summary>
        public static readonly DependencyProperty OutsetProperty =
            DependencyProperty.RegisterAttached(
                "Outset", typeof(double), typeof(FlowPulseEffect),
                new PropertyMetadata(1.0, OnConfigChanged));
        /// <summary>
        /// The rectangle grows by this amount on every side, so the perimeter, the dash lengths and
        /// the adorner size all grow by twice the outset per dimension. A negative value draws
        /// inside the element.
        /// </summary>
        public static void SetOutset(DependencyObject d, double v) => d.SetValue(OutsetProperty, v);
        public static double GetOutset(DependencyObject d) => (double)d.GetValue(OutsetProperty);

        // ========= Internal state =========

        private static readonly DependencyProperty StateProperty =
            DependencyProperty.RegisterAttached("State", typeof(State), typeof(FlowPulseEffect), new PropertyMetadata(null));

        /// <summary>
        /// One instance per element holds the adorner, the one-shot stop timer and flags that
        /// record which events are already subscribed, so EnsureHooks never adds a handler twice
        /// while the state lives.
        /// </summary>
        private sealed class State
        {
            public FlowAdorner? Adorner;
            /// <summary>
            /// Only set for non-Pulse one-shots. StartContinuous and Cleanup stop and drop it, so a
            /// pending fade-out cannot cut short a later continuous run.
            /// </summary>
            public System.Windows.Threading.DispatcherTimer? StopTimer;
            public bool HookedLoaded;
            public bool HookedSizeChanged;
            public bool HookedUnloaded;
        }

        // ========= Property changed wiring =========

        private static void OnConfigChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Before the first start, or after Cleanup, there is no adorner, so a change is just
            // stored and read on the next start.
            if (d is not FrameworkElement fe) return;
            var st = GetState(fe);
            // A live adorner restyles at once and restarts only when IsRunning is true.
            st?.Adorner?.ApplyConfigFrom(fe, restartAnimation: GetIsRunning(fe));
        }

        private static void OnIsRunningChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not FrameworkElement fe) return;
            // Hooks are attached before starting. Setting IsRunning before the element is loaded
            // therefore still leads to a start later, through Fe_Loaded.
            EnsureHooks(fe);
            var running = (bool)e.NewValue;
            // StartContinuous does nothing until the element is loaded. StopAny fades out an
            // existing adorner but keeps its state.
            if (running) StartContinuous(fe);
            else StopAny(fe);
        }

        private static void OnPulseTokenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not FrameworkElement fe) return;
            // Hooks come first so that a pulse requested before load still gets Unloaded cleanup
            // and SizeChanged updates once the adorner exists.
            EnsureHooks(fe);
            PulseInternal(fe);
        }

        private static void EnsureHooks(FrameworkElement fe)
        {
            // A missing state is created here and stored at the end. This is the first point at
            // which an element gains a State.
            var st = GetState(fe) ?? new State();

            if (!st.HookedLoaded)
            {
                fe.Loaded += Fe_Loaded;
                st.HookedLoaded = true;
            }

            if (!st.HookedUnloaded)
            {
                fe.Unloaded += Fe_Unloaded;
                st.HookedUnloaded = true;
            }

            if (!st.HookedSizeChanged)
            {
                fe.SizeChanged += Fe_SizeChanged;
                st.HookedSizeChanged = true;
            }

            SetState(fe, st);
        }

        private static void Fe_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe) return;

            // If we should be running, defer restart until layout is valid
            if (GetIsRunning(fe))
            {
                // Deferring to Loaded priority lets the layout pass finish, so ActualWidth,
                // ActualHeight and the adorner layer are ready. IsRunning is checked again because
                // it may have been cleared in the meantime.
                fe.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
                {
                    if (GetIsRunning(fe))
                    {
                        // Cleanup on an earlier Unloaded detached Unloaded and SizeChanged and
                        // cleared their flags, so they are hooked again here before starting.
                        EnsureHooks(fe);
                        StartContinuous(fe);
                    }
                }));
            }
        }

        private static void Fe_Unloaded(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe) Cleanup(fe);
        }

        private static void Fe_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (sender is not FrameworkElement fe) return;
            var st = GetState(fe);
            // A resize recomputes the rectangle and the dash lengths. A running offset animation
            // keeps the By distance it was started with until StartAnimation runs again.
            st?.Adorner?.UpdateGeometryAndDash();
        }

        // ========= Animation control =========

        private static void StartContinuous(FrameworkElement fe)
        {
            // Returns before load; Fe_Loaded restarts the effect later if IsRunning is still true.
            if (!fe.IsLoaded) return;

            var st = GetOrCreateAdornerState(fe);
            // The adorner stays null when the element has no adorner layer above it, so nothing
            // can be drawn and the start is dropped.
            if (st.Adorner == null)
            {
                return;
            }

            // A pending one-shot timer would otherwise fade out the continuous run when it ticks.
            st.StopTimer?.Stop();
            st.StopTimer = null;
            // Config is applied without a restart because StartAnimation follows directly.
            st.Adorner.ApplyConfigFrom(fe, restartAnimation: false);
            st.Adorner.StartAnimation();
        }

        /// <summary>
        /// Starts one pulse: the adorner is made if possible, the animation begins, and only a
        /// non-Pulse one-shot with IsRunning false gets a timer to fade it out. fromRetry limits
        /// the deferred retry to one attempt.
        /// </summary>
        private static void PulseInternal(FrameworkElement fe, bool fromRetry = false)
        {
            var st = GetOrCreateAdornerState(fe);

            // If we still don't have an adorner, try again once layout is ready (first-load case).
            if (st.Adorner == null)
            {
                if (!fromRetry) TryPulseWhenReady(fe);
                return;
            }

            st.Adorner.ApplyConfigFrom(fe, restartAnimation: false);
            st.Adorner.StartAnimation();

            // For Pulse mode: the opacity animation ends on its own.
            if (GetEffectMode(fe) == FlowPulseEffectMode.Pulse)
            {
                // StartPulseAnimation collapses the path itself when its single keyframe cycle
                // completes, so this mode needs no stop timer.
                SetState(fe, st);
                return;
            }

            // The pulse merges into the continuous run, and no stop timer is set.
            if (GetIsRunning(fe))
            {
                // If pulse fires while continuously running, keep it running.
                return;
            }

            // One-shot: let it loop a couple cycles then auto-fade
            var stopSeconds = ComputePulseStopSeconds(fe);

            // The earlier timer is stopped so that rapid pulses extend the run rather than being
            // cut short by an older tick. For example, pulses 1 s apart with a 1.2 s stop leave
            // the flow visible until 1.2 s after the last one.
            st.StopTimer?.Stop();
            // The 0.05 s floor keeps the timer interval positive even if the computed duration is
            // zero or negative.
            st.StopTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(Math.Max(0.05, stopSeconds))
            };
            st.StopTimer.Tick += (_, __) =>
            {
                // The timer fires once: it stops itself before fading out. If Cleanup already
                // cleared the adorner, the fade is skipped.
                st.StopTimer?.Stop();
                st.Adorner?.StopAnimation();
            };
            st.StopTimer.Start();
            SetState(fe, st);
        }

        /// <summary>
        /// Both branches queue a single retry at Loaded priority. Because the retry passes
        /// fromRetry, a second failure to get an adorner ends the attempt instead of looping.
        /// </summary>
        private static void TryPulseWhenReady(FrameworkElement fe)
        {
            if (fe == null) return;

            // If the element hasn't fully loaded yet (common on the very first animation),
            // wait until after layout—then pulse. No time-based delays needed.
            if (!fe.IsLoaded)
            {
                fe.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
                {
                    // If the element is still not loaded at that point, the pulse is dropped.
                    if (fe.IsLoaded) PulseInternal(fe, fromRetry: true);
                }));
                return;
            }

            // Loaded already—still defer by one pass to ensure Visual Tree & AdornerLayer are ready.
            fe.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
            {
                PulseInternal(fe, fromRetry: true);
            }));
        }

        /// <summary>
        /// Gives the one-shot lifetime in seconds, never below 0.05. With defaults (cycles 0,
        /// duration 1.2) it returns 1.2.
        /// </summary>
        private static double ComputePulseStopSeconds(FrameworkElement fe)
        {
            // Prefer a fixed number of cycles if configured; otherwise use fixed duration.
            var cycles = GetStopAfterCycles(fe);
            if (cycles > 0)
            {
                // For example, 1.5 cycles × a 2 s period gives 3 s. The period gets the same 0.05
                // floor as StartDashAnimation, so the timer matches the animation's real lap time.
                return cycles * Math.Max(0.05, GetPeriodSeconds(fe));
            }
            return Math.Max(0.05, GetPulseDurationSeconds(fe));
        }

        /// <summary>
        /// Unlike Cleanup, this keeps the adorner and the state, so a later start reuses them.
        /// </summary>
        private static void StopAny(FrameworkElement fe)
        {
            var st = GetState(fe);
            if (st == null) return;
            st.StopTimer?.Stop();
            st.Adorner?.StopAnimation();
        }

        /// <summary>
        /// Fully resets an element on Unloaded: it stops the timer, fades and removes the adorner,
        /// and detaches handlers.
        /// </summary>
        private static void Cleanup(FrameworkElement fe)
        {
            var st = GetState(fe);
            if (st == null) return;

            st.StopTimer?.Stop();
            st.StopTimer = null;

            if (st.Adorner != null)
            {
                st.Adorner.StopAnimation();
                // The adorner is removed from its layer and the hooks are detached (Loaded stays
                // hooked while running), so an element that is loaded again starts from fresh state.
                AdornerLayer.GetAdornerLayer(fe)?.Remove(st.Adorner);
                st.Adorner = null;
            }

            // When unloaded while running, Fe_Loaded stays and State { HookedLoaded = true } is
            // stored. When unloaded while stopped, all three handlers are detached and the state
            // becomes null.
            var keepLoaded = st.HookedLoaded && GetIsRunning(fe);
            if (st.HookedLoaded && !keepLoaded) fe.Loaded -= Fe_Loaded;
            if (st.HookedUnloaded) fe.Unloaded -= Fe_Unloaded;
            if (st.HookedSizeChanged) fe.SizeChanged -= Fe_SizeChanged;

            SetState(fe, keepLoaded ? new State { HookedLoaded = true } : null);
        }

        /// <summary>
        /// The returned state's Adorner may still be null when the element is unloaded or has no
        /// adorner layer. In those cases a new State is not stored, so callers must check Adorner.
        /// </summary>
        private static State GetOrCreateAdornerState(FrameworkElement fe)
        {
            // Don't create or add the adorner until the element is loaded in the visual tree.
            if (!fe.IsLoaded)
            {
                return GetState(fe) ?? new State();
            }

            // Adorner must be added to an AdornerLayer (usually its parent or parent's layer).
            var layer = AdornerLayer.GetAdornerLayer(fe);
            if (layer == null) return GetState(fe) ?? new State();

            var st = GetState(fe) ?? new State();
            if (st.Adorner == null)
            {
                // One adorner per state: later calls reuse it, and only Cleanup removes it from
                // the layer.
                st.Adorner = new FlowAdorner(fe);
                layer.Add(st.Adorner);
            }
            SetState(fe, st);
            return st;
        }

        private static State? GetState(DependencyObject d) => (State?)d.GetValue(StateProperty);
        private static void SetState(DependencyObject d, State? s) => d.SetValue(StateProperty, s);

        // ========= Adorner that actually draws & animates =========

        private sealed class FlowAdorner : Adorner
        {
            /// <summary>
            /// The adorner's only visual child; every style and animation targets this path.
            /// </summary>
            private readonly System.Windows.Shapes.Path _path;

            public FlowAdorner(UIElement adornedElement) : base(adornedElement)
            {
                // Hit testing is off on both the adorner and the path, so mouse input reaches the
                // element beneath.
                IsHitTestVisible = false;

                // The path starts collapsed and fully transparent. It becomes visible only in
                // StartAnimation or StartPulseAnimation.
                _path = new System.Windows.Shapes.Path
                {
                    IsHitTestVisible = false,
                    Fill = Brushes.Transparent,
                    StrokeLineJoin = PenLineJoin.Round,
                    Visibility = Visibility.Collapsed,
                    Opacity = 0
                };

                // Registers the path as a visual child; VisualChildrenCount and GetVisualChild
                // expose it for rendering.
                AddVisualChild(_path);
            }

            /// <summary>
            /// Returning null removes layout clipping, so the outset stroke and the glow can draw
            /// past the adorner's bounds.
            /// </summary>
            protected override Geometry? GetLayoutClip(Size layoutSlotSize) => null;

            /// <summary>
            /// Pushes every configuration property into the path. Thickness is floored at 0.1, and
            /// a new brush and effect are created on each call.
            /// </summary>
            public void ApplyConfigFrom(FrameworkElement fe, bool restartAnimation)
            {
                var color = GetFlowColor(fe);
                var thickness = Math.Max(0.1, GetFlowThickness(fe));
                var arc = Clamp01(GetArcPercent(fe));
                var dashCap = GetDashCap(fe);

                _path.Stroke = new SolidColorBrush(color);
                _path.StrokeThickness = thickness;
                _path.StrokeDashCap = dashCap;

                if (GetGlowEnabled(fe))
                {
                    // The glow is the flow color brightened by 40 per channel and capped at 255;
                    // for example, (100, 200, 240) becomes (140, 240, 255).
                    var glowR = (byte)Math.Min(255, color.R + 40);
                    var glowG = (byte)Math.Min(255, color.G + 40);
                    var glowB = (byte)Math.Min(255, color.B + 40);
                    // ShadowDepth 0 centres the shadow behind the stroke, so it forms a halo
                    // rather than an offset shadow.
                    _path.Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        Color = Color.FromArgb(255, glowR, glowG, glowB),
                        BlurRadius = Math.Max(0, GetGlowRadius(fe)),
                        ShadowDepth = 0,
                        Opacity = Clamp01(GetGlowOpacity(fe)),
                        RenderingBias = System.Windows.Media.Effects.RenderingBias.Performance
                    };
                }
                else
                {
                    _path.Effect = null;
                }

                UpdateGeometryAndDash();

                // A hidden path is not restarted, so changing config on a stopped element never
                // makes the flow appear.
                if (restartAnimation && _path.Visibility == Visibility.Visible)
                {
                    StartAnimation();
                }
            }

            public void UpdateGeometryAndDash()
            {
                UpdateGeometry();
                // In Pulse mode the dash array is left alone; StartPulseAnimation sets it to null
                // so the whole outline shows.
                if (!(AdornedElement is FrameworkElement fe && GetEffectMode(fe) == FlowPulseEffectMode.Pulse))
                    ConfigureDashArray();
                // Measure and arrange are invalidated because MeasureOverride sizes the adorner
                // from the element size and the outset.
                InvalidateMeasure();
                InvalidateArrange();
            }

            public void StartAnimation()
            {
                // Pulse mode takes its own path. The rest of this method sets up the travelling
                // dash with an 800 ms fade-in.
                if (AdornedElement is FrameworkElement fe && GetEffectMode(fe) == FlowPulseEffectMode.Pulse)
                {
                    StartPulseAnimation(fe);
                    return;
                }

                // Bumping the token makes any pending Completed handler from an earlier fade see a
                // mismatch and do nothing, so an old fade-out cannot collapse the restarted path.
                _opacityAnimToken++;
                _path.BeginAnimation(OpacityProperty, null);
                _path.BeginAnimation(Shape.StrokeThicknessProperty, null);

                _path.Visibility = Visibility.Visible;
                _path.BeginAnimation(Shape.StrokeDashOffsetProperty, null); // clear any previous anim
                StartDashAnimation();

                // Opacity is reset to 0, so the fade always starts from invisible, even if the
                // path was part way through fading out.
                _path.Opacity = 0;
                var token = _opacityAnimToken;
                var fadeInAnim = new DoubleAnimation
                {
                    To = 1.0,
                    Duration = FadeInDuration,
                    EasingFunction = FadeEase,
                    FillBehavior = FillBehavior.HoldEnd
                };

                fadeInAnim.Completed += (_, __) =>
                {
                    if (token != _opacityAnimToken)
                        return;

                    // Writes the final value locally once the fade ends, but only if no newer
                    // start or stop has run.
                    _path.Opacity = 1;
                };

                _path.BeginAnimation(OpacityProperty, fadeInAnim);
            }

            public void StopAnimation()
            {
                // Returns at once when the path is already collapsed, so stopping twice, or before
                // any start, does nothing.
                if (_path.Visibility != Visibility.Visible) return;

                // The new token cancels the pending fade-in completion handler, and the fade-out
                // runs from whatever opacity is showing now.
                _opacityAnimToken++;
                var token = _opacityAnimToken;
                _path.BeginAnimation(OpacityProperty, null);
                _path.BeginAnimation(Shape.StrokeThicknessProperty, null);

                var fade = new DoubleAnimation
                {
                    To = 0,
                    Duration = FadeOutDuration,
                    EasingFunction = FadeOutEase,
                    FillBehavior = FillBehavior.HoldEnd
                };

                fade.Completed += (_, __) =>
                {
                    if (token != _opacityAnimToken)
                        return;

                    // After the fade ends, the offset animation is cleared and the path is
                    // collapsed at opacity 0, the same state as before the first start.
                    _path.BeginAnimation(Shape.StrokeDashOffsetProperty, null);
                    _path.BeginAnimation(Shape.StrokeThicknessProperty, null);
                    _path.Visibility = Visibility.Collapsed;
                    _path.Opacity = 0;
                };

                _path.BeginAnimation(OpacityProperty, fade);
            }

            private void StartPulseAnimation(FrameworkElement fe)
            {
                // Like the other entry points, bumping the token silences Completed handlers from
                // earlier animations.
                _opacityAnimToken++;
                var token = _opacityAnimToken;

                _path.BeginAnimation(OpacityProperty, null);
                _path.BeginAnimation(Shape.StrokeDashOffsetProperty, null);
                _path.BeginAnimation(Shape.StrokeThicknessProperty, null);

                // A null dash array draws the outline as one solid stroke. The offset is zeroed
                // since no dash moves.
                _path.StrokeDashArray = null;
                _path.StrokeDashOffset = 0;
                _path.StrokeThickness = Math.Max(0.1, GetFlowThickness(fe));

                _path.Visibility = Visibility.Visible;
                _path.Opacity = 0;

                // Keep: 0.81s ramp, 1.31s total.
                var fadeIn = Math.Max(0.05, GetPulseDurationSeconds(fe) * 0.81 / 1.31);
                // The duration is split in the ratio 0.81 to 0.50: 1.2 s gives about 0.742 s of
                // ease-in rise and 0.458 s of ease-out fall. Each part has a 0.05 s floor, so a
                // 0.05 s request still lasts 0.1 s.
                var fadeOut = Math.Max(0.05, GetPulseDurationSeconds(fe) - fadeIn);
                var total = fadeIn + fadeOut;

                // While IsRunning is true the cycle repeats forever; otherwise it plays once and
                // holds at 0.
                var anim = new DoubleAnimationUsingKeyFrames
                {
                    RepeatBehavior = GetIsRunning(fe) ? RepeatBehavior.Forever : new RepeatBehavior(1),
                    FillBehavior = FillBehavior.HoldEnd
                };

                anim.KeyFrames.Add(new DiscreteDoubleKeyFrame(0.0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
                anim.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(fadeIn)), new CubicEase { EasingMode = EasingMode.EaseIn }));
                anim.KeyFrames.Add(new EasingDoubleKeyFrame(0.0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(total)), new CubicEase { EasingMode = EasingMode.EaseOut }));

                // Only a one-shot gets the collapse handler. A repeating animation never completes
                // and is ended by StopAnimation or by a new start.
                if (!GetIsRunning(fe))
                {
                    anim.Completed += (_, __) =>
                    {
                        if (token != _opacityAnimToken)
                            return;

                        _path.BeginAnimation(OpacityProperty, null);
                        _path.BeginAnimation(Shape.StrokeThicknessProperty, null);
                        _path.Visibility = Visibility.Collapsed;
                        _path.Opacity = 0;
                    };
                }

                _path.BeginAnimation(OpacityProperty, anim);
            }

            private void UpdateGeometry()
            {
                // Builds the rounded rectangle the stroke follows, sized from the element's
                // current actual size.
                if (AdornedElement is not FrameworkElement fe) return;

                // Use ActualWidth/Height; if element hasn't measured yet, wait until SizeChanged/Loaded
                var w = Math.Max(0, fe.ActualWidth);
                var h = Math.Max(0, fe.ActualHeight);
                // Before the first layout pass the size is zero, so the previous geometry is kept
                // and SizeChanged supplies the real size later.
                if (w <= 0 || h <= 0) return;

                // Outset rectangle around adorned element
                var outset = GetOutset(fe);
                // A 100 × 50 element with outset 1 gives Rect(-1, -1, 102, 52), one unit outside
                // each edge in the adorner's coordinates.
                var rect = new Rect(-outset, -outset, w + 2 * outset, h + 2 * outset);

                // Try CornerRadius property (NaN => inherit from Border)
                var cr = ResolveCornerRadius(fe);

                // One radius serves all four corners: the largest of them. For example, (4, 8, 0,
                // 0) draws every corner at 8.
                double r = Math.Max(Math.Max(cr.TopLeft, cr.TopRight), Math.Max(cr.BottomLeft, cr.BottomRight));

                _path.Data = new RectangleGeometry(rect, r, r);
                InvalidateVisual();
            }

            /// <summary>
            /// Computes the dash-on/gap pair so that one dash plus one gap spans the
            /// rounded-rectangle perimeter, measured in stroke-thickness units.
            /// </summary>
            private void ConfigureDashArray()
            {
                if (AdornedElement is not FrameworkElement fe) return;

                var thickness = Math.Max(0.1, _path.StrokeThickness);
                var outset = GetOutset(fe);
                var width = Math.Max(0, fe.ActualWidth + 2 * outset);
                var height = Math.Max(0, fe.ActualHeight + 2 * outset);
                if (width <= 0 || height <= 0) return;

                var cr = ResolveCornerRadius(fe);
                var r = Math.Max(Math.Max(cr.TopLeft, cr.TopRight), Math.Max(cr.BottomLeft, cr.BottomRight));
                // The radius is limited to half the shorter side, so the perimeter formula stays
                // valid for pill-shaped rectangles.
                r = Math.Max(0, Math.Min(r, Math.Min(width, height) / 2));

                // perimeter of rounded rect
                var straight = 2 * (Math.Max(0, width - 2 * r) + Math.Max(0, height - 2 * r));
                // Four quarter-circle corners together make one full circle of 2πr, and each
                // straight side loses two radii.
                var corners = 2 * Math.PI * r;
                var perimeter = Math.Max(1, straight + corners);
                // Worked example: 102 × 52 with r 0 and thickness 2 gives a perimeter of 308,
                // which is 154 units.
                var perimeterDip = perimeter / thickness; // dash units are multiples of the stroke thickness

                var arcPercent = Clamp01(GetArcPercent(fe));

                // Compensate for caps adding length beyond dash ON
                var extraOn = _path.StrokeDashCap == PenLineCap.Triangle ? 0.6 : 1.25;
                // Equal to extraOn; both floors depend only on the cap style.
                var extraOff = _path.StrokeDashCap == PenLineCap.Triangle ? 0.6 : 1.25;

                var dashOn = Math.Max(extraOn, perimeterDip * arcPercent);
                // With ArcPercent 0.2 the example gives dashOn 30.8. The gap limit dashOff is 154
                // − 0.6 = 153.4 for Triangle caps.
                var dashOff = Math.Max(extraOff, perimeterDip - extraOff);

                // Also avoid exceeding the perimeter length
                dashOn = Math.Min(dashOn, dashOff);
                // The gap is the rest of the perimeter, 154 − 30.8 = 123.2. The pair then sums to
                // 154, so one dash is visible at a time.
                var offLen = Math.Max(extraOff, perimeterDip - dashOn);

                _path.StrokeDashArray = new DoubleCollection { dashOn, offLen };
            }

            /// <summary>
            /// Animates StrokeDashOffset forever by one full dash pattern per period, so the dash
            /// makes one lap of the perimeter every PeriodSeconds.
            /// </summary>
            private void StartDashAnimation()
            {
                // Visual perimeter length equals sum(dashArray) because offset cycles by that amount.
                double lenDip = 0;
                if (_path.StrokeDashArray != null)
                {
                    foreach (var v in _path.StrokeDashArray) lenDip += v;
                }
                // Without a dash array, as in Pulse mode or before the element had a size, no
                // offset animation starts.
                if (lenDip <= 0) return;

                if (AdornedElement is not FrameworkElement fe) return;

                var anim = new DoubleAnimation
                {
                    By = lenDip,               // CONSTANT: total distance per cycle
                    Duration = TimeSpan.FromSeconds(Math.Max(0.05, GetPeriodSeconds(fe))),
                    RepeatBehavior = RepeatBehavior.Forever,
                    IsCumulative = true,       // keep adding to current offset each repeat
                    IsAdditive = true,         // allow By to compose with the base property
                    AutoReverse = false
                };

                // Optional easing by delegating to the configured easing function
                if (GetUseEasing(fe))
                {
                    // Easing applies within each repeat, so the dash speeds up and slows down on
                    // every lap while IsCumulative joins the laps end to end.
                    anim.EasingFunction = new BlendedPowerEase
                    {
                        Mix = Clamp01(GetEaseBlend(fe)),         // 0..1
                        Power = Math.Max(0.1, GetEasePower(fe)), // >0
                        Mode = GetEaseMode(fe)                   // In, Out, InOut
                    };
                }

                _path.BeginAnimation(Shape.StrokeDashOffsetProperty, anim);
            }

            private static double Clamp01(double v) => v < 0 ? 0 : (v > 1 ? 1 : v);

            // --- Easing helpers ---

            // Blend between linear (t) and a higher-powered easing, with In/Out/InOut support.
            // Mix=0 => constant speed; Mix=1 => full ease; power controls sharpness.
            private sealed class BlendedPowerEase : IEasingFunction
            {
                /// <summary>
                /// These defaults match the attached property defaults but are always overwritten
                /// in StartDashAnimation.
                /// </summary>
                public double Mix { get; set; } = 0.7; // 0..1
                public double Power { get; set; } = 4.0; // higher = stronger ease
                public EasingMode Mode { get; set; } = EasingMode.EaseInOut;

                public double Ease(double t)
                {
                    double eased;
                    if (Mode == EasingMode.EaseOut)
                    {
                        eased = Math.Pow(t, Power);
                    }
                    else if (Mode == EasingMode.EaseIn)
                    {
                        eased = 1 - Math.Pow(1 - t, Power);
                    }
                    else // EaseInOut
                    {
                        // Example with Power 4 at t = 0.25: 0.5 × 0.5⁴ = 0.03125. With Mix 0.7 the
                        // blended result is 0.3 × 0.25 + 0.7 × 0.03125 ≈ 0.097. Both halves give
                        // 0.5 at t = 0.5.
                        if (t < 0.5)
                            eased = 0.5 * Math.Pow(t * 2, Power);
                        else
                            eased = 1 - 0.5 * Math.Pow((1 - t) * 2, Power);
                    }
                    // Blend with linear for a gentlest-possible curve at low Mix
                    return (1 - Mix) * t + Mix * eased;
                }
            }

            // Reusable cubic ease for fade in/out (EaseMode controls direction)
            private static readonly Duration FadeInDuration = TimeSpan.FromMilliseconds(800);
            /// <summary>
            /// The non-Pulse fade-in and fade-out each take 800 ms, regardless of PeriodSeconds or
            /// PulseDurationSeconds.
            /// </summary>
            private static readonly Duration FadeOutDuration = TimeSpan.FromMilliseconds(800);
            private static readonly IEasingFunction FadeEase = new CubicEase { EasingMode = EasingMode.EaseIn };
            private static readonly IEasingFunction FadeOutEase = new CubicEase { EasingMode = EasingMode.EaseOut };
            /// <summary>
            /// Counts starts and stops. Completed handlers capture its value and act only if it is
            /// unchanged.
            /// </summary>
            private int _opacityAnimToken;

            // --- Visual / measure plumbing ---
            protected override int VisualChildrenCount => 1;
            protected override Visual GetVisualChild(int index) => _path;

            /// <summary>
            /// Requests the element size plus the outset on both sides; for example, 100 × 50 with
            /// outset 1 measures 102 × 52.
            /// </summary>
            protected override Size MeasureOverride(Size constraint)
            {
                if (AdornedElement is FrameworkElement fe)
                {
                    var outset = GetOutset(fe);
                    var size = new Size(
                        Math.Max(0, fe.ActualWidth + 2 * outset),
                        Math.Max(0, fe.ActualHeight + 2 * outset));
                    _path.Measure(size);
                    return size;
                }

                // Fallback for an adorned element that is not a FrameworkElement.
                _path.Measure(constraint);
                return base.MeasureOverride(constraint);
            }

            protected override Size ArrangeOverride(Size finalSize)
            {
                // The path fills the arranged area. Its geometry starts at minus the outset, so
                // the stroke reaches above and left of the origin, which the null layout clip
                // permits.
                _path.Arrange(new Rect(0, 0, finalSize.Width, finalSize.Height));
                return finalSize;
            }
        }

        private static CornerRadius ResolveCornerRadius(FrameworkElement fe)
        {
            // 1) Explicit override
            var cr = GetCornerRadius(fe);
            // Only TopLeft is tested for NaN, so the override counts as set whenever its top-left
            // value is a number.
            if (!double.IsNaN(cr.TopLeft)) return cr;

            // 2) Inherit Border.CornerRadius
            if (fe is Border b)
            {
                // A Border supplies its own radius; other element types fall back to square
                // corners.
                return b.CornerRadius;
            }

            // 3) Fallback: square corners
            return new CornerRadius(0);
        }

    }
}
