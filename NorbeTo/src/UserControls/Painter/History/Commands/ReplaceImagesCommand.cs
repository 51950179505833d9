/*
 * Swaps the whole image set between two snapshot arrays by handing one array to RestoreImages.
 * Both directions flag a layer preview refresh and a layer list refresh.
 */
namespace NorbeTo.UserControls.Painter.History.Commands;

internal sealed class ReplaceImagesCommand : IPainterHistoryCommand {
	private readonly ImageSnapshot[] _before;
	private readonly ImageSnapshot[] _after;

	public ReplaceImagesCommand(ImageSnapshot[] before, ImageSnapshot[] after, string name = "images") {
		_before = before;
		_after = after;
		Name = name;
	}

	public string Name { get; }
	/// <summary>
	/// Empty only when both arrays are empty; two equal non-empty arrays still count as a step.
	/// </summary>
	public bool IsEmpty => _before.Length == 0 && _after.Length == 0;
	public bool AffectsActiveDrawingStrokes => false;
	public bool AffectsActiveDrawingPixels => false;
	public bool RequiresLayerPreviewRefresh => true;
	public bool RequiresLayerListRefresh => true;
	public long EstimatedBytes => (_before.Length + _after.Length) * 256L;

	public void Undo(IPainterHistoryTarget painter) => painter.RestoreImages(_before);
	public void Redo(IPainterHistoryTarget painter) => painter.RestoreImages(_after);
}
