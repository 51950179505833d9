/*
 * Holds the state an overlay view binds to while a screen recording is set up: frame mode, outline
 * thickness, frame and countdown rectangles, glow size and countdown text. Changing CountdownText
 * also raises a change notification for CountdownGlyph, so the view re-reads a vector outline of
 * the current text.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using System.Windows;
using System.Windows.Media;

namespace NorbeTo.ViewModels.ScreenRecorder;

public partial class ScreenRecordingOverlayViewModel : ObservableObject
{
    private static readonly Typeface CountdownTypeface = new(
        new FontFamily("Segoe UI"),
        FontStyles.Normal,
        FontWeights.SemiBold,
        FontStretches.Normal);

    [ObservableProperty]
    private ScreenRecordingFrameMode _frameMode;

    [ObservableProperty]
    private Thickness _outlineThickness = new(3);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CountdownGlyph))]
    private string _countdownText = string.Empty;

    [ObservableProperty]
    private bool _isCountingDown;

    [ObservableProperty]
    private Rect _frameBounds;

    [ObservableProperty]
    private Rect _countdownBounds;

    [ObservableProperty]
    private Size _glowSize = new(16, 16);

    /// <summary>
    /// Nothing is cached, so each read builds a new geometry from the current CountdownText.
    /// </summary>
    public Geometry CountdownGlyph => BuildCountdownGlyph();

    private Geometry BuildCountdownGlyph()
    {
        if (string.IsNullOrEmpty(CountdownText))
        {
            return Geometry.Empty;
        }

        var formatted = new FormattedText(
            CountdownText,
            System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            CountdownTypeface,
            emSize: 88,
            foreground: Brushes.White,
            pixelsPerDip: 1);

        // BuildGeometry lays the glyphs out from the text origin, so the ink bounds usually start
        // to the right of and below (0,0).
        var geometry = formatted.BuildGeometry(new Point(0, 0));
        // Shifting by the negative bounds puts the ink's top-left corner at (0,0); bounds starting
        // at (6,20) are moved by (-6,-20).
        geometry.Transform = new TranslateTransform(-geometry.Bounds.Left, -geometry.Bounds.Top);
        // A frozen geometry can no longer be changed and can be read from any thread.
        geometry.Freeze();
        return geometry;
    }
}
