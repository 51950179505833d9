/*
 * The surface that history commands write back into on undo and redo. It exposes mutable
 * layer-mask and shape-mask dictionaries keyed by string. It also restores ink strokes, images,
 * arrow texts, layer pixels, masks and layer order, each in single or list form where offered.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Ink;

namespace NorbeTo.UserControls.Painter.History.Commands;

internal interface IPainterHistoryTarget
{
    Dictionary<string, PainterLayerMask> LayerMasks { get; }

    Dictionary<string, PainterShapeMask> ShapeMasks { get; }

    void RestoreInkStrokes(StrokeCollection strokes);

    void RestoreImage(ImageSnapshot snapshot);

    void RestoreImages(IReadOnlyList<ImageSnapshot> snapshots);

    void RestoreArrowText(ArrowTextSnapshot snapshot);

    void RestoreArrowTexts(IReadOnlyList<ArrowTextSnapshot> snapshots);

    /// <summary>
    /// The byte array fills the region given by the Int32Rect within the active layer's pixels.
    /// </summary>
    void WriteLayerPixels(Int32Rect rect, byte[] pixels);

    void RefreshLayerPixelsHasPixels();

    void ApplyLayerMasks();

    void InvalidateLayerMaskRenderCache(string maskKey);

    void RestoreLayerPixels(PainterLayerPixels snapshot);

    void RestoreLayerMasks(Dictionary<string, PainterLayerMask> masks);

    void RestoreShapeMask(string maskKey, PainterShapeMask shapeMask);

    void RestoreLayerOrder(LayerOrderSnapshot snapshot);
}
