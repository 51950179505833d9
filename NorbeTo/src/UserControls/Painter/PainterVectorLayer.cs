/*
 * Adds a collection of arrow text items to a layer.
 */
using System.Collections.ObjectModel;

namespace NorbeTo.UserControls.Painter;

internal sealed class PainterVectorLayer(string id, string name) : PainterLayer(id, name)
{
    public ObservableCollection<ArrowTextItem> ArrowTexts { get; } = [];
}
