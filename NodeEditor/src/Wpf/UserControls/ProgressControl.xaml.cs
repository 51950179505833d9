/*
 * Draws a spinning arc indicator. BuildGeometry turns Size, Thickness and ArcDegrees into a frozen
 * arc exposed as ArcGeometry, and a repeating key-frame animation rotates SpinnerRotate from 0 to
 * 360 degrees. Visual properties rebuild the geometry, SpeedSeconds and the ease settings rebuild
 * the animation, and IsActive starts or stops it. The animation runs only while the control is
 * loaded: Loaded builds both pieces and starts it, Unloaded stops it, and changes made before
 * loading only prepare state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace NodeEditor.Wpf.UserControls
{
    public partial class ProgressControl : UserControl
    {
        public static readonly DependencyProperty IsActiveProperty =
            DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(ProgressControl),
                new PropertyMetadata(true, OnIsActiveChanged));

        public static readonly DependencyProperty SizeProperty =
            DependencyProperty.Register(nameof(Size), typeof(double), typeof(ProgressControl),
                new PropertyMetadata(48.0, OnVisualPropChanged));

        public static readonly DependencyProperty ThicknessProperty =
            DependencyProperty.Register(nameof(Thickness), typeof(double), typeof(ProgressControl),
                new PropertyMetadata(4.0, OnVisualPropChanged));

        public static readonly DependencyProperty ColorProperty =
            DependencyProperty.Register(nameof(Color), typeof(Brush), typeof(ProgressControl),
                new PropertyMetadata(Brushes.DodgerBlue, OnVisualPropChanged));

        public static readonly DependencyProperty SpeedSecondsProperty =
            DependencyProperty.Register(nameof(SpeedSeconds), typeof(double), typeof(ProgressControl),
                new PropertyMetadata(1.0, OnSpeedChanged));

        public static readonly DependencyProperty ArcDegreesProperty =
            DependencyProperty.Register(nameof(ArcDegrees), typeof(double), typeof(ProgressControl),
                new PropertyMetadata(270.0, OnVisualPropChanged));

        /// <summary>
        /// BuildGeometry writes this through the private CLR setter; the property has no change
        /// callback.
        /// </summary>
        public static readonly DependencyProperty ArcGeometryProperty =
            DependencyProperty.Register(nameof(ArcGeometry), typeof(Geometry), typeof(ProgressControl),
                new PropertyMetadata(Geometry.Empty));

        public static readonly DependencyProperty EasePowerProperty =
            DependencyProperty.Register(nameof(EasePower), typeof(double), typeof(ProgressControl),
                new PropertyMetadata(4.0, OnEaseChanged));

        public static readonly DependencyProperty EaseModeProperty =
            DependencyProperty.Register(nameof(EaseMode), typeof(EasingMode), typeof(ProgressControl),
                new PropertyMetadata(EasingMode.EaseInOut, OnEaseChanged));

        public bool IsActive
        {
            get => (bool)GetValue(IsActiveProperty);
            set => SetValue(IsActiveProperty, value);
        }

        public double Size
        {
            get => (double)GetValue(SizeProperty);
            set => SetValue(SizeProperty, value);
        }

        public double Thickness
        {
            get => (double)GetValue(ThicknessProperty);
            set => SetValue(ThicknessProperty, value);
        }

        public Brush Color
        {
            get => (Brush)GetValue(ColorProperty);
            set => SetValue(ColorProperty, value);
        }

        public double SpeedSeconds
        {
            get => (double)GetValue(SpeedSecondsProperty);
            // These setter clamps apply only to code that uses the CLR property, because bindings
            // and styles call SetValue directly; EnsureAnimation therefore repeats the 0.05 floor.
            set => SetValue(SpeedSecondsProperty, Math.Max(0.05, value));
        }

        public double ArcDegrees
        {
            get => (double)GetValue(ArcDegreesProperty);
            // Keeping the sweep within 10 to 350 degrees keeps the arc's two end points apart; at
            // 360 they would coincide and ArcTo would draw nothing.
            set => SetValue(ArcDegreesProperty, Math.Clamp(value, 10.0, 350.0));
        }

        public Geometry ArcGeometry
        {
            get => (Geometry)GetValue(ArcGeometryProperty);
            private set => SetValue(ArcGeometryProperty, value);
        }

        public double EasePower
        {
            get => (double)GetValue(EasePowerProperty);
            set => SetValue(EasePowerProperty, Math.Max(0.0, value));
        }

        public EasingMode EaseMode
        {
            get => (EasingMode)GetValue(EaseModeProperty);
            set => SetValue(EaseModeProperty, value);
        }

        /// <summary>
        /// Null until the first EnsureAnimation call, and replaced with a new instance on every
        /// later call.
        /// </summary>
        private DoubleAnimationUsingKeyFrames? _angleAnim;

        public ProgressControl()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            SizeChanged += (_, __) => BuildGeometry();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            BuildGeometry();
            // EnsureAnimation must run before UpdateAnimationState, which starts nothing while
            // _angleAnim is null.
            EnsureAnimation();
            UpdateAnimationState();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            StopAnimation();
        }

        private static void OnIsActiveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ProgressControl)d).UpdateAnimationState();
        }

        /// <summary>
        /// Before Loaded this still builds the animation while UpdateAnimationState returns early;
        /// once loaded, the running animation is swapped for the new one.
        /// </summary>
        private static void OnSpeedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var c = (ProgressControl)d;
            c.EnsureAnimation();
            c.UpdateAnimationState();
        }

        private static void OnEaseChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var c = (ProgressControl)d;
            c.EnsureAnimation();
            c.UpdateAnimationState();
        }

        private static void OnVisualPropChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ProgressControl)d).BuildGeometry();
        }

        private void EnsureAnimation()
        {
            // Example: SpeedSeconds 1 gives one full turn per second, and the floor keeps the
            // duration positive even for a bound zero.
            var duration = TimeSpan.FromSeconds(Math.Max(0.05, SpeedSeconds));
            _angleAnim = new DoubleAnimationUsingKeyFrames
            {
                Duration = new Duration(duration),
                RepeatBehavior = RepeatBehavior.Forever
            };

            _angleAnim.KeyFrames.Clear();
            _angleAnim.KeyFrames.Add(new EasingDoubleKeyFrame(0.0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            // The ease sits on the closing key frame, so it shapes the whole 0 to 360 sweep. With
            // EaseInOut and power 4, each turn starts slowly, speeds through the middle and slows
            // again before it repeats.
            _angleAnim.KeyFrames.Add(new EasingDoubleKeyFrame(360.0, KeyTime.FromTimeSpan(duration))
            {
                EasingFunction = new PowerEase { EasingMode = EaseMode, Power = EasePower }
            });
        }

        private void UpdateAnimationState()
        {
            if (!IsLoaded)
                return;

            // Clearing first returns the angle to its unanimated value, so each start begins from
            // the first key frame and an inactive control stays still.
            StopAnimation();

            if (IsActive && _angleAnim is not null)
            {
                SpinnerRotate.BeginAnimation(RotateTransform.AngleProperty, _angleAnim);
            }
        }

        private void StopAnimation()
        {
            // Passing null to BeginAnimation removes any animation from the Angle property.
            SpinnerRotate.BeginAnimation(RotateTransform.AngleProperty, null);
        }

        private void BuildGeometry()
        {
            // Width and Height are forced to Size, so the control stays square whatever space
            // layout offers.
            var s = Math.Max(0, Size);
            Width = s;
            Height = s;

            var t = Math.Max(0.5, Thickness);
            // The radius is inset by half the stroke so a stroke centred on the path stays inside
            // the s by s box. For example, Size 48 and Thickness 4 give radius 22 around (24, 24).
            var radius = (s - t) / 2.0;

            // A size too small for the stroke yields an empty geometry; for example, Size 0 with
            // the 0.5 floor gives radius -0.25.
            if (radius <= 0)
            {
                ArcGeometry = Geometry.Empty;
                return;
            }

            // -90 degrees is the top of the circle because screen Y grows downward. With the
            // default 270-degree sweep, the arc runs clockwise from (24, 2) to angle 180 at (2,
            // 24).
            var startAngle = -90.0;
            var endAngle = startAngle + ArcDegrees;

            var center = new Point(s / 2.0, s / 2.0);
            var p0 = PointOnCircle(center, radius, startAngle);
            var p1 = PointOnCircle(center, radius, endAngle);
            // Two end points and a radius fit both a short and a long arc, so ArcTo needs this
            // flag to pick the long one for sweeps over 180 degrees.
            var isLargeArc = ArcDegrees > 180.0;

            var stream = new StreamGeometry();
            using (StreamGeometryContext ctx = stream.Open())
            {
                ctx.BeginFigure(p0, isFilled: false, isClosed: false);
                ctx.ArcTo(p1, new Size(radius, radius), 0, isLargeArc, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
            }
            // Freezing makes the geometry immutable, so WPF does not track changes to it.
            stream.Freeze();
            ArcGeometry = stream;
            
            RenderOptions.SetEdgeMode(this, EdgeMode.Unspecified);
            UseLayoutRounding = true;
        }
        
        private static Point PointOnCircle(Point center, double radius, double angleDeg)
        {
            // Converts degrees to radians. For example, -90 gives cos 0 and sin -1, the point
            // straight above the center.
            double a = angleDeg * Math.PI / 180.0;
            return new Point(center.X + radius * Math.Cos(a),
                center.Y + radius * Math.Sin(a));
        }
    }
}
