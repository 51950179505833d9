/*
 * Wraps a compiled pixel shader loaded from an application resource as a WPF effect and exposes
 * its inputs as dependency properties. Five brush properties are bound to shader sampler slots 0
 * through 4, and sixteen Point4D properties are bound to float4 constant registers 0 through 15.
 * Each property's change callback copies the new value to the GPU. The constructor pushes every
 * current value once, so the shader starts from a complete set of registers. All constants default
 * to (0, 0, 0, 0) until a caller assigns them.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;

namespace NorbeTo.UserControls.Painter.Adjustments;

internal sealed class PainterAdjustmentStackEffect : ShaderEffect
{
    /// <summary>
    /// Static and shared, so the bytecode is loaded once and every effect instance reuses the same
    /// PixelShader object. HardwareOnly means this effect never falls back to software rendering of
    /// the shader.
    /// </summary>
    private static readonly PixelShader Shader = new PixelShader
    {
        ShaderRenderMode = ShaderRenderMode.HardwareOnly,
        UriSource = new Uri(
            "pack://application:,,,/NorbeTo;component/UserControls/Painter/Adjustments/Shaders/AdjustmentStack.ps",
            UriKind.Absolute),
    };

    /// <summary>
    /// Each instance carries its own property values even though the shader object is shared.
    /// </summary>
    public PainterAdjustmentStackEffect()
    {
        PixelShader = Shader;

        // The sampler and constant callbacks run only when a value changes. Without these calls,
        // registers whose properties stay at their defaults would never be sent to the shader. The
        // calls are independent of each other, so their order does not matter, but every
        // registered property needs one here.
        UpdateShaderValue(InputProperty);
        UpdateShaderValue(Mask1Property);
        UpdateShaderValue(Mask2Property);
        UpdateShaderValue(Mask3Property);
        UpdateShaderValue(Mask4Property);
        // The constants begin here. Each call sends the Point4D default of all zeros to its
        // register until a caller sets a real value.
        UpdateShaderValue(StageKindsProperty);
        UpdateShaderValue(HueCosinesProperty);
        UpdateShaderValue(HueSinesProperty);
        UpdateShaderValue(SaturationScalesProperty);
        UpdateShaderValue(BrightnessOffsetsProperty);
        UpdateShaderValue(ContrastScalesProperty);
        UpdateShaderValue(ShadowsCyanRedProperty);
        UpdateShaderValue(ShadowsMagentaGreenProperty);
        UpdateShaderValue(ShadowsYellowBlueProperty);
        UpdateShaderValue(MidtonesCyanRedProperty);
        UpdateShaderValue(MidtonesMagentaGreenProperty);
        UpdateShaderValue(MidtonesYellowBlueProperty);
        UpdateShaderValue(HighlightsCyanRedProperty);
        UpdateShaderValue(HighlightsMagentaGreenProperty);
        UpdateShaderValue(HighlightsYellowBlueProperty);
        UpdateShaderValue(PreserveLuminosityProperty);
    }

    /// <summary>
    /// Sampler slot 0 supplies the pixels that the shader adjusts. The four mask brushes use slots
    /// 1 to 4.
    /// </summary>
    public Brush? Input
    {
        get => (Brush?)GetValue(InputProperty);
        set => SetValue(InputProperty, value);
    }

    /// <summary>
    /// Mask1 to Mask4 are separate textures that the shader samples alongside Input. A null brush
    /// simply leaves that slot unset on this property.
    /// </summary>
    public Brush? Mask1
    {
        get => (Brush?)GetValue(Mask1Property);
        set => SetValue(Mask1Property, value);
    }

    public Brush? Mask2
    {
        get => (Brush?)GetValue(Mask2Property);
        set => SetValue(Mask2Property, value);
    }

    public Brush? Mask3
    {
        get => (Brush?)GetValue(Mask3Property);
        set => SetValue(Mask3Property, value);
    }

    public Brush? Mask4
    {
        get => (Brush?)GetValue(Mask4Property);
        set => SetValue(Mask4Property, value);
    }

    /// <summary>
    /// Each Point4D fills one float4 register, so the shader reads X, Y, Z and W as its four
    /// components. The doubles are narrowed to float on upload.
    /// </summary>
    public Point4D StageKinds
    {
        get => (Point4D)GetValue(StageKindsProperty);
        set => SetValue(StageKindsProperty, value);
    }

    public Point4D HueCosines
    {
        get => (Point4D)GetValue(HueCosinesProperty);
        set => SetValue(HueCosinesProperty, value);
    }

    public Point4D HueSines
    {
        get => (Point4D)GetValue(HueSinesProperty);
        set => SetValue(HueSinesProperty, value);
    }

    public Point4D SaturationScales
    {
        get => (Point4D)GetValue(SaturationScalesProperty);
        set => SetValue(SaturationScalesProperty, value);
    }

    public Point4D BrightnessOffsets
    {
        get => (Point4D)GetValue(BrightnessOffsetsProperty);
        set => SetValue(BrightnessOffsetsProperty, value);
    }

    public Point4D ContrastScales
    {
        get => (Point4D)GetValue(ContrastScalesProperty);
        set => SetValue(ContrastScalesProperty, value);
    }

    public Point4D ShadowsCyanRed
    {
        get => (Point4D)GetValue(ShadowsCyanRedProperty);
        set => SetValue(ShadowsCyanRedProperty, value);
    }

    public Point4D ShadowsMagentaGreen
    {
        get => (Point4D)GetValue(ShadowsMagentaGreenProperty);
        set => SetValue(ShadowsMagentaGreenProperty, value);
    }

    public Point4D ShadowsYellowBlue
    {
        get => (Point4D)GetValue(ShadowsYellowBlueProperty);
        set => SetValue(ShadowsYellowBlueProperty, value);
    }

    public Point4D MidtonesCyanRed
    {
        get => (Point4D)GetValue(MidtonesCyanRedProperty);
        set => SetValue(MidtonesCyanRedProperty, value);
    }

    public Point4D MidtonesMagentaGreen
    {
        get => (Point4D)GetValue(MidtonesMagentaGreenProperty);
        set => SetValue(MidtonesMagentaGreenProperty, value);
    }

    public Point4D MidtonesYellowBlue
    {
        get => (Point4D)GetValue(MidtonesYellowBlueProperty);
        set => SetValue(MidtonesYellowBlueProperty, value);
    }

    public Point4D HighlightsCyanRed
    {
        get => (Point4D)GetValue(HighlightsCyanRedProperty);
        set => SetValue(HighlightsCyanRedProperty, value);
    }

    public Point4D HighlightsMagentaGreen
    {
        get => (Point4D)GetValue(HighlightsMagentaGreenProperty);
        set => SetValue(HighlightsMagentaGreenProperty, value);
    }

    public Point4D HighlightsYellowBlue
    {
        get => (Point4D)GetValue(HighlightsYellowBlueProperty);
        set => SetValue(HighlightsYellowBlueProperty, value);
    }

    public Point4D PreserveLuminosity
    {
        get => (Point4D)GetValue(PreserveLuminosityProperty);
        set => SetValue(PreserveLuminosityProperty, value);
    }

    /// <summary>
    /// The final argument is the shader's sampler register index, so it must match the sampler the
    /// compiled shader declares. Swapping two indices would silently feed one texture where the
    /// other is expected.
    /// </summary>
    public static readonly DependencyProperty InputProperty = RegisterPixelShaderSamplerProperty(
        nameof(Input),
        typeof(PainterAdjustmentStackEffect),
        0);

    public static readonly DependencyProperty Mask1Property = RegisterPixelShaderSamplerProperty(
        nameof(Mask1),
        typeof(PainterAdjustmentStackEffect),
        1);

    public static readonly DependencyProperty Mask2Property = RegisterPixelShaderSamplerProperty(
        nameof(Mask2),
        typeof(PainterAdjustmentStackEffect),
        2);

    public static readonly DependencyProperty Mask3Property = RegisterPixelShaderSamplerProperty(
        nameof(Mask3),
        typeof(PainterAdjustmentStackEffect),
        3);

    public static readonly DependencyProperty Mask4Property = RegisterPixelShaderSamplerProperty(
        nameof(Mask4),
        typeof(PainterAdjustmentStackEffect),
        4);

    /// <summary>
    /// The second argument is the constant register index. For example, assigning HueCosines = (1,
    /// 0.5, 0, 0) triggers the callback bound to register 1, so the shader sees c1 = (1.0, 0.5,
    /// 0.0, 0.0). Each index from 0 to 15 appears exactly once, and it must agree with the register
    /// layout baked into the compiled shader.
    /// </summary>
    public static readonly DependencyProperty StageKindsProperty = RegisterConstant(nameof(StageKinds), 0);
    public static readonly DependencyProperty HueCosinesProperty = RegisterConstant(nameof(HueCosines), 1);
    public static readonly DependencyProperty HueSinesProperty = RegisterConstant(nameof(HueSines), 2);
    public static readonly DependencyProperty SaturationScalesProperty = RegisterConstant(nameof(SaturationScales), 3);
    public static readonly DependencyProperty BrightnessOffsetsProperty = RegisterConstant(nameof(BrightnessOffsets), 4);
    public static readonly DependencyProperty ContrastScalesProperty = RegisterConstant(nameof(ContrastScales), 5);
    public static readonly DependencyProperty ShadowsCyanRedProperty = RegisterConstant(nameof(ShadowsCyanRed), 6);
    public static readonly DependencyProperty ShadowsMagentaGreenProperty = RegisterConstant(nameof(ShadowsMagentaGreen), 7);
    public static readonly DependencyProperty ShadowsYellowBlueProperty = RegisterConstant(nameof(ShadowsYellowBlue), 8);
    public static readonly DependencyProperty MidtonesCyanRedProperty = RegisterConstant(nameof(MidtonesCyanRed), 9);
    public static readonly DependencyProperty MidtonesMagentaGreenProperty = RegisterConstant(nameof(MidtonesMagentaGreen), 10);
    public static readonly DependencyProperty MidtonesYellowBlueProperty = RegisterConstant(nameof(MidtonesYellowBlue), 11);
    public static readonly DependencyProperty HighlightsCyanRedProperty = RegisterConstant(nameof(HighlightsCyanRed), 12);
    public static readonly DependencyProperty HighlightsMagentaGreenProperty = RegisterConstant(nameof(HighlightsMagentaGreen), 13);
    public static readonly DependencyProperty HighlightsYellowBlueProperty = RegisterConstant(nameof(HighlightsYellowBlue), 14);
    /// <summary>
    /// PreserveLuminosity is also a full float4, not a bool. Any per-component flag meaning is
    /// decided inside the shader from these numbers.
    /// </summary>
    public static readonly DependencyProperty PreserveLuminosityProperty = RegisterConstant(nameof(PreserveLuminosity), 15);

    /// <summary>
    /// Shared helper for the sixteen constants. It registers a Point4D property owned by this
    /// effect and attaches the framework's PixelShaderConstantCallback for the given register. All
    /// constant properties therefore get the same zero default and the same upload-on-change
    /// behaviour.
    /// </summary>
    private static DependencyProperty RegisterConstant(string name, int register)
    {
        // UIPropertyMetadata carries both the default value and the callback. Any other property
        // type would need a type that PixelShaderConstantCallback can convert to a shader
        // register.
        return DependencyProperty.Register(
            name,
            typeof(Point4D),
            typeof(PainterAdjustmentStackEffect),
            new UIPropertyMetadata(
                new Point4D(),
                PixelShaderConstantCallback(register)));
    }
}
