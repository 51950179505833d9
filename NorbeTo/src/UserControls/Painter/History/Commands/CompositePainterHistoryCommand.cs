/*
 * Bundles several history commands into one undo step. Its flags are combined with any-of and its
 * sizes are summed. Children are replayed in list order on redo and in reverse order on undo, so
 * later steps are undone before the earlier ones they built on.
 */
namespace NorbeTo.UserControls.Painter.History.Commands;

internal sealed class CompositePainterHistoryCommand : IPainterHistoryCommand {
	private readonly IReadOnlyList<IPainterHistoryCommand> _commands;

	public CompositePainterHistoryCommand(string name, IReadOnlyList<IPainterHistoryCommand> commands) {
		_commands = commands;
		Name = name;
	}

	public string Name { get; }
	/// <summary>
	/// True when there are no children or when every child is empty, so the composite reports
	/// itself as a no-op like any single empty step.
	/// </summary>
	public bool IsEmpty => _commands.Count == 0 || _commands.All(command => command.IsEmpty);
	public bool AffectsActiveDrawingStrokes => _commands.Any(command => command.AffectsActiveDrawingStrokes);
	public bool AffectsActiveDrawingPixels => _commands.Any(command => command.AffectsActiveDrawingPixels);
	public bool RequiresLayerPreviewRefresh => _commands.Any(command => command.RequiresLayerPreviewRefresh);
	public bool RequiresLayerListRefresh => _commands.Any(command => command.RequiresLayerListRefresh);
	public long EstimatedBytes => _commands.Sum(command => command.EstimatedBytes);

	public void Undo(IPainterHistoryTarget painter) {
		for (int i = _commands.Count - 1; i >= 0; i--)
			_commands[i].Undo(painter);
	}

	public void Redo(IPainterHistoryTarget painter) {
		foreach (IPainterHistoryCommand command in _commands)
			command.Redo(painter);
	}
}
