/*
 * Connects the standard undo and redo routed commands to the history workflow, and offers one
 * commit helper per kind of edit. Each helper wraps caller-supplied before and after snapshots in
 * a matching command object and hands it to CommitHistoryCommand. Around that commit, each helper
 * runs whatever view refresh that edit needs. Ink commits refresh generation state and the
 * drawing-layer preview afterwards. Arrow-text and mask commits invalidate their cached previews
 * before committing.
 */
using System;
using System.Windows;
using System.Windows.Ink;
using NorbeTo.UserControls.Painter.History.Commands;

namespace NorbeTo.UserControls.Painter;

public partial class PainterView
{
    /// <summary>
    /// Availability comes straight from the workflow, so WPF enables or disables Undo bindings each
    /// time it requeries the command.
    /// </summary>
    private void OnCanUndo(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
    {
        e.CanExecute = _historyWorkflow.CanUndo;
        // Marking the event handled stops the routed event here, so no ancestor's binding for the
        // same command overrides this answer.
        e.Handled = true;
    }

    private void OnUndoExecuted(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
    {
        Undo();
        e.Handled = true;
    }

    private void OnCanRedo(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
    {
        e.CanExecute = _historyWorkflow.CanRedo;
        e.Handled = true;
    }

    private void OnRedoExecuted(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
    {
        Redo();
        e.Handled = true;
    }

    /// <summary>
    /// The order matters: the command is committed first, and only then are drawing generation
    /// state and the deferred active-layer preview refresh updated from the new strokes.
    /// </summary>
    private void CommitInkChanged(StrokeCollection before, StrokeCollection after, string name = "Ink")
    {
        CommitHistoryCommand(new ReplaceInkStrokesCommand(before, after, name));
        UpdateDrawingGenerationState();
        ScheduleActiveDrawingLayerPreviewRefresh();
    }

    /// <summary>
    /// Records one image's before and after snapshots as a single undo step, with no extra view
    /// refresh here.
    /// </summary>
    private void CommitImageChanged(ImageItem image, ImageSnapshot before, ImageSnapshot after, string name = "image")
    {
        CommitHistoryCommand(new UpdateImageCommand(image, before, after, name));
    }

    /// <summary>
    /// Records a whole set of image snapshots as a single step, so one undo restores all of them
    /// together.
    /// </summary>
    private void CommitImagesReplaced(ImageSnapshot[] before, ImageSnapshot[] after, string name = "images")
    {
        CommitHistoryCommand(new ReplaceImagesCommand(before, after, name));
    }

    /// <summary>
    /// The annotation layer preview is invalidated before the commit, so a preview built during the
    /// commit cannot reuse stale arrow-text content.
    /// </summary>
    private void CommitArrowTextChanged(ArrowTextItem item, ArrowTextSnapshot before, ArrowTextSnapshot after, string name = "Arrow text")
    {
        InvalidateAnnotationLayerPreview();
        CommitHistoryCommand(new UpdateArrowTextCommand(item, before, after, name));
        UpdateDrawingGenerationState();
    }

    private void CommitArrowTextsReplaced(ArrowTextSnapshot[] before, ArrowTextSnapshot[] after, string name = "Arrow texts")
    {
        InvalidateAnnotationLayerPreview();
        CommitHistoryCommand(new ReplaceArrowTextsCommand(before, after, name));
        UpdateDrawingGenerationState();
    }

    /// <summary>
    /// Each BitmapPixelChange in the list becomes part of one undoable step, so a whole soft-brush
    /// stroke undoes at once.
    /// </summary>
    private void CommitLayerPixels(System.Collections.Generic.IReadOnlyList<BitmapPixelChange> changes, string name = "Soft brush")
    {
        CommitHistoryCommand(new LayerPixelsCommand(changes, name));
    }

    private void CommitLayerMaskPixels(string maskKey, System.Collections.Generic.IReadOnlyList<BitmapPixelChange> changes, string name = "Layer mask")
    {
        // Diagnostic trace of the active drawing layer, mask layer and mask state at commit time,
        // with "null" printed for each one that is missing.
        PainterDebug.Write($"[Painter][LayerMask][CommitPixels][Begin] key={maskKey} changes={changes.Count} activeDrawing={(_session.ActiveDrawingLayer is { } drawingLayer ? $"drawing:{drawingLayer.Id}" : "null")} activeMaskLayer={(_session.ActiveMaskLayer is null ? "null" : GetLayerIdentity(_session.ActiveMaskLayer))} activeMask={(_session.ActiveMask is { } activeMask ? $"{activeMask.Width}x{activeMask.Height} fullyVisible={activeMask.IsFullyVisible} version={activeMask.Version}" : "null")}");
        // The cached render for this mask key is dropped before the command is recorded, so the
        // next render rebuilds from the changed mask pixels.
        InvalidateLayerMaskRenderCache(maskKey);
        CommitHistoryCommand(new LayerMaskPixelsCommand(maskKey, changes, name));
        PainterDebug.Write($"[Painter][LayerMask][CommitPixels][End] key={maskKey} undoCommitted changes={changes.Count}");
    }

    private void CommitShapeMaskSettings(string maskKey, PainterShapeMask before, PainterShapeMask after)
    {
        InvalidateLayerMaskRenderCache(maskKey);
        CommitHistoryCommand(new UpdateShapeMaskSettingsCommand(maskKey, before, after));
        // Feather and margin are logged with the "0.##" format, so 2.5 prints as "2.5" and 3.0
        // prints as "3".
        PainterDebug.Write($"[Painter][ShapeMask][CommitSettings] key={maskKey} beforeFeather={before.Feather:0.##} beforeMargin={before.Margin:0.##} afterFeather={after.Feather:0.##} afterMargin={after.Margin:0.##}");
    }
}
