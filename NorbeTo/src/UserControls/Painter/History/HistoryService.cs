/*
 * Keeps a bounded undo/redo history of painter commands and the snapshot, restore and reset
 * operations around it. Commit pushes new commands, and Undo and Redo move commands between the
 * two stacks through Apply, which calls the command against a target. IsApplyingHistory is raised
 * while commands run or snapshots are restored, and Commit ignores anything that arrives while it
 * is set. The static helpers take their actions from context records rather than holding
 * references to the painter.
 */
using System.Diagnostics;
using NorbeTo.UserControls.Painter.Adjustments;
using NorbeTo.UserControls.Painter.History.Commands;
using System.Linq;
using System.Windows;
using System.Windows.Ink;

namespace NorbeTo.UserControls.Painter.History;

/// <summary>
/// Owns the two stacks. The top of each stack is the most recent entry, which is what Trim relies
/// on when it enumerates.
/// </summary>
internal sealed class HistoryService
{
    /// <summary>
    /// Cap on undo entries; Trim drops the oldest beyond this.
    /// </summary>
    private const int HistoryLimit = 100;

    private readonly Stack<IPainterHistoryCommand> _undoHistory = [];
    private readonly Stack<IPainterHistoryCommand> _redoHistory = [];

    /// <summary>
    /// Guard flag: while true, Commit discards commands, so edits made by undo, redo, restore or
    /// reset are not recorded as new history.
    /// </summary>
    public bool IsApplyingHistory { get; set; }

    public bool CanUndo => _undoHistory.Count > 0;

    public bool CanRedo => _redoHistory.Count > 0;

    public void Clear()
    {
        _undoHistory.Clear();
        _redoHistory.Clear();
    }

    public void Commit(IPainterHistoryCommand command, Action<IPainterHistoryCommand> onCommitted)
    {
        // Null, empty or history-driven commands are dropped without touching either stack or
        // calling onCommitted.
        if (IsApplyingHistory || command is null || command.IsEmpty)
        {
            return;
        }

        long startTimestamp = Stopwatch.GetTimestamp();

        _undoHistory.Push(command);
        Trim(_undoHistory);
        // A new edit starts a new branch, so any redo entries no longer apply. onCommitted runs
        // afterwards and sees CanUndo true and CanRedo false.
        _redoHistory.Clear();
        onCommitted(command);

        PainterDebug.Write($"[Painter][History] Command name={command.Name} ms={TicksToMilliseconds(Stopwatch.GetTimestamp() - startTimestamp):0.###} undo={_undoHistory.Count} redo={_redoHistory.Count} bytes={command.EstimatedBytes}");
    }

    public void Undo(IPainterHistoryTarget target, Action<IPainterHistoryCommand, bool> onApplied)
    {
        if (_undoHistory.Count == 0)
        {
            return;
        }

        // The command moves to the redo stack only after Apply returns.
        var command = _undoHistory.Pop();
        Apply(command, target, undo: true, onApplied);
        _redoHistory.Push(command);
    }

    public void Redo(IPainterHistoryTarget target, Action<IPainterHistoryCommand, bool> onApplied)
    {
        if (_redoHistory.Count == 0)
        {
            return;
        }

        var command = _redoHistory.Pop();
        Apply(command, target, undo: false, onApplied);
        _undoHistory.Push(command);
        // Redo can grow the undo stack, so it is trimmed here too.
        Trim(_undoHistory);
    }

    /// <summary>
    /// MarkDrawingDirty and ScheduleActiveDrawingSave run for every command; the other steps depend
    /// on the flags. The layer-list flag is only passed on when a preview refresh is required.
    /// </summary>
    public static void ApplyCommandSideEffects(IPainterHistoryCommand command, HistoryCommandSideEffectContext context, bool updateInstruction)
    {
        if (updateInstruction)
        {
            context.UpdateInstruction();
        }

        if (command.AffectsActiveDrawingStrokes)
        {
            context.MarkActiveDrawingLayerStrokesDirty();
        }

        if (command.AffectsActiveDrawingPixels)
        {
            context.MarkActiveDrawingLayerPixelsDirty();
        }

        context.MarkDrawingDirty();

        if (command.RequiresLayerPreviewRefresh)
        {
            context.ScheduleLayerPreviewsRefresh(command.RequiresLayerListRefresh);
        }

        context.ScheduleActiveDrawingSave();
    }

