/*
 * Applies a compiled pixel shader that adjusts the hue and saturation of its input, with four
 * further brush inputs sampled alongside it. The brush properties map to shader sampler registers
 * 0 to 4 and the three Point4D properties to constant registers 0 to 2, so each register number
 * must match the shader's declarations. Changing any property pushes the new value to the shader
 * through its registered callback.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;

namespace NorbeTo.UserControls.Painter.Adjustments;

internal sealed class PainterHueSaturationEffect : ShaderEffect
{
    /// <summary>
    /// A single PixelShader, loaded from the assembly resource at a relative pack URI, is shared by
    /// every instance of the effect.
    /// </summary>
    private static readonly PixelShader Shader = new()
    {
        UriSource = new System.Uri("/NorbeTo;component/UserControls/Painter/Adjustments/Shaders/HueSaturation.ps", System.UriKind.Relative)
    };

    public static readonly DependencyProperty InputProperty = RegisterPixelShaderSamplerProperty("Input", typeof(PainterHueSaturationEffect), 0);
    public static readonly DependencyProperty Mask1Property = RegisterPixelShaderSamplerProperty("Mask1", typeof(PainterHueSaturationEffect), 1);
    public static readonly DependencyProperty Mask2Property = RegisterPixelShaderSamplerProperty("Mask2", typeof(PainterHueSaturationEffect), 2);
    public static readonly DependencyProperty Mask3Property = RegisterPixelShaderSamplerProperty("Mask3", typeof(PainterHueSaturationEffect), 3);
    public static readonly DependencyProperty Mask4Property = RegisterPixelShaderSamplerProperty("Mask4", typeof(PainterHueSaturationEffect), 4);
    /// <summary>
    /// Each Point4D fills one four-component float constant. The defaults are all ones for cosines
    /// and scales and all zeros for sines, i.e. cosine 1 and sine 0 of a zero angle with unit
    /// scale.
    /// </summary>
    public static readonly DependencyProperty HueCosinesProperty = DependencyProperty.Register("HueCosines", typeof(Point4D), typeof(PainterHueSaturationEffect), new UIPropertyMetadata(new Point4D(1, 1, 1, 1), PixelShaderConstantCallback(0)));
    public static readonly DependencyProperty HueSinesProperty = DependencyProperty.Register("HueSines", typeof(Point4D), typeof(PainterHueSaturationEffect), new UIPropertyMetadata(new Point4D(0, 0, 0, 0), PixelShaderConstantCallback(1)));
    public static readonly DependencyProperty SaturationScalesProperty = DependencyProperty.Register("SaturationScales", typeof(Point4D), typeof(PainterHueSaturationEffect), new UIPropertyMetadata(new Point4D(1, 1, 1, 1), PixelShaderConstantCallback(2)));

    public PainterHueSaturationEffect()
    {
        PixelShader = Shader;

        // The callbacks run only when a value changes, so the constructor pushes every current
        // value, defaults included, to its register. Without one of these calls, the shader would
        // not receive that property's default until the property is first assigned.
        UpdateShaderValue(InputProperty);
        UpdateShaderValue(Mask1Property);
        UpdateShaderValue(Mask2Property);
        UpdateShaderValue(Mask3Property);
        UpdateShaderValue(Mask4Property);
        UpdateShaderValue(HueCosinesProperty);
        UpdateShaderValue(HueSinesProperty);
        UpdateShaderValue(SaturationScalesProperty);
    }

    public Brush Input
    {
        get => (Brush)GetValue(InputProperty);
        set => SetValue(InputProperty, value);
    }

    public Brush Mask1
    {
        get => (Brush)GetValue(Mask1Property);
        set => SetValue(Mask1Property, value);
    }

    public Brush Mask2
    {
        get => (Brush)GetValue(Mask2Property);
        set => SetValue(Mask2Property, value);
    }

    public Brush Mask3
    {
        get => (Brush)GetValue(Mask3Property);
        set => SetValue(Mask3Property, value);
    }

    public Brush Mask4
    {
        get => (Brush)GetValue(Mask4Property);
        set => SetValue(Mask4Property, value);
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
}
