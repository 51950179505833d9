/*
 * A layer whose content is a single ImageItem, fixed when the layer is constructed.
 */
namespace NorbeTo.UserControls.Painter;

internal sealed class PainterImageLayer : PainterLayer
{
    public PainterImageLayer(string id, string name, ImageItem item) : base(id, name)
    {
        Item = item;
    }

    public ImageItem Item { get; }
}
