/*
 * Keeps one indicator bar under whichever category radio button is checked, inset 10 pixels from
 * each side of that button. The Loaded and SizeChanged handlers move it straight to its place, and
 * the Checked handler slides it there from where it currently is. When the tracked button unloads,
 * the bar is hidden and its animations are dropped. _indicatorButton records which button the bar
 * sits under.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace NorbeTo.UserControls.Renderer
{
    public partial class EngineCategoryTabsControl : UserControl
    {
        /// <summary>
        /// Stays null until the first placement and is reset when its button unloads, so the next
        /// placement jumps instead of sliding.
        /// </summary>
        private RadioButton? _indicatorButton;

        public EngineCategoryTabsControl()
        {
            InitializeComponent();
        }

        private void CategoryButton_Checked(object sender, RoutedEventArgs e)
        {
            UpdateCategoryIndicator((RadioButton)sender, animate: true);
        }

        private void CategoryButton_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateCategoryIndicator((RadioButton)sender, animate: false);
        }

        private void CategoryButton_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateCategoryIndicator((RadioButton)sender, animate: false);
        }

        private void CategoryButton_Unloaded(object sender, RoutedEventArgs e)
        {
            // Unloads of other buttons are ignored, because the indicator does not sit under them.
            if (!ReferenceEquals(sender, _indicatorButton))
                return;

            _indicatorButton = null;
            CategoryIndicator.Visibility = Visibility.Hidden;
            // Passing null removes a running animation so the local value shows again.
            CategoryIndicatorOffset.BeginAnimation(TranslateTransform.XProperty, null);
            CategoryIndicator.BeginAnimation(FrameworkElement.WidthProperty, null);
        }

        private void UpdateCategoryIndicator(RadioButton button, bool animate)
        {
            // Unchecked, unloaded or zero-width buttons are skipped, and Loaded or SizeChanged
            // places the bar once the button has a real size.
            if (!button.IsChecked.GetValueOrDefault() || !button.IsLoaded || button.ActualWidth <= 0)
                return;

            // For example, a button at x=120 relative to CategoryTabs with ActualWidth 90 gives
            // offset 130 and width 70.
            var offset = button.TranslatePoint(new Point(0, 0), CategoryTabs).X + 10;
            var width = Math.Max(0, button.ActualWidth - 20);
            // Read before the animations are cleared, so a slide that is already running restarts
            // from its current animated position.
            var fromOffset = CategoryIndicatorOffset.X;
            var fromWidth = CategoryIndicator.Width;
            var shouldAnimate = animate && _indicatorButton is not null && SystemParameters.ClientAreaAnimation;

            _indicatorButton = button;
            CategoryIndicator.Visibility = Visibility.Visible;
            // The animations are cleared and the target base values set before the new slide
            // starts, so with FillBehavior.Stop the bar ends up resting at the target.
            CategoryIndicatorOffset.BeginAnimation(TranslateTransform.XProperty, null);
            CategoryIndicator.BeginAnimation(FrameworkElement.WidthProperty, null);
            CategoryIndicatorOffset.X = offset;
            CategoryIndicator.Width = width;

            if (!shouldAnimate)
                return;

            CategoryIndicatorOffset.BeginAnimation(TranslateTransform.XProperty, CreateAnimation(fromOffset, offset));
            CategoryIndicator.BeginAnimation(FrameworkElement.WidthProperty, CreateAnimation(fromWidth, width));
        }

        /// <summary>
        /// FillBehavior.Stop drops the animated value when the animation finishes, and the base
        /// value, already set to the target, takes over.
        /// </summary>
        private static DoubleAnimation CreateAnimation(double from, double to)
        {
            return new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(140))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
                FillBehavior = FillBehavior.Stop
            };
        }
    }
}
