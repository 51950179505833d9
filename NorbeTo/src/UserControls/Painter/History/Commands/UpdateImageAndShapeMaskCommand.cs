/*
 * Undoes and redoes an edit that changes an image and its shape mask together. Each direction
 * restores the image snapshot, then the shape mask under the key. It then clears that key's cached
 * mask render and reapplies the layer masks.
 */
namespace NorbeTo.UserControls.Painter.History.Commands;

internal sealed class UpdateImageAndShapeMaskCommand : IPainterHistoryCommand {
	private readonly ImageItem _image;
	private readonly ImageSnapshot _beforeImage;
	private readonly ImageSnapshot _afterImage;
	private readonly string _maskKey;
	private readonly PainterShapeMask _beforeMask;
	private readonly PainterShapeMask _afterMask;

	public UpdateImageAndShapeMaskCommand(
		ImageItem image,
		ImageSnapshot beforeImage,
		ImageSnapshot afterImage,
		string maskKey,
		PainterShapeMask beforeMask,
		PainterShapeMask afterMask,
		string name) {
		_image = image;
		_beforeImage = beforeImage;
		_afterImage = afterImage;
		_maskKey = maskKey;
		_beforeMask = beforeMask.Clone();
		_afterMask = afterMask.Clone();
		Name = name;
	}

	public string Name { get; }
	/// <summary>
	/// Feather and margin are compared within 0.001 rather than exactly. The step is empty only
	/// when the image, both values and the path geometry all match.
	/// </summary>
	public bool IsEmpty =>
		_beforeImage.SemanticallyEquals(_afterImage) &&
		Math.Abs(_beforeMask.Feather - _afterMask.Feather) < 0.001 &&
		Math.Abs(_beforeMask.Margin - _afterMask.Margin) < 0.001 &&
		_beforeMask.GeometryEquals(_afterMask);
	public bool AffectsActiveDrawingStrokes => false;
	public bool AffectsActiveDrawingPixels => false;
	public bool RequiresLayerPreviewRefresh => true;
	public bool RequiresLayerListRefresh => false;
	/// <summary>
	/// A flat 512 bytes plus 64 per path anchor across both masks, so 4 and 6 anchors give 512 +
	/// 640 = 1,152.
	/// </summary>
	public long EstimatedBytes => 512 + (_beforeMask.Paths.Sum(path => path.Anchors.Count) + _afterMask.Paths.Sum(path => path.Anchors.Count)) * 64L;

	public void Undo(IPainterHistoryTarget painter) => Restore(painter, _beforeImage, _beforeMask);
	public void Redo(IPainterHistoryTarget painter) => Restore(painter, _afterImage, _afterMask);

	private void Restore(IPainterHistoryTarget painter, ImageSnapshot imageSnapshot, PainterShapeMask shapeMask) {
		painter.RestoreImage(imageSnapshot with { Item = _image });
		painter.RestoreShapeMask(_maskKey, shapeMask);
		painter.InvalidateLayerMaskRenderCache(_maskKey);
		painter.ApplyLayerMasks();
	}
}
