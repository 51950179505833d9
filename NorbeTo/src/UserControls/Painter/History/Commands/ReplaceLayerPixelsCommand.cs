/*
 * Holds a layer's pixel state before and after a change; undo and redo pass one to
 * RestoreLayerPixels, and the command marks the active drawing pixels as affected.
 */
namespace NorbeTo.UserControls.Painter.History.Commands;

// 檔案用途：繪製刷筆與 layer pixel canvas 修改的增量 undo/redo command。

internal sealed class ReplaceLayerPixelsCommand : IPainterHistoryCommand
{
    /// <summary>
    /// Either side may be null and is passed to RestoreLayerPixels as is.
    /// </summary>
    private readonly PainterLayerPixels? _before;
    private readonly PainterLayerPixels? _after;

    public ReplaceLayerPixelsCommand(PainterLayerPixels? before, PainterLayerPixels? after)
    {
        _before = before;
        _after = after;
    }

    public string Name => "Layer pixels";

    /// <summary>
    /// Empty only when both sides are null; one null side still counts.
    /// </summary>
    public bool IsEmpty => _before is null && _after is null;

    public bool AffectsActiveDrawingStrokes => false;

    public bool AffectsActiveDrawingPixels => true;

    public bool RequiresLayerPreviewRefresh => false;

    public bool RequiresLayerListRefresh => false;

    public long EstimatedBytes =>
        PainterHistoryHelpers.EstimatePainterLayerPixelsBytes(_before)
        + PainterHistoryHelpers.EstimatePainterLayerPixelsBytes(_after);

    public void Undo(IPainterHistoryTarget painter) => painter.RestoreLayerPixels(_before);

    public void Redo(IPainterHistoryTarget painter) => painter.RestoreLayerPixels(_after);
}
