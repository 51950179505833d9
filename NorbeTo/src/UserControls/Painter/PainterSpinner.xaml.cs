/*
 * Exposes the stroke brush and thickness of a spinner graphic as dependency properties, so they
 * can be set or bound from XAML.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NorbeTo.UserControls.Painter;
/// <summary>
/// PainterSpinner.xaml の相互作用ロジック
/// </summary>
public partial class PainterSpinner : UserControl
{
    /// <summary>
    /// Defaults to opaque cyan, RGB 0, 255, 255, when no brush is set.
    /// </summary>
    public static readonly DependencyProperty StrokeProperty =
        DependencyProperty.Register(nameof(Stroke), typeof(Brush), typeof(PainterSpinner), new PropertyMetadata(new SolidColorBrush(Color.FromRgb(0, 255, 255))));

    public Brush Stroke
    {
        get => (Brush)GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }

    /// <summary>
    /// Defaults to 1.6 device-independent units.
    /// </summary>
    public static readonly DependencyProperty StrokeThicknessProperty =
        DependencyProperty.Register(nameof(StrokeThickness), typeof(double), typeof(PainterSpinner), new PropertyMetadata(1.6));

    public double StrokeThickness
    {
        get => (double)GetValue(StrokeThicknessProperty);
        set => SetValue(StrokeThicknessProperty, value);
    }

    public PainterSpinner()
    {
        InitializeComponent();
    }
}
