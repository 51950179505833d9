/*
 * Declares a user control whose code-behind holds only styling values as dependency properties: a
 * fill brush, a corner radius, two opacity endpoints and a duration. The constructor loads the
 * control's markup. Each property falls back to its registered default until a caller or binding
 * sets it, so the control needs no settings to work.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace NorbeTo.UserControls.Skeleton
{
    /// <summary>
    /// Управляемый UserControl-скелетон с анимацией пульсации прозрачности.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Interoperability", "CA1416:Проверка совместимости платформы", Justification = "<Ожидание>")]
    public partial class SkeletonBorder : UserControl
    {
        public SkeletonBorder()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Registered under the name Background with this class as owner, so it stays apart from
        /// the inherited Control property. One dark gray brush, created once in the metadata, is
        /// the default for every instance that sets nothing.
        /// </summary>
        public static readonly DependencyProperty BackgroundProperty =
            DependencyProperty.Register(
                nameof(Background),
                typeof(Brush),
                typeof(SkeletonBorder),
                new PropertyMetadata(new SolidColorBrush(Colors.DarkGray)));

        /// <summary>
        /// This wrapper hides the inherited Background. Code typed as SkeletonBorder reads and
        /// writes the property above, while code typed as Control reaches the inherited one.
        /// </summary>
        public Brush Background
        {
            get => (Brush)GetValue(BackgroundProperty);
            set => SetValue(BackgroundProperty, value);
        }

        /// <summary>Радиус скругления углов.</summary>
        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.Register(
                nameof(CornerRadius),
                typeof(CornerRadius),
                typeof(SkeletonBorder),
                new PropertyMetadata(new CornerRadius(4)));

        public CornerRadius CornerRadius
        {
            get => (CornerRadius)GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);
        }

        /// <summary>Начальная прозрачность анимации.</summary>
        public static readonly DependencyProperty OpacityFromProperty =
            DependencyProperty.Register(
                nameof(OpacityFrom),
                typeof(double),
                typeof(SkeletonBorder),
                new PropertyMetadata(0.6));

        /// <summary>
        /// Defaults to 0.6, and OpacityTo defaults to 0.4, so the default endpoints differ by 0.2.
        /// No range check runs in this class, so any double is stored as given.
        /// </summary>
        public double OpacityFrom
        {
            get => (double)GetValue(OpacityFromProperty);
            set => SetValue(OpacityFromProperty, value);
        }

        /// <summary>Конечная прозрачность анимации.</summary>
        public static readonly DependencyProperty OpacityToProperty =
            DependencyProperty.Register(
                nameof(OpacityTo),
                typeof(double),
                typeof(SkeletonBorder),
                new PropertyMetadata(0.4));

        public double OpacityTo
        {
            get => (double)GetValue(OpacityToProperty);
            set => SetValue(OpacityToProperty, value);
        }

        /// <summary>Длительность одного полуцикла пульсации.</summary>
        public static readonly DependencyProperty AnimationDurationProperty =
            DependencyProperty.Register(
                nameof(AnimationDuration),
                typeof(Duration),
                typeof(SkeletonBorder),
                new PropertyMetadata(new Duration(TimeSpan.FromSeconds(0.55))));

        /// <summary>
        /// A Duration rather than a TimeSpan, so it can also hold Automatic or Forever; the default
        /// is a fixed 0.55 seconds.
        /// </summary>
        public Duration AnimationDuration
        {
            get => (Duration)GetValue(AnimationDurationProperty);
            set => SetValue(AnimationDurationProperty, value);
        }
    }
}
