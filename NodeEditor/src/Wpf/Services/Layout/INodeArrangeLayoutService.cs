/*
 * Declares two layouts of the whole graph over the given nodes and connections. Each can start
 * from an optional root node id, places nodes from startX and startY with the given gaps, and
 * returns a list of NodeViewModel.
 */
using NodeEditor.Models;
using NodeEditor.ViewModels;

namespace NodeEditor.Wpf.Services.Layout
{
    /// <summary>
    /// Automatic layouts of the whole graph.
    /// </summary>
    public interface INodeArrangeLayoutService
    {
        /// <summary>
        /// Differs from ArrangeConnectedGrid in its extra groupGap parameter and its smaller
        /// default verticalGap (24 against 40).
        /// </summary>
        IReadOnlyList<NodeViewModel> ArrangeFlatSlots(
            IReadOnlyCollection<NodeViewModel> nodes,
            IReadOnlyCollection<Connection> connections,
            Guid? rootNodeId = null,
            double startX = 50,
            double startY = 50,
            double horizontalGap = 120,
            double verticalGap = 24,
            double groupGap = 40);

        IReadOnlyList<NodeViewModel> ArrangeConnectedGrid(
            IReadOnlyCollection<NodeViewModel> nodes,
            IReadOnlyCollection<Connection> connections,
            Guid? rootNodeId = null,
            double startX = 50,
            double startY = 50,
            double horizontalGap = 120,
            double verticalGap = 40);
    }
}
