/*
 * Holds the editable settings of one adjustment layer (hue/saturation, brightness/contrast or
 * three-band color balance) and raises change notifications for them. Every property setter except
 * StackOrder goes through SetField, which ignores unchanged values and otherwise bumps Version
 * before raising PropertyChanged, so Version counts real edits. CaptureSnapshot copies the state
 * into an immutable record, and Restore rebuilds a layer from one through the same clamping
 * setters. CaptureRenderData copies the adjustment values, IsClipped and Version, but not the
 * name, visibility, id or stack order. IsNeutral tells, per kind, whether the relevant values are
 * all near zero.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace NorbeTo.UserControls.Painter.Adjustments;

internal sealed class PainterAdjustmentLayer : INotifyPropertyChanged
{
    private string _name;
    /// <summary>
    /// IsVisible and PreserveLuminosity start true and the numeric values start at 0, which
    /// IsNeutral treats as no adjustment; Restore only bumps Version for values that differ from
    /// these defaults.
    /// </summary>
    private bool _isVisible = true;
    private bool _isClipped;
    private double _hue;
    private double _saturation;
    private double _brightness;
    private double _contrast;
    private double _shadowsCyanRed;
    private double _shadowsMagentaGreen;
    private double _shadowsYellowBlue;
    private double _midtonesCyanRed;
    private double _midtonesMagentaGreen;
    private double _midtonesYellowBlue;
    private double _highlightsCyanRed;
    private double _highlightsMagentaGreen;
    private double _highlightsYellowBlue;
    private bool _preserveLuminosity = true;

    public PainterAdjustmentLayer(Guid id, string name, PainterAdjustmentKind kind)
    {
        Id = id;
        _name = name;
        Kind = kind;
    }

    public Guid Id { get; }

    public PainterAdjustmentKind Kind { get; }

    /// <summary>
    /// A plain auto-property, so changing the stack order neither bumps Version nor raises
    /// PropertyChanged.
    /// </summary>
    public int StackOrder { get; set; }

    /// <summary>
    /// Starts at 0 and is only incremented in SetField, once per effective change of any notifying
    /// property, Name included.
    /// </summary>
    public int Version { get; private set; }

    public string Name
    {
        get => _name;
        set => SetField(ref _name, value);
    }

    public bool IsVisible
    {
        get => _isVisible;
        set => SetField(ref _isVisible, value);
    }

    public bool IsClipped
    {
        get => _isClipped;
        set => SetField(ref _isClipped, value);
    }

    public double Hue
    {
        get => _hue;
        // The value is clamped before SetField compares it, so setting 250 stores 180, and setting
        // 250 again while already at 180 compares equal and leaves Version unchanged.
        set => SetField(ref _hue, Math.Clamp(value, -180.0, 180.0));
    }

    public double Saturation
    {
        get => _saturation;
        set => SetField(ref _saturation, Math.Clamp(value, -100.0, 100.0));
    }

    public double Brightness
    {
        get => _brightness;
        set => SetField(ref _brightness, Math.Clamp(value, -100.0, 100.0));
    }

    public double Contrast
    {
        get => _contrast;
        set => SetField(ref _contrast, Math.Clamp(value, -100.0, 100.0));
    }

    public double ShadowsCyanRed
    {
        get => _shadowsCyanRed;
        // All nine color balance channels share the -100 to 100 range through ClampBalance.
        set => SetField(ref _shadowsCyanRed, ClampBalance(value));
    }

    public double ShadowsMagentaGreen
    {
        get => _shadowsMagentaGreen;
        set => SetField(ref _shadowsMagentaGreen, ClampBalance(value));
    }

    public double ShadowsYellowBlue
    {
        get => _shadowsYellowBlue;
        set => SetField(ref _shadowsYellowBlue, ClampBalance(value));
    }

    public double MidtonesCyanRed
    {
        get => _midtonesCyanRed;
        set => SetField(ref _midtonesCyanRed, ClampBalance(value));
    }

    public double MidtonesMagentaGreen
    {
        get => _midtonesMagentaGreen;
        set => SetField(ref _midtonesMagentaGreen, ClampBalance(value));
    }

    public double MidtonesYellowBlue
    {
        get => _midtonesYellowBlue;
        set => SetField(ref _midtonesYellowBlue, ClampBalance(value));
    }

    public double HighlightsCyanRed
    {
        get => _highlightsCyanRed;
        set => SetField(ref _highlightsCyanRed, ClampBalance(value));
    }

    public double HighlightsMagentaGreen
    {
        get => _highlightsMagentaGreen;
        set => SetField(ref _highlightsMagentaGreen, ClampBalance(value));
    }

    public double HighlightsYellowBlue
    {
        get => _highlightsYellowBlue;
        set => SetField(ref _highlightsYellowBlue, ClampBalance(value));
    }

    public bool PreserveLuminosity
    {
        get => _preserveLuminosity;
        set => SetField(ref _preserveLuminosity, value);
    }

    public PainterAdjustmentLayerSnapshot CaptureSnapshot()
    {
        return new PainterAdjustmentLayerSnapshot(
            Id,
            Name,
            Kind,
            IsVisible,
            IsClipped,
            Hue,
            Saturation,
            Brightness,
            Contrast,
            ShadowsCyanRed,
            ShadowsMagentaGreen,
            ShadowsYellowBlue,
            MidtonesCyanRed,
            MidtonesMagentaGreen,
            MidtonesYellowBlue,
            HighlightsCyanRed,
            HighlightsMagentaGreen,
            HighlightsYellowBlue,
            PreserveLuminosity,
            StackOrder);
    }

    public PainterAdjustmentRenderData CaptureRenderData()
    {
        // Version travels with the values, but Name is not captured, so renaming a layer yields
        // render data with a higher Version and otherwise identical values.
        return new PainterAdjustmentRenderData(
            Kind,
            Hue,
            Saturation,
            Brightness,
            Contrast,
            ShadowsCyanRed,
            ShadowsMagentaGreen,
            ShadowsYellowBlue,
            MidtonesCyanRed,
            MidtonesMagentaGreen,
            MidtonesYellowBlue,
            HighlightsCyanRed,
            HighlightsMagentaGreen,
            HighlightsYellowBlue,
            PreserveLuminosity,
            IsClipped,
            Version);
    }

    /// <summary>
    /// Values within 0.001 of zero count as neutral, so a Hue of 0.0005 with Saturation 0 is
    /// neutral; PreserveLuminosity is ignored, and any kind not listed is always neutral.
    /// </summary>
    public bool IsNeutral => Kind switch
    {
        PainterAdjustmentKind.HueSaturation => Math.Abs(Hue) < 0.001 && Math.Abs(Saturation) < 0.001,
        PainterAdjustmentKind.BrightnessContrast => Math.Abs(Brightness) < 0.001 && Math.Abs(Contrast) < 0.001,
        PainterAdjustmentKind.ColorBalance => Math.Abs(ShadowsCyanRed) < 0.001 &&
            Math.Abs(ShadowsMagentaGreen) < 0.001 &&
            Math.Abs(ShadowsYellowBlue) < 0.001 &&
            Math.Abs(MidtonesCyanRed) < 0.001 &&
            Math.Abs(MidtonesMagentaGreen) < 0.001 &&
            Math.Abs(MidtonesYellowBlue) < 0.001 &&
            Math.Abs(HighlightsCyanRed) < 0.001 &&
            Math.Abs(HighlightsMagentaGreen) < 0.001 &&
            Math.Abs(HighlightsYellowBlue) < 0.001,
        _ => true
    };

    public static PainterAdjustmentLayer Restore(PainterAdjustmentLayerSnapshot snapshot)
    {
        // The initializer runs each setter after the constructor, so values are clamped again and
        // Version ends at the number of settings that differ from the defaults; a snapshot with
        // Hue 30 and IsVisible false restores with Version 2. Name is passed to the constructor
        // and does not count, and StackOrder never counts.
        return new PainterAdjustmentLayer(snapshot.Id, snapshot.Name, snapshot.Kind)
        {
            IsVisible = snapshot.IsVisible,
            IsClipped = snapshot.IsClipped,
            Hue = snapshot.Hue,
            Saturation = snapshot.Saturation,
            Brightness = snapshot.Brightness,
            Contrast = snapshot.Contrast,
            ShadowsCyanRed = snapshot.ShadowsCyanRed,
            ShadowsMagentaGreen = snapshot.ShadowsMagentaGreen,
            ShadowsYellowBlue = snapshot.ShadowsYellowBlue,
            MidtonesCyanRed = snapshot.MidtonesCyanRed,
            MidtonesMagentaGreen = snapshot.MidtonesMagentaGreen,
            MidtonesYellowBlue = snapshot.MidtonesYellowBlue,
            HighlightsCyanRed = snapshot.HighlightsCyanRed,
            HighlightsMagentaGreen = snapshot.HighlightsMagentaGreen,
            HighlightsYellowBlue = snapshot.HighlightsYellowBlue,
            PreserveLuminosity = snapshot.PreserveLuminosity,
            StackOrder = snapshot.StackOrder,
        };
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so each setter raises PropertyChanged
    /// for itself without naming it.
    /// </summary>
    private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Equal values return early, so no Version bump and no notification happen for no-op
        // assignments.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;

        field = value;
        // Version is incremented before the event is raised, so handlers already read the new
        // Version.
        Version++;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private static double ClampBalance(double value) => Math.Clamp(value, -100.0, 100.0);
}

/// <summary>
/// Immutable copy of a layer's state with record value equality; Version is not part of it, so
/// restored layers recount their own Version.
/// </summary>
internal sealed record PainterAdjustmentLayerSnapshot(
    Guid Id,
    string Name,
    PainterAdjustmentKind Kind,
    bool IsVisible,
    bool IsClipped,
    double Hue,
    double Saturation,
    double Brightness,
    double Contrast,
    double ShadowsCyanRed,
    double ShadowsMagentaGreen,
    double ShadowsYellowBlue,
    double MidtonesCyanRed,
    double MidtonesMagentaGreen,
    double MidtonesYellowBlue,
    double HighlightsCyanRed,
    double HighlightsMagentaGreen,
    double HighlightsYellowBlue,
    bool PreserveLuminosity,
    int StackOrder);
