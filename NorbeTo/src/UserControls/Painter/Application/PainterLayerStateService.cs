/*
 * Converts drawing layers to and from history snapshots and re-registers their layer masks with
 * the session. Capture and restore each copy the selection, shape mask and strokes, so a snapshot
 * and a live layer do not share them. Restore also rebuilds a consistent status, error message and
 * animation.
 */
using NorbeTo.UserControls.Painter.History.Commands;
using System.Collections.Generic;

namespace NorbeTo.UserControls.Painter.Application;

internal static class PainterLayerStateService
{
    /// <summary>
    /// A null Animation or Status is stored as its default value. Pixels is passed on without a
    /// clone call here; the copy happens on restore.
    /// </summary>
    public static DrawingLayerSnapshot CaptureDrawingLayerSnapshot(PainterDrawingLayer layer, bool hasLayerMask)
    {
        return new DrawingLayerSnapshot(
            layer.Id,
            layer.LayerId,
            layer.Name,
            layer.IsVisible,
            layer.ContentKind,
            layer.Animation ?? default,
            layer.Status ?? default,
            layer.GenerationError,
            layer.AiGenerationSelection?.Copy(),
            layer.AiGenerationShapeMask?.Clone(),
            hasLayerMask,
            PainterHistoryHelpers.CloneStrokes(layer.Strokes),
            layer.Pixels);
    }

    public static PainterDrawingLayer RestoreDrawingLayer(DrawingLayerSnapshot snapshot)
    {
        var status = snapshot.Status;
        // An Error status with a blank message gets a fallback text, so a restored failed layer
        // always has an error to show.
        var generationError = status == PainterLayerStatus.Error
            ? string.IsNullOrWhiteSpace(snapshot.GenerationError) ? "Generation was interrupted" : snapshot.GenerationError
            : snapshot.GenerationError;
        var restored = new PainterDrawingLayer(snapshot.Id, snapshot.Name, snapshot.LayerId)
        {
            IsVisible = snapshot.IsVisible,
            ContentKind = snapshot.ContentKind,
            Animation = status == PainterLayerStatus.Processing ? snapshot.Animation : PainterLayerAnimation.None,
            Status = status,
            GenerationError = generationError,
            AiGenerationSelection = snapshot.AiGenerationSelection?.Copy(),
            AiGenerationShapeMask = snapshot.AiGenerationShapeMask?.Clone(),
            Strokes = PainterHistoryHelpers.CloneStrokes(snapshot.Strokes),
            Pixels = SoftBrushEngine.CloneLayerPixels(snapshot.Pixels)
        };

        return restored;
    }

    public static void RestoreLayerMaskSlots(PainterSession session, IReadOnlyList<DrawingLayerSnapshot> snapshots)
    {
        foreach (var snapshot in snapshots)
        {
            if (snapshot.HasLayerMask)
            {
                // Only adds keys of the form "drawing:{Id}". Existing entries for snapshots
                // without a mask are left as they are.
                session.LayersWithMask.Add($"drawing:{snapshot.Id}");
            }
        }
    }
}
