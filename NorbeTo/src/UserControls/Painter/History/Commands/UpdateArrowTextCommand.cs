/*
 * Restores one arrow-text item to its state before or after an edit.
 */
namespace NorbeTo.UserControls.Painter.History.Commands;

internal sealed class UpdateArrowTextCommand : IPainterHistoryCommand {
	private readonly ArrowTextItem _item;
	private readonly ArrowTextSnapshot _before;
	private readonly ArrowTextSnapshot _after;

	public UpdateArrowTextCommand(ArrowTextItem item, ArrowTextSnapshot before, ArrowTextSnapshot after, string name) {
		_item = item;
		_before = before;
		_after = after;
		Name = name;
	}

	public string Name { get; }
	public bool IsEmpty => _before.SemanticallyEquals(_after);
	public bool AffectsActiveDrawingStrokes => false;
	public bool AffectsActiveDrawingPixels => false;
	public bool RequiresLayerPreviewRefresh => true;
	public bool RequiresLayerListRefresh => false;
	/// <summary>
	/// A flat 512 bytes plus one per character of both texts, so texts of 10 and 14 characters give
	/// 536.
	/// </summary>
	public long EstimatedBytes => 512 + _before.Text.Length + _after.Text.Length;

	/// <summary>
	/// Item is replaced through a with copy, so the restore targets the held item whatever the
	/// snapshot carried.
	/// </summary>
	public void Undo(IPainterHistoryTarget painter) => painter.RestoreArrowText(_before with { Item = _item });
	public void Redo(IPainterHistoryTarget painter) => painter.RestoreArrowText(_after with { Item = _item });
}
