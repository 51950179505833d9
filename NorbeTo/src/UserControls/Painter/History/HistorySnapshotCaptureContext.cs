/*
 * Bundles the callbacks and ink stroke collection that history snapshot capture draws on: layer
 * pixels, drawing-layer, image, arrow-text and adjustment snapshots, cloned masks and the saved
 * flag.
 */
using NorbeTo.UserControls.Painter.Adjustments;
using NorbeTo.UserControls.Painter.History.Commands;
using System;
using System.Collections.Generic;
using System.Windows.Ink;

namespace NorbeTo.UserControls.Painter.History;

/// <summary>
/// Each Func runs only when invoked, so it returns state as of that call, while InkStrokes is a
/// reference to one collection object rather than a copy.
/// </summary>
internal sealed record HistorySnapshotCaptureContext(
    Action SyncActiveDrawingLayerFromSurfaceIfNeeded,
    Func<PainterDrawingLayer> ActiveDrawingLayer,
    StrokeCollection InkStrokes,
    Func<PainterLayerPixels> CaptureLayerPixels,
    Func<DrawingLayerSnapshot[]> CaptureDrawingLayerSnapshots,
    Func<ImageSnapshot[]> CaptureImageSnapshots,
    Func<ArrowTextSnapshot[]> CaptureArrowTextSnapshots,
    Func<PainterAdjustmentLayerSnapshot[]> CaptureAdjustmentLayerSnapshots,
    Func<Dictionary<string, PainterLayerMask>> CloneLayerMasks,
    Func<Dictionary<string, PainterShapeMask>> CloneShapeMasks,
    Func<bool> IsSaved
);
