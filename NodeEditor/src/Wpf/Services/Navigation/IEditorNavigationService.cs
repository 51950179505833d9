using NodeEditor.ViewModels;

namespace NodeEditor.Wpf.Services.Navigation;

/// <summary>
/// Finds the node to jump to from the selected one.
/// </summary>
public interface IEditorNavigationService
{
    NodeViewModel? FindRelativeNode(IReadOnlyCollection<NodeViewModel> nodes, int direction);
    NodeViewModel? FindTargetSharingSameSource(IReadOnlyCollection<NodeViewModel> nodes, IReadOnlyCollection<NodeEditor.Models.Connection> connections, int direction);
}
