/*
 * Undoes and redoes pixel writes to the drawing layer through the painter. Before buffers are
 * written in reverse order, so overlapping rectangles end up holding the oldest content. After
 * buffers are written in forward order.
 */
namespace NorbeTo.UserControls.Painter.History.Commands;

internal sealed class LayerPixelsCommand : IPainterHistoryCommand {
	private readonly BitmapPixelChange[] _changes;

	public LayerPixelsCommand(IReadOnlyList<BitmapPixelChange> changes, string name) {
		_changes = changes.Where(change => !change.Rect.IsEmpty).ToArray();
		Name = name;
	}

	public string Name { get; }
	public bool IsEmpty => _changes.Length == 0;
	public bool AffectsActiveDrawingStrokes => false;
	public bool AffectsActiveDrawingPixels => true;
	public bool RequiresLayerPreviewRefresh => false;
	public bool RequiresLayerListRefresh => false;
	public long EstimatedBytes => _changes.Sum(change => (long)change.Before.Length + (long)change.After.Length);

	public void Undo(IPainterHistoryTarget painter) {
		for (int i = _changes.Length - 1; i >= 0; i--)
			painter.WriteLayerPixels(_changes[i].Rect, _changes[i].Before);

		// Runs after all the writes so the painter's record of whether the layer holds any pixels
		// matches the restored content.
		painter.RefreshLayerPixelsHasPixels();
	}

	public void Redo(IPainterHistoryTarget painter) {
		foreach (BitmapPixelChange change in _changes)
			painter.WriteLayerPixels(change.Rect, change.After);

		painter.RefreshLayerPixelsHasPixels();
	}
}
