/*
 * Records a shape mask before and after an edit under its key, storing clones of both. Undo and
 * redo restore one clone, drop that key's cached mask render, then reapply layer masks.
 */
namespace NorbeTo.UserControls.Painter.History.Commands;

// 檔案用途：圖片選取光罩參數與 anchor 變更的增量 undo/redo command。

internal sealed class UpdateShapeMaskSettingsCommand : IPainterHistoryCommand
{
    private readonly string _maskKey;
    private readonly PainterShapeMask _before;
    private readonly PainterShapeMask _after;

    public UpdateShapeMaskSettingsCommand(string maskKey, PainterShapeMask before, PainterShapeMask after)
    {
        _maskKey = maskKey;
        _before = before.Clone();
        _after = after.Clone();
    }

    /// <summary>
    /// The name says settings when the geometry is unchanged, otherwise shape mask.
    /// </summary>
    public string Name => _before.GeometryEquals(_after) ? "Shape mask settings" : "Shape mask";

    /// <summary>
    /// Feather and margin count as equal within 0.001, so 2.0 against 2.0005 with matching geometry
    /// is empty.
    /// </summary>
    public bool IsEmpty =>
        Math.Abs(_before.Feather - _after.Feather) < 0.001
        && Math.Abs(_before.Margin - _after.Margin) < 0.001
        && _before.GeometryEquals(_after);

    public bool AffectsActiveDrawingStrokes => false;

    public bool AffectsActiveDrawingPixels => false;

    public bool RequiresLayerPreviewRefresh => false;

    public bool RequiresLayerListRefresh => false;

    /// <summary>
    /// 256 bytes base plus 64 per anchor, e.g. 3 + 3 anchors give 640.
    /// </summary>
    public long EstimatedBytes =>
        256L + (_before.Paths.Sum(path => path.Anchors.Count) + _after.Paths.Sum(path => path.Anchors.Count)) * 64L;

    public void Undo(IPainterHistoryTarget painter) => Restore(painter, _before);

    public void Redo(IPainterHistoryTarget painter) => Restore(painter, _after);

    private void Restore(IPainterHistoryTarget painter, PainterShapeMask shapeMask)
    {
        painter.RestoreShapeMask(_maskKey, shapeMask);
        painter.InvalidateLayerMaskRenderCache(_maskKey);
        painter.ApplyLayerMasks();
    }
}
