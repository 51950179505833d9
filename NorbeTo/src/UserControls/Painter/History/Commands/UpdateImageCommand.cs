/*
 * Restores one image item to its snapshot from before or after an edit and requests a layer
 * preview refresh. Every such step is costed at a flat 256 bytes.
 */
namespace NorbeTo.UserControls.Painter.History.Commands;

internal sealed class UpdateImageCommand : IPainterHistoryCommand {
	private readonly ImageItem _image;
	private readonly ImageSnapshot _before;
	private readonly ImageSnapshot _after;

	public UpdateImageCommand(ImageItem image, ImageSnapshot before, ImageSnapshot after, string name) {
		_image = image;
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
	public long EstimatedBytes => 256;

	/// <summary>
	/// The with copy sets Item to the held image, so the restore applies to that item.
	/// </summary>
	public void Undo(IPainterHistoryTarget painter) => painter.RestoreImage(_before with { Item = _image });
	public void Redo(IPainterHistoryTarget painter) => painter.RestoreImage(_after with { Item = _image });
}
