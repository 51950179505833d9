/*
 * Declares layout operations on group nodes, with nodes chosen by id from the given collection.
 * The fit and arrange methods take a callback with a bool for refreshing connection visuals, so
 * redrawing stays with the caller.
 */
using NodeEditor.ViewModels;

namespace NodeEditor.Wpf.Services.Layout;

/// <summary>
/// Layout of group nodes and of the nodes they hold.
/// </summary>
public interface INodeGroupLayoutService
{
    /// <summary>
    /// Asynchronous, and its default padding is 80, against 24 when arranging nodes inside a group.
    /// </summary>
    Task FitGroupToNodesAsync(IReadOnlyCollection<NodeViewModel> nodes, IEnumerable<Guid> nodesIdToGroup, Guid nodeGroupId, Action<bool> refreshConnectionsVisuals, double padding = 80);

    IReadOnlyList<NodeViewModel> GetTouchingNodes(IReadOnlyCollection<NodeViewModel> nodes, Guid nodeId, double tolerance = 0);

    /// <summary>
    /// Returns a list directly while taking an animation length (350 ms by default); a null columns
    /// leaves the column count to the implementation.
    /// </summary>
    IReadOnlyList<NodeViewModel> ArrangeNodesInsideGroupAnimated(
        IReadOnlyCollection<NodeViewModel> nodes,
        IEnumerable<Guid> nodesIdToGroup,
        Guid nodeGroupId,
        Action<bool> refreshConnectionsVisuals,
        double padding = 24,
        double horizontalGap = 24,
        double verticalGap = 24,
        int? columns = null,
        int animationMilliseconds = 350);
}
