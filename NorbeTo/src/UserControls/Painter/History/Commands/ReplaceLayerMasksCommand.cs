/*
 * Stores string-keyed layer masks before and after an edit; undo and redo pass the matching
 * dictionary to RestoreLayerMasks without requesting a layer list or preview refresh.
 */
namespace NorbeTo.UserControls.Painter.History.Commands;

// 檔案用途：圖層 mask 修改的增量 undo/redo command。

internal sealed class ReplaceLayerMasksCommand : IPainterHistoryCommand
{
    private readonly Dictionary<string, PainterLayerMask> _before;
    private readonly Dictionary<string, PainterLayerMask> _after;

    public ReplaceLayerMasksCommand(Dictionary<string, PainterLayerMask> before, Dictionary<string, PainterLayerMask> after)
    {
        _before = before;
        _after = after;
    }

    public string Name => "Layer masks";

    /// <summary>
    /// Empty only when both dictionaries are empty; matching non-empty contents still count.
    /// </summary>
    public bool IsEmpty => _before.Count == 0 && _after.Count == 0;

    public bool AffectsActiveDrawingStrokes => false;

    public bool AffectsActiveDrawingPixels => false;

    public bool RequiresLayerPreviewRefresh => false;

    public bool RequiresLayerListRefresh => false;

    /// <summary>
    /// A flat 1024 bytes per mask, so 2 + 2 masks estimate 4096.
    /// </summary>
    public long EstimatedBytes => (_before.Count + _after.Count) * 1024L;

    public void Undo(IPainterHistoryTarget painter) => painter.RestoreLayerMasks(_before);

    public void Redo(IPainterHistoryTarget painter) => painter.RestoreLayerMasks(_after);
}
