/*
 * Switches between a loading panel and a content presenter according to IsLoading, with both paths
 * going through UpdateVisibility. Changes to IsLoading are ignored until the control has loaded.
 * The Loaded handler then shows the current state at once. Every later change fades and slides the
 * newly shown element in.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace NorbeTo.UserControls;

/// <summary>Shows a loading indicator or its content, with an optional fade and slide-in when switching between them.</summary>

[ContentProperty(nameof(Content))]
public partial class LoadingContainer : UserControl
{
    /// <summary>
    /// Shared by every instance, and used by both the fade and the slide so they finish together.
    /// </summary>
    private static readonly CubicEase AnimationEasing = new() { EasingMode = EasingMode.EaseOut };
    private static readonly System.TimeSpan AnimationDuration = System.TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Read only when an animation starts, so a new value takes effect on the next switch.
    /// </summary>
    public static readonly DependencyProperty SlideOffsetProperty =
        DependencyProperty.Register(nameof(SlideOffset), typeof(double), typeof(LoadingContainer), new PropertyMetadata(30.0));

    public static readonly DependencyProperty IsLoadingProperty =
        DependencyProperty.Register(nameof(IsLoading), typeof(bool), typeof(LoadingContainer),
            new PropertyMetadata(false, OnIsLoadingChanged));

    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(nameof(Size), typeof(double), typeof(LoadingContainer),
            new PropertyMetadata(48.0));

    public static readonly DependencyProperty ContentProperty =
        DependencyProperty.Register(nameof(Content), typeof(object), typeof(LoadingContainer));

    public bool IsLoading
    {
        get => (bool)GetValue(IsLoadingProperty);
        set => SetValue(IsLoadingProperty, value);
    }

    public double Size
    {
        get => (double)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    /// <summary>
    /// Hides UserControl.Content; the ContentProperty attribute makes XAML children set this
    /// property instead of the control's own content.
    /// </summary>
    public new object Content
    {
        get => GetValue(ContentProperty);
        set => SetValue(ContentProperty, value);
    }

    /// <summary>How far (in pixels) the content slides up during the open animation.</summary>
    public double SlideOffset
    {
        get => (double)GetValue(SlideOffsetProperty);
        set => SetValue(SlideOffsetProperty, value);
    }

    public LoadingContainer()
    {
        InitializeComponent();
        // Applies any IsLoading value set before loading, which the change callback skipped.
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        UpdateVisibility(IsLoading, animate: false);
    }

    private static void OnIsLoadingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var container = (LoadingContainer)d;
        // Before loading, the switch is deferred; OnLoaded later shows whatever value is current,
        // without animation.
        if (!container.IsLoaded)
            return;

        container.UpdateVisibility((bool)e.NewValue, animate: true);
    }

    /// <summary>
    /// Shows LoadingPanel or ContentPresenter with an optional fade + slide-up animation.
    /// </summary>
    private void UpdateVisibility(bool isLoading, bool animate)
    {
        FrameworkElement visible = isLoading ? LoadingPanel : ContentPresenter;
        UIElement hidden = isLoading ? ContentPresenter : LoadingPanel;

        // Collapsing the hidden element first keeps only one of the two on screen.
        hidden.Visibility = Visibility.Collapsed;
        hidden.Opacity = 0;
        visible.Visibility = Visibility.Visible;

        if (animate)
        {
            var fadeAnimation = new DoubleAnimation(0, 1, AnimationDuration)
            {
                EasingFunction = AnimationEasing
            };

            // With the default offset of 30, the element starts 30 px lower and eases up to 0 over
            // 250 ms.
            var slideAnimation = new DoubleAnimation(SlideOffset, 0, AnimationDuration)
            {
                EasingFunction = AnimationEasing
            };

            visible.BeginAnimation(OpacityProperty, fadeAnimation);
            ((TranslateTransform)visible.RenderTransform).BeginAnimation(TranslateTransform.YProperty, slideAnimation);

            return;
        }

        // Without animation the final opacity and position are set directly.
        visible.Opacity = 1;
        ((TranslateTransform)visible.RenderTransform).Y = 0;
    }
}
