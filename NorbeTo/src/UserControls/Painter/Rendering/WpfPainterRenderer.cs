/*
 * Implements IPainterRenderer with a Render method that returns null for every document.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace NorbeTo.UserControls.Painter.Rendering;

internal sealed class WpfPainterRenderer : IPainterRenderer
{
    public BitmapSource? Render(PainterDocument document)
    {
        return null;
    }
}
