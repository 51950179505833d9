/*
 * Swaps the whole set of arrow texts between two snapshot arrays by passing one array to
 * RestoreArrowTexts. Both directions ask for a layer preview refresh and a layer list refresh.
 */
namespace NorbeTo.UserControls.Painter.History.Commands;

internal sealed class ReplaceArrowTextsCommand : IPainterHistoryCommand {
	private readonly ArrowTextSnapshot[] _before;
	private readonly ArrowTextSnapshot[] _after;

	public ReplaceArrowTextsCommand(ArrowTextSnapshot[] before, ArrowTextSnapshot[] after, string name = "Arrow texts") {
		_before = before;
		_after = after;
		Name = name;
	}

	public string Name { get; }
	public bool IsEmpty => _before.Length == 0 && _after.Length == 0;
	public bool AffectsActiveDrawingStrokes => false;
	public bool AffectsActiveDrawingPixels => false;
	public bool RequiresLayerPreviewRefresh => true;
	public bool RequiresLayerListRefresh => true;
	/// <summary>
	/// Each snapshot costs a flat 512 bytes, so 3 before and 2 after give 2,560.
	/// </summary>
	public long EstimatedBytes => (_before.Length + _after.Length) * 512L;

	public void Undo(IPainterHistoryTarget painter) => painter.RestoreArrowTexts(_before);
	public void Redo(IPainterHistoryTarget painter) => painter.RestoreArrowTexts(_after);
}
