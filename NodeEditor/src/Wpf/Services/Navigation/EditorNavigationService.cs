/*
 * Picks the node that keyboard navigation should move to next. It starts from the selected node,
 * or from the first node in the collection when none is selected. One method steps left or right
 * by horizontal center and wraps to the far edge when nothing lies further that way. The other
 * steps through the nodes fed by the same start port in top-to-bottom order, cycling at both ends.
 * Both return null when there is nowhere to move.
 */
using NodeEditor.ViewModels;

namespace NodeEditor.Wpf.Services.Navigation;

public sealed class EditorNavigationService : IEditorNavigationService
{
    public NodeViewModel? FindRelativeNode(
        IReadOnlyCollection<NodeViewModel> nodes,
        int direction)
    {
        if (nodes.Count == 0)
        {
            return null;
        }

        // If several nodes are selected, the first in enumeration order is the reference point.
        var current = nodes.FirstOrDefault(node => node.IsSelected) ?? nodes.First();
        // Candidates are compared by Id, so a collection holding only the current node yields
        // null.
        var candidates = nodes
            .Where(node => node.Id != current.Id)
            .ToList();
        if (candidates.Count == 0)
        {
            return null;
        }

        // Centers make wide and narrow nodes compare fairly: X 100 with Width 100 gives center X
        // 150.
        var currentCenterX = current.X + (current.Width / 2.0);
        var currentCenterY = current.Y + (current.Height / 2.0);

        // Any direction of zero or below moves backward (left).
        if (direction > 0)
        {
            // This takes the nearest center strictly to the right, with ties broken by vertical
            // distance. For example, from center 150, centers 200 and 300 give the node at 200.
            var forwardNode = candidates
                .Select(node => new
                {
                    Node = node,
                    DeltaX = (node.X + (node.Width / 2.0)) - currentCenterX,
                    DeltaY = Math.Abs((node.Y + (node.Height / 2.0)) - currentCenterY)
                })
                .Where(candidate => candidate.DeltaX > 0)
                .OrderBy(candidate => candidate.DeltaX)
                .ThenBy(candidate => candidate.DeltaY)
                .Select(candidate => candidate.Node)
                .FirstOrDefault();

            // When nothing lies to the right, this wraps to the smallest left edge. The pool also
            // holds nodes whose center equals the current one.
            return forwardNode ?? candidates
                .OrderBy(node => node.X)
                .ThenBy(node => Math.Abs((node.Y + (node.Height / 2.0)) - currentCenterY))
                .FirstOrDefault();
        }

        // This mirrors the forward search: the nearest center strictly to the left, by absolute
        // distance.
        var previousNode = candidates
            .Select(node => new
            {
                Node = node,
                DeltaX = (node.X + (node.Width / 2.0)) - currentCenterX,
                DeltaY = Math.Abs((node.Y + (node.Height / 2.0)) - currentCenterY)
            })
            .Where(candidate => candidate.DeltaX < 0)
            .OrderBy(candidate => Math.Abs(candidate.DeltaX))
            .ThenBy(candidate => candidate.DeltaY)
            .Select(candidate => candidate.Node)
            .FirstOrDefault();

        // When nothing lies to the left, this wraps to the largest left edge.
        return previousNode ?? candidates
            .OrderByDescending(node => node.X)
            .ThenBy(node => Math.Abs((node.Y + (node.Height / 2.0)) - currentCenterY))
            .FirstOrDefault();
    }

    public NodeViewModel? FindTargetSharingSameSource(
        IReadOnlyCollection<NodeViewModel> nodes,
        IReadOnlyCollection<NodeEditor.Models.Connection> connections,
        int direction)
    {
        if (nodes.Count == 0)
        {
            return null;
        }

        var current = nodes.FirstOrDefault(node => node.IsSelected) ?? nodes.First();
        var selectedConnection = connections.FirstOrDefault(connection => connection.IsSelected);
        Guid? startPortId;

        // A selected connection ending at the current node fixes the port to follow. When nothing
        // is selected, the null-conditional yields null, which never equals the Id.
        if (selectedConnection?.EndNodeId == current.Id)
        {
            startPortId = selectedConnection.StartPortId;
        }
        else
        {
            // Otherwise this uses an incoming connection's start port. It prefers the port with
            // the most connections across all connections, then the lowest Guid.
            startPortId = connections
                .Where(connection => connection.EndNodeId == current.Id)
                .GroupBy(connection => connection.StartPortId)
                .OrderByDescending(group => connections.Count(connection => connection.StartPortId == group.Key))
                .ThenBy(group => group.Key)
                .Select(group => (Guid?)group.Key)
                .FirstOrDefault();
        }

        // This is reached when no connection ends at the current node.
        if (startPortId == null)
        {
            return null;
        }

        // The set holds every node fed from that port, with duplicate end nodes collapsed.
        var siblingIds = connections
            .Where(connection => connection.StartPortId == startPortId.Value)
            .Select(connection => connection.EndNodeId)
            .ToHashSet();

        // Reading order is top to bottom, then left to right for equal Y.
        var orderedSiblings = nodes
            .Where(node => siblingIds.Contains(node.Id))
            .OrderBy(node => node.Y)
            .ThenBy(node => node.X)
            .ToList();

        if (orderedSiblings.Count == 0)
        {
            return null;
        }

        var currentIndex = orderedSiblings.FindIndex(node => node.Id == current.Id);
        if (currentIndex < 0)
        {
            var currentCenterY = current.Y + (current.Height / 2.0);
            currentIndex = orderedSiblings
                .Select((node, index) => new
                {
                    Index = index,
                    Distance = Math.Abs((node.Y + (node.Height / 2.0)) - currentCenterY)
                })
                .OrderBy(candidate => candidate.Distance)
                .First()
                .Index;
        }

        // Adding Count keeps the operand non-negative, since C# % keeps the sign. With 3 siblings,
        // index 0 stepping back gives (0 - 1 + 3) % 3 = 2, which is the last sibling.
        var nextIndex = (currentIndex + (direction > 0 ? 1 : -1) + orderedSiblings.Count)
            % orderedSiblings.Count;
        return orderedSiblings[nextIndex];
    }
}