    public static PainterSnapshot CaptureSnapshot(HistorySnapshotCaptureContext context)
    {
        // Syncing first means the active layer's strokes and pixels reflect what is currently on
        // the surface.
        context.SyncActiveDrawingLayerFromSurfaceIfNeeded();
        var activeDrawingLayer = context.ActiveDrawingLayer();
        // With an active drawing layer, strokes and pixels come from that layer. Otherwise they
        // come from the ink canvas and the captured layer pixels.
        var strokes = activeDrawingLayer is not null
            ? PainterHistoryHelpers.CloneStrokes(activeDrawingLayer.Strokes)
            : PainterHistoryHelpers.CloneStrokes(context.InkStrokes);
        var pixels = activeDrawingLayer is not null ? activeDrawingLayer.Pixels : context.CaptureLayerPixels();

        return new PainterSnapshot(
            strokes,
            pixels,
            context.CaptureDrawingLayerSnapshots(),
            activeDrawingLayer?.Id ?? 0,
            context.CaptureImageSnapshots(),
            context.CaptureArrowTextSnapshots(),
            context.CaptureAdjustmentLayerSnapshots(),
            context.CloneLayerMasks(),
            context.CloneShapeMasks(),
            context.IsSaved());
    }

    public void RestoreSnapshot(PainterSnapshot snapshot, HistorySnapshotRestoreContext context)
    {
        // Restores run under the guard so the many state changes they trigger do not commit
        // commands.
        IsApplyingHistory = true;

        try
        {
            context.CancelInkPreviewDrawing();
            context.CancelPendingArrowText();
            context.ClearSelectedImage();
            context.RestoreInkStrokes(snapshot.Strokes);
            context.RestoreLayerPixels(snapshot.Pixels);
            context.RestoreDrawingLayers(snapshot.DrawingLayers, snapshot.ActiveDrawingLayerId);
            context.RestoreImages(snapshot.Images);
            context.RestoreArrowTexts(snapshot.ArrowTexts);
            context.RestoreAdjustmentLayers(snapshot.AdjustmentLayers);
            context.RestoreLayerMasks(snapshot.LayerMasks);
            // Layer states are applied from the same drawing-layer snapshots after layers and
            // masks have been restored.
            context.RestoreLayerStates(snapshot.DrawingLayers);
            context.RestoreShapeMasks(snapshot.ShapeMasks);
        }
        finally
        {
            IsApplyingHistory = false;
        }

        // Runs after the flag is cleared, outside the guarded block.
        context.UpdateInstruction();
        context.ScheduleLayerPreviewsRefresh();
    }

    public void ResetDrawingSurface(HistoryResetDrawingSurfaceContext context)
    {
        IsApplyingHistory = true;

        try
        {
            context.CancelInkPreviewDrawing();
            context.CancelPendingArrowText();
            context.ClearSelectedImage();
            context.ClearInkStrokes();
            context.ClearLayerPixelsWithoutHistory();
            context.ResetDrawingLayers();
            context.ResetLayerMasks();
            context.UpdateLayerMaskEditingState();
            context.ClearImages();
            context.ClearArrowTexts();
            context.ResetAdjustmentLayers();
            // Both stacks are emptied, so nothing can be undone past a reset.
            Clear();
        }
        finally
        {
            IsApplyingHistory = false;
        }

        context.UpdateInstruction();
        context.ScheduleLayerPreviewsRefresh();
    }

    private void Apply(IPainterHistoryCommand command, IPainterHistoryTarget target, bool undo, Action<IPainterHistoryCommand, bool> onApplied)
    {
        long startTimestamp = Stopwatch.GetTimestamp();
        IsApplyingHistory = true;

        try
        {
            if (undo)
            {
                command.Undo(target);
            }
            else
            {
                command.Redo(target);
            }
        }
        finally
        {
            IsApplyingHistory = false;
        }

        // onApplied runs with the flag already cleared; the bool tells it whether this was an
        // undo.
        onApplied(command, undo);
        PainterDebug.Write($"[Painter][History] {(undo ? "Undo" : "Redo")} name={command.Name} ms={TicksToMilliseconds(Stopwatch.GetTimestamp() - startTimestamp):0.###}");
    }

    private static void Trim(Stack<IPainterHistoryCommand> history)
    {
        if (history.Count <= HistoryLimit)
        {
            return;
        }

        // Stack enumeration starts at the top, so Take keeps the newest HistoryLimit commands.
        // With 101 entries, the oldest one is dropped.
        var commands = history.Take(HistoryLimit).ToArray();
        history.Clear();

        // Pushing in reverse puts the newest command back on top, preserving the original order.
        for (int i = commands.Length - 1; i >= 0; i--)
        {
            history.Push(commands[i]);
        }
    }

    /// <summary>
    /// Converts Stopwatch ticks to milliseconds. At a frequency of 10,000,000, 25,000 ticks give
    /// 2.5 ms.
    /// </summary>
    private static double TicksToMilliseconds(long ticks)
        => ticks * 1000.0 / Stopwatch.Frequency;
}

/// <summary>
/// Actions passed to ApplyCommandSideEffects, so the history code can update painter state without
/// referencing it directly.
/// </summary>
internal sealed record HistoryCommandSideEffectContext(
    Action UpdateInstruction,
    Action MarkActiveDrawingLayerStrokesDirty,
    Action MarkActiveDrawingLayerPixelsDirty,
    Action MarkDrawingDirty,
    Action<bool> ScheduleLayerPreviewsRefresh,
    Action ScheduleActiveDrawingSave);
