using NodeEditor.ViewModels;

namespace NodeEditor.Wpf.Services.NodePosition
{
    /// <summary>
    /// Places a new node in a free spot of the graph.
    /// </summary>
    public interface INodePositionService
    {
        Task ApplyInitialPositionAsync(NodeViewModel node,
            NodeEditor.Wpf.Enums.NodePosition position,
            IReadOnlyCollection<NodeViewModel> existingNodes,
            Guid? nearNodeId = null);
    }
}
