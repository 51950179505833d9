/*
 * Declares a user control that carries what is needed to show one image entry. It holds an item of
 * type InferenceWorkflowItem, a thumbnail URL and a full-resolution URL, corner and background
 * styling, opacity endpoints with a duration, a stretch mode, and three commands for fullscreen,
 * save and use. The code-behind only loads its markup in the constructor. All state sits in
 * dependency properties, so each instance can be bound to its own data. Every reference-typed
 * property except the brush starts as null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using NorbeTo.Core.ImageGeneration.Dto;

namespace NorbeTo.UserControls.Skeleton
{
    public partial class SkeletonImage : UserControl
    {
        public SkeletonImage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Команда открытия изображения на весь экран
        /// </summary>
        public static readonly DependencyProperty FullscreenCommandProperty =
            DependencyProperty.Register(
                nameof(FullscreenCommand),
                typeof(ICommand),
                typeof(SkeletonImage),
                new PropertyMetadata(null));

        /// <summary>
        /// Typed as non-nullable but registered with a null default, so it holds null until
        /// something binds it. SaveCommand and UseCommand behave the same way and state the null in
        /// their type.
        /// </summary>
        public ICommand FullscreenCommand
        {
            get => (ICommand)GetValue(FullscreenCommandProperty);
            set => SetValue(FullscreenCommandProperty, value);
        }

        /// <summary>
        /// The wrapper appears before ItemProperty, but it is only evaluated when accessed, after
        /// static initialization has assigned the field, so this order is harmless.
        /// </summary>
        public InferenceWorkflowItem Item
        {
            get => (InferenceWorkflowItem)GetValue(ItemProperty);
            set => SetValue(ItemProperty, value);
        }

        // =====================================================
        // Dependency Properties
        // =====================================================

        /// <summary>Элемент результата генерации.</summary>
        public static readonly DependencyProperty ItemProperty =
            DependencyProperty.Register(
                nameof(Item),
                typeof(InferenceWorkflowItem),
                typeof(SkeletonImage),
                new PropertyMetadata(null));

        /// <summary>URL миниатюры.</summary>
        public static readonly DependencyProperty ImageUrlProperty =
            DependencyProperty.Register(
                nameof(ImageUrl),
                typeof(string),
                typeof(SkeletonImage),
                new PropertyMetadata(null));

        /// <summary>
        /// Held as a plain string. Nothing in this class parses, validates or loads the address,
        /// and it starts as null.
        /// </summary>
        public string ImageUrl
        {
            get => (string)GetValue(ImageUrlProperty);
            set => SetValue(ImageUrlProperty, value);
        }

        /// <summary>URL полноразмерного изображения.</summary>
        public static readonly DependencyProperty FullResUrlProperty =
            DependencyProperty.Register(
                nameof(FullResUrl),
                typeof(string),
                typeof(SkeletonImage),
                new PropertyMetadata(null));

        /// <summary>
        /// Kept separate from ImageUrl so the small and large addresses can be bound independently.
        /// With neither set, both read null.
        /// </summary>
        public string FullResUrl
        {
            get => (string)GetValue(FullResUrlProperty);
            set => SetValue(FullResUrlProperty, value);
        }

        /// <summary>Скругление углов.</summary>
        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.Register(
                nameof(CornerRadius),
                typeof(CornerRadius),
                typeof(SkeletonImage),
                new PropertyMetadata(new CornerRadius(4)));

        /// <summary>
        /// The default CornerRadius(4) rounds all four corners by 4 device-independent units.
        /// </summary>
        public CornerRadius CornerRadius
        {
            get => (CornerRadius)GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);
        }

        /// <summary>Цвет подложки скелетона.</summary>
        public static readonly DependencyProperty SkeletonBackgroundProperty =
            DependencyProperty.Register(
                nameof(SkeletonBackground),
                typeof(Brush),
                typeof(SkeletonImage),
                new PropertyMetadata(new SolidColorBrush(Colors.DarkGray)));

        /// <summary>
        /// Named SkeletonBackground rather than Background, so, unlike the border control, it
        /// leaves the inherited Control.Background alone. Its dark gray default brush is a single
        /// instance shared by every control that sets none.
        /// </summary>
        public Brush SkeletonBackground
        {
            get => (Brush)GetValue(SkeletonBackgroundProperty);
            set => SetValue(SkeletonBackgroundProperty, value);
        }

        /// <summary>Начальная прозрачность пульсации.</summary>
        public static readonly DependencyProperty OpacityFromProperty =
            DependencyProperty.Register(
                nameof(OpacityFrom),
                typeof(double),
                typeof(SkeletonImage),
                new PropertyMetadata(0.6));

        /// <summary>
        /// Uses the same defaults as the border control, 0.6 and 0.4, but is registered with this
        /// class as owner, so changing one control's metadata leaves the other's unchanged.
        /// </summary>
        public double OpacityFrom
        {
            get => (double)GetValue(OpacityFromProperty);
            set => SetValue(OpacityFromProperty, value);
        }

        /// <summary>Конечная прозрачность пульсации.</summary>
        public static readonly DependencyProperty OpacityToProperty =
            DependencyProperty.Register(
                nameof(OpacityTo),
                typeof(double),
                typeof(SkeletonImage),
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
                typeof(SkeletonImage),
                new PropertyMetadata(new Duration(TimeSpan.FromSeconds(0.55))));

        /// <summary>
        /// The default is 0.55 seconds; as a Duration it can also take Automatic or Forever.
        /// </summary>
        public Duration AnimationDuration
        {
            get => (Duration)GetValue(AnimationDurationProperty);
            set => SetValue(AnimationDurationProperty, value);
        }

        /// <summary>Режим масштабирования изображения.</summary>
        public static readonly DependencyProperty StretchProperty =
            DependencyProperty.Register(
                nameof(Stretch),
                typeof(Stretch),
                typeof(SkeletonImage),
                new PropertyMetadata(Stretch.UniformToFill));

        /// <summary>
        /// UniformToFill keeps the aspect ratio and fills the whole area. For example, a 200×100
        /// image in a 100×100 box scales by max(100/200, 100/100) = 1, so it stays 200×100 and
        /// extends 100 units past the box's width.
        /// </summary>
        public Stretch Stretch
        {
            get => (Stretch)GetValue(StretchProperty);
            set => SetValue(StretchProperty, value);
        }

        /// <summary>
        /// Команда сохранения изображения
        /// </summary>
        public static readonly DependencyProperty SaveCommandProperty =
            DependencyProperty.Register(
                nameof(SaveCommand),
                typeof(ICommand),
                typeof(SkeletonImage),
                new PropertyMetadata(null));
        /// <summary>
        /// Nullable and null by default, so a control that is never given a save command holds null
        /// here.
        /// </summary>
        public ICommand? SaveCommand
        {
            get => (ICommand?)GetValue(SaveCommandProperty);
            set => SetValue(SaveCommandProperty, value);
        }

        /// <summary>
        /// Команда использования изображения
        /// </summary>
        public static readonly DependencyProperty UseCommandProperty =
            DependencyProperty.Register(
                nameof(UseCommand),
                typeof(ICommand),
                typeof(SkeletonImage),
                new PropertyMetadata(null));
        /// <summary>
        /// Follows the same pattern as SaveCommand: nullable, with a null default and no paired
        /// parameter property.
        /// </summary>
        public ICommand? UseCommand
        {
            get => (ICommand?)GetValue(UseCommandProperty);
            set => SetValue(UseCommandProperty, value);
        }
    }
}
