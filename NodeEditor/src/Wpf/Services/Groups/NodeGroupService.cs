/*
 * Derives group-related state from geometry: each group node's NodeCount becomes the number of
 * non-group nodes that NodeGeometryService.IsNodeInsideGroupNode places inside it, and each
 * non-group node takes a containing group's color or gets a new default brush. Both methods copy
 * the input into a list first and can run in either order.
 */
using System.Linq;
using System.Collections.Generic;
using System.Windows.Media;
using NodeEditor.ViewModels;

namespace NodeEditor.Wpf.Services.Groups;

public sealed class NodeGroupService
{
    private static readonly Color DefaultNodeColor = Color.FromRgb(37, 37, 37);

    public void RefreshNodeCounts(IEnumerable<NodeViewModel> nodes)
    {
        // Materialized once so the input is not re-enumerated for every group.
        List<NodeViewModel> nodeSnapshot = nodes.ToList();
        List<NodeViewModel> contentNodes = nodeSnapshot.Where(node => node is not GroupNodeViewModel)
            .ToList();

        foreach (GroupNodeViewModel groupNode in nodeSnapshot.OfType<GroupNodeViewModel>())
        {
            // Groups are never counted, and a node inside overlapping groups counts toward each of
            // them.
            groupNode.NodeCount = contentNodes.Count(node => NodeGeometryService.IsNodeInsideGroupNode(groupNode, node));
        }
    }

    public void RefreshNodeColors(IEnumerable<NodeViewModel> nodes)
    {
        List<NodeViewModel> nodeSnapshot = nodes.ToList();
        List<GroupNodeViewModel> groupSnapshot = nodeSnapshot.OfType<GroupNodeViewModel>().ToList();

        foreach (NodeViewModel node in nodeSnapshot)
        {
            if (node is GroupNodeViewModel)
            {
                continue;
            }

            // When several groups contain the node, the one latest in input order wins.
            GroupNodeViewModel? parentGroup = groupSnapshot.LastOrDefault(groupNode =>
                NodeGeometryService.IsNodeInsideGroupNode(groupNode, node));

            if (parentGroup == null)
            {
                RestoreNodeColor(node);
            }
            else
            {
                ApplyGroupColor(node, parentGroup);
            }
        }
    }

    private static void ApplyGroupColor(NodeViewModel node, NodeViewModel groupNode)
    {
        node.Color = groupNode.Color;
    }

    private static void RestoreNodeColor(NodeViewModel node)
    {
        node.Color = CreateDefaultNodeBrush();
    }

    private static SolidColorBrush CreateDefaultNodeBrush()
    {
        return new SolidColorBrush(DefaultNodeColor);
    }
}
