/*
 * Records a layer reorder as before and after snapshots; undo and redo hand one of them to
 * RestoreLayerOrder, and both layer views are flagged for refresh.
 */
namespace NorbeTo.UserControls.Painter.History.Commands;

internal sealed class LayerOrderCommand : IPainterHistoryCommand
{
    private readonly LayerOrderSnapshot _before;
    private readonly LayerOrderSnapshot _after;

    public LayerOrderCommand(LayerOrderSnapshot before, LayerOrderSnapshot after)
    {
        _before = before;
        _after = after;
    }

    public string Name => "Layer order";

    /// <summary>
    /// Empty only if the identity order and every z-index match; the count check catches keys found
    /// only in the after snapshot.
    /// </summary>
    public bool IsEmpty =>
        _before.LayerIdentities.SequenceEqual(_after.LayerIdentities)
        && _before.ZIndexes.Count == _after.ZIndexes.Count
        && _before.ZIndexes.All(pair =>
            _after.ZIndexes.TryGetValue(pair.Key, out var zIndex)
            && zIndex == pair.Value);

    public bool AffectsActiveDrawingStrokes => false;

    public bool AffectsActiveDrawingPixels => false;

    public bool RequiresLayerPreviewRefresh => true;

    public bool RequiresLayerListRefresh => true;

    /// <summary>
    /// E.g. 5 + 5 z-index entries estimate 320 bytes.
    /// </summary>
    public long EstimatedBytes => (_before.ZIndexes.Count + _after.ZIndexes.Count) * 32L;

    public void Undo(IPainterHistoryTarget painter) => painter.RestoreLayerOrder(_before);

    public void Redo(IPainterHistoryTarget painter) => painter.RestoreLayerOrder(_after);
}
