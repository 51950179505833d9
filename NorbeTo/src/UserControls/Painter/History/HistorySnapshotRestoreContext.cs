/*
 * Bundles, as one immutable record of delegates, the callbacks a history snapshot restore needs:
 * cancelling ink preview, pending arrow text and image selection, replacing strokes, pixels,
 * layers, images, arrow texts, adjustment layers and masks, and refreshing the instruction and
 * layer previews.
 */
using System.Windows.Ink;
using NorbeTo.UserControls.Painter.Adjustments;
using NorbeTo.UserControls.Painter.History.Commands;

namespace NorbeTo.UserControls.Painter.History;

/// <summary>
/// Only RestoreDrawingLayers takes an extra int beside its snapshots, and the record gives that int
/// no meaning of its own.
/// </summary>
internal sealed record HistorySnapshotRestoreContext(
    Action CancelInkPreviewDrawing,
    Action CancelPendingArrowText,
    Action ClearSelectedImage,
    Action<StrokeCollection> RestoreInkStrokes,
    Action<PainterLayerPixels> RestoreLayerPixels,
    Action<IReadOnlyList<DrawingLayerSnapshot>, int> RestoreDrawingLayers,
    Action<IReadOnlyList<ImageSnapshot>> RestoreImages,
    Action<IReadOnlyList<ArrowTextSnapshot>> RestoreArrowTexts,
    Action<IReadOnlyList<PainterAdjustmentLayerSnapshot>> RestoreAdjustmentLayers,
    Action<Dictionary<string, PainterLayerMask>> RestoreLayerMasks,
    Action<IReadOnlyList<DrawingLayerSnapshot>> RestoreLayerStates,
    Action<Dictionary<string, PainterShapeMask>> RestoreShapeMasks,
    Action UpdateInstruction,
    Action ScheduleLayerPreviewsRefresh);
