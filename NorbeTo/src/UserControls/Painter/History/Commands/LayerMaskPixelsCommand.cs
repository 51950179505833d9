/*
 * Records pixel rectangles written into one named layer mask and replays them. Undo writes each
 * Before buffer in reverse order, and redo writes each After buffer in order. Both then refresh
 * the mask preview, drop the cached render for that key and reapply the layer masks.
 */
namespace NorbeTo.UserControls.Painter.History.Commands;

internal sealed class LayerMaskPixelsCommand : IPainterHistoryCommand {
	private readonly string _maskKey;
	private readonly BitmapPixelChange[] _changes;

	public LayerMaskPixelsCommand(string maskKey, IReadOnlyList<BitmapPixelChange> changes, string name) {
		_maskKey = maskKey;
		// Changes with an empty rectangle are dropped here, so IsEmpty and the byte estimate count
		// only writes that touch pixels.
		_changes = changes.Where(change => !change.Rect.IsEmpty).ToArray();
		Name = name;
	}

	public string Name { get; }
	public bool IsEmpty => _changes.Length == 0;
	public bool AffectsActiveDrawingStrokes => false;
	public bool AffectsActiveDrawingPixels => false;
	public bool RequiresLayerPreviewRefresh => false;
	public bool RequiresLayerListRefresh => false;
	public long EstimatedBytes => _changes.Sum(change => (long)change.Before.Length + (long)change.After.Length);

	public void Undo(IPainterHistoryTarget painter) {
		// If no mask is registered under the key, the command does nothing, not even the refresh
		// steps.
		if (!painter.LayerMasks.TryGetValue(_maskKey, out PainterLayerMask? mask))
			return;

		for (int i = _changes.Length - 1; i >= 0; i--)
			mask.WritePixels(_changes[i].Rect, _changes[i].Before, false);

		mask.RefreshPreview();
		painter.InvalidateLayerMaskRenderCache(_maskKey);
		painter.ApplyLayerMasks();
	}

	public void Redo(IPainterHistoryTarget painter) {
		if (!painter.LayerMasks.TryGetValue(_maskKey, out PainterLayerMask? mask))
			return;

		foreach (BitmapPixelChange change in _changes)
			mask.WritePixels(change.Rect, change.After, false);

		mask.RefreshPreview();
		painter.InvalidateLayerMaskRenderCache(_maskKey);
		painter.ApplyLayerMasks();
	}
}
