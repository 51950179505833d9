/*
 * Holds the active drawing's ink strokes as they were before and after an edit, each passed
 * through PainterHistoryHelpers.CloneStrokes at construction. Undo and redo hand one collection or
 * the other to RestoreInkStrokes.
 */
using System.Windows.Ink;

namespace NorbeTo.UserControls.Painter.History.Commands;

internal sealed class ReplaceInkStrokesCommand : IPainterHistoryCommand {
	private readonly StrokeCollection _before;
	private readonly StrokeCollection _after;

	public ReplaceInkStrokesCommand(StrokeCollection before, StrokeCollection after, string name = "Ink") {
		_before = PainterHistoryHelpers.CloneStrokes(before);
		_after = PainterHistoryHelpers.CloneStrokes(after);
		Name = name;
	}

	public string Name { get; }
	/// <summary>
	/// Emptiness comes from the helper's stroke comparison, so an edit that leaves the strokes
	/// equal reports empty.
	/// </summary>
	public bool IsEmpty => PainterHistoryHelpers.StrokesEqual(_before, _after);
	public bool AffectsActiveDrawingStrokes => true;
	public bool AffectsActiveDrawingPixels => false;
	public bool RequiresLayerPreviewRefresh => false;
	public bool RequiresLayerListRefresh => false;
	public long EstimatedBytes => PainterHistoryHelpers.EstimateStrokeBytes(_before) + PainterHistoryHelpers.EstimateStrokeBytes(_after);

	public void Undo(IPainterHistoryTarget painter) => painter.RestoreInkStrokes(_before);
	public void Redo(IPainterHistoryTarget painter) => painter.RestoreInkStrokes(_after);
}
