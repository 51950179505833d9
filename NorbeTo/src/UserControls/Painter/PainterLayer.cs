/*
 * Base for painter layers: a fixed Id, a renamable Name, visibility that starts on, and an
 * optional mask.
 */
namespace NorbeTo.UserControls.Painter;

internal abstract class PainterLayer
{
    protected PainterLayer(string id, string name)
    {
        Id = id;
        Name = name;
        IsVisible = true;
    }

    public string Id { get; }

    public string Name { get; set; }

    public bool IsVisible { get; set; }

    public PainterLayerMask? Mask { get; set; }
}
