/*
 * Runs the soft brush toolbar: a toggle that selects the brush, a settings popup with size,
 * hardness and spacing sliders, and two buttons that set the brush color to white or black. The
 * dependency properties hold the state. Their change callbacks call UpdateDisplay, which refreshes
 * the labels, the highlight on the mask buttons and the derived SoftBrushHardnessOffset. The
 * IsSelected callback mirrors the value into the toggle under _isUpdatingSelection, so
 * SoftBrushSelected is raised only for a user check. Opening the settings copies the property
 * values into the sliders. Slider moves write back only once the control is loaded, and ending a
 * thumb drag closes the popup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace NorbeTo.UserControls.Painter;

public partial class SoftBrushToolbar : UserControl
{
    /// <summary>
    /// Changes go to SetSelected, which sets the toggle without raising SoftBrushSelected.
    /// </summary>
    public static readonly DependencyProperty IsSelectedProperty =
        DependencyProperty.Register(
            nameof(IsSelected),
            typeof(bool),
            typeof(SoftBrushToolbar),
            new FrameworkPropertyMetadata(
                false,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((SoftBrushToolbar)d).SetSelected((bool)e.NewValue)));

    /// <summary>
    /// Size in pixels, default 250. Every change calls UpdateDisplay so the label stays current.
    /// </summary>
    public static readonly DependencyProperty SoftBrushSizeProperty =
        DependencyProperty.Register(
            nameof(SoftBrushSize),
            typeof(double),
            typeof(SoftBrushToolbar),
            new FrameworkPropertyMetadata(
                250d,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, _) => ((SoftBrushToolbar)d).UpdateDisplay()));

    /// <summary>
    /// Hardness in percent, default 0. UpdateDisplay derives SoftBrushHardnessOffset from it.
    /// </summary>
    public static readonly DependencyProperty SoftBrushHardnessProperty =
        DependencyProperty.Register(
            nameof(SoftBrushHardness),
            typeof(double),
            typeof(SoftBrushToolbar),
            new FrameworkPropertyMetadata(
                0d,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, _) => ((SoftBrushToolbar)d).UpdateDisplay()));

    /// <summary>
    /// Spacing in percent, default 10, with the same UpdateDisplay callback.
    /// </summary>
    public static readonly DependencyProperty SoftBrushSpacingProperty =
        DependencyProperty.Register(
            nameof(SoftBrushSpacing),
            typeof(double),
            typeof(SoftBrushToolbar),
        new FrameworkPropertyMetadata(
            10d,
            FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, _) => ((SoftBrushToolbar)d).UpdateDisplay()));

    /// <summary>
    /// Default black. Its red channel decides which mask button UpdateDisplay highlights.
    /// </summary>
    public static readonly DependencyProperty SoftBrushColorProperty =
        DependencyProperty.Register(
            nameof(SoftBrushColor),
            typeof(Color),
            typeof(SoftBrushToolbar),
            new FrameworkPropertyMetadata(
                Colors.Black,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, _) => ((SoftBrushToolbar)d).UpdateDisplay()));

    /// <summary>
    /// Has no callback and is not two-way by default. The UpdateDisplay call in the constructor
    /// overwrites the 0.35 default with the value derived from hardness, which is 0 at the default
    /// hardness.
    /// </summary>
    public static readonly DependencyProperty SoftBrushHardnessOffsetProperty =
        DependencyProperty.Register(
            nameof(SoftBrushHardnessOffset),
            typeof(double),
            typeof(SoftBrushToolbar),
            new PropertyMetadata(0.35d));

    /// <summary>
    /// Raised only while SetSelected writes BtnSoftBrush.IsChecked.
    /// </summary>
    private bool _isUpdatingSelection;

    public event EventHandler? SoftBrushSelected;

    public SoftBrushToolbar()
    {
        InitializeComponent();
        // A user check raises SoftBrushSelected. A check made by SetSelected is suppressed by the
        // guard.
        BtnSoftBrush.Checked += (_, _) =>
        {
            if (!_isUpdatingSelection) SoftBrushSelected?.Invoke(this, EventArgs.Empty);
        };
        // Blocks a press on a button that is already checked, so it cannot be toggled off by
        // clicking.
        BtnSoftBrush.PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (BtnSoftBrush.IsChecked == true) e.Handled = true;
        };

        // Before Loaded, slider value changes, such as a coerced Value after MaximumSoftBrushSize
        // lowers the maximum, do not reach the properties.
        SoftBrushSizeSlider.ValueChanged += (_, e) =>
        {
            if (IsLoaded) SoftBrushSize = e.NewValue;
        };
        SoftBrushHardnessSlider.ValueChanged += (_, e) =>
        {
            if (IsLoaded) SoftBrushHardness = e.NewValue;
        };
        SoftBrushSpacingSlider.ValueChanged += (_, e) =>
        {
            if (IsLoaded) SoftBrushSpacing = e.NewValue;
        };

        // Finishing a drag on any of the three sliders closes the settings popup.
        SoftBrushSizeSlider.AddHandler(
            Thumb.DragCompletedEvent,
            new DragCompletedEventHandler((_, _) => SoftBrushSettingsPopup.IsOpen = false));
        SoftBrushHardnessSlider.AddHandler(
            Thumb.DragCompletedEvent,
            new DragCompletedEventHandler((_, _) => SoftBrushSettingsPopup.IsOpen = false));
        SoftBrushSpacingSlider.AddHandler(
            Thumb.DragCompletedEvent,
            new DragCompletedEventHandler((_, _) => SoftBrushSettingsPopup.IsOpen = false));

        // Property callbacks do not fire for default values, so this call fills the labels and the
        // offset at startup.
        UpdateDisplay();
    }

    public bool IsSelected
    {
        get => (bool)GetValue(IsSelectedProperty);
        set => SetValue(IsSelectedProperty, value);
    }

    public double SoftBrushSize
    {
        get => (double)GetValue(SoftBrushSizeProperty);
        set => SetValue(SoftBrushSizeProperty, value);
    }

    public double SoftBrushHardness
    {
        get => (double)GetValue(SoftBrushHardnessProperty);
        set => SetValue(SoftBrushHardnessProperty, value);
    }

    public double SoftBrushSpacing
    {
        get => (double)GetValue(SoftBrushSpacingProperty);
        set => SetValue(SoftBrushSpacingProperty, value);
    }

    public Color SoftBrushColor
    {
        get => (Color)GetValue(SoftBrushColorProperty);
        set => SetValue(SoftBrushColorProperty, value);
    }

    public double SoftBrushHardnessOffset
    {
        get => (double)GetValue(SoftBrushHardnessOffsetProperty);
        set => SetValue(SoftBrushHardnessOffsetProperty, value);
    }

    /// <summary>
    /// Not a dependency property; it reads and writes the size slider's Maximum directly.
    /// </summary>
    public double MaximumSoftBrushSize
    {
        get => SoftBrushSizeSlider.Maximum;
        set => SoftBrushSizeSlider.Maximum = value;
    }

    /// <summary>
    /// Any other tool clears IsSelected, which unchecks the toggle without raising
    /// SoftBrushSelected.
    /// </summary>
    public void SelectTool(DrawingTool tool)
    {
        IsSelected = tool == DrawingTool.SoftBrush;
    }

    /// <summary>
    /// Brings the sliders in line with the current values before showing them. After load, the
    /// ValueChanged handlers write the same values back.
    /// </summary>
    private void BtnSoftBrushSettings_Click(object sender, RoutedEventArgs e)
    {
        SoftBrushSizeSlider.Value = SoftBrushSize;
        SoftBrushHardnessSlider.Value = SoftBrushHardness;
        SoftBrushSpacingSlider.Value = SoftBrushSpacing;
        UpdateDisplay();
        SoftBrushSettingsPopup.IsOpen = true;
    }

    private void BtnWhiteMask_Click(object sender, RoutedEventArgs e)
    {
        SoftBrushColor = Colors.White;
    }

    private void BtnBlackMask_Click(object sender, RoutedEventArgs e)
    {
        SoftBrushColor = Colors.Black;
    }
    /// <summary>
    /// The property callback can run before InitializeComponent has assigned BtnSoftBrush, hence
    /// the null check.
    /// </summary>
    private void SetSelected(bool isSelected)
    {
        if (BtnSoftBrush == null)
        {
            return;
        }

        _isUpdatingSelection = true;
        BtnSoftBrush.IsChecked = isSelected;
        _isUpdatingSelection = false;
    }

    private void UpdateDisplay()
    {
        // Maps percent to a fraction capped below 1. For example, hardness 50 gives 0.5, hardness
        // 100 gives 1.0 clamped to 0.98, and a negative value gives 0.
        SoftBrushHardnessOffset = Math.Clamp(SoftBrushHardness / 100.0, 0.0, 0.98);

        if (BtnWhiteMask != null)
        {
            BtnWhiteMask.Opacity = 1.0;
            // Only the red channel is checked: R of 128 or more highlights the white button, and
            // below 128 highlights the black one, so exactly one is marked. The highlight is a
            // dark brush at alpha 179 of 255.
            BtnWhiteMask.Background = SoftBrushColor.R >= 128
                ? new SolidColorBrush(Color.FromArgb(179, 32, 32, 32))
                : Brushes.Transparent;
        }

        if (BtnBlackMask != null)
        {
            BtnBlackMask.Opacity = 1.0;
            BtnBlackMask.Background = SoftBrushColor.R < 128
                ? new SolidColorBrush(Color.FromArgb(179, 32, 32, 32))
                : Brushes.Transparent;
        }

        // The "0" format rounds to a whole number, so a size of 249.6 shows as "Size: 250 px".
        if (SoftBrushSizeValue != null)
        {
            SoftBrushSizeValue.Text = $"Size: {SoftBrushSize:0} px";
        }

        if (SoftBrushHardnessValue != null)
        {
            SoftBrushHardnessValue.Text = $"Hardness: {SoftBrushHardness:0}%";
        }

        if (SoftBrushSpacingValue != null)
        {
            SoftBrushSpacingValue.Text = $"Spacing: {SoftBrushSpacing:0}%";
        }
    }
}
