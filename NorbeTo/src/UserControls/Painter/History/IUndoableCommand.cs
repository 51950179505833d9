/*
 * Contract for a self-contained undoable step; implementers that skip EstimatedBytes report zero.
 */
namespace NorbeTo.UserControls.Painter.History;

internal interface IUndoableCommand {
	string Name { get; }
	void Undo();
	void Redo();
	long EstimatedBytes => 0;
}
