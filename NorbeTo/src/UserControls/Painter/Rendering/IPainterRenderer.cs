/*
 * Turns a whole PainterDocument into one BitmapSource image.
 */
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media.Imaging;
using NorbeTo.UserControls.Painter.Adjustments;

namespace NorbeTo.UserControls.Painter.Rendering;

internal interface IPainterRenderer
{
    BitmapSource Render(PainterDocument document);
}
