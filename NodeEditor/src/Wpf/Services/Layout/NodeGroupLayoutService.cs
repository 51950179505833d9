/*
 * Sizes and positions group nodes around their member nodes, and lays members out in an animated
 * grid inside a group. FitGroupToNodesAsync runs three dispatcher steps at ContextIdle priority.
 * The first sets the group's size to the members' padded union, the second shifts the group so its
 * measured bounds line up with that union, and the third refreshes connections.
 * ArrangeNodesInsideGroupAnimated builds one grid slot per member and gives each member its
 * cheapest free slot. It then moves the members there with a timer-driven eased animation, passing
 * false to the refresh callback on each frame and true once positions are final.
 */
using NodeEditor.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace NodeEditor.Wpf.Services.Layout;

public class NodeGroupLayoutService : INodeGroupLayoutService
{
    /// <summary>
    /// Returns with no effect when the id does not match a GroupNodeViewModel or when no non-group
    /// node matches the ids; nested groups are never included in the measured bounds.
    /// </summary>
    public async Task FitGroupToNodesAsync(IReadOnlyCollection<NodeViewModel> nodes, IEnumerable<Guid> nodesIdToGroup, Guid nodeGroupId, Action<bool> refreshConnectionsVisuals, double padding = 80)
    {
        var groupNode = nodes.OfType<GroupNodeViewModel>().FirstOrDefault(node => node.Id == nodeGroupId);

        var nodeIds = nodesIdToGroup.ToHashSet();

        var nodesToGroup = nodes.Where(node => node is not GroupNodeViewModel && nodeIds.Contains(node.Id)).ToList();

        if (groupNode == null || nodesToGroup.Count == 0)
        {
            return;
        }

        // Falls back to the calling thread's dispatcher when no Application exists.
        var dispatcher = Application.Current?.Dispatcher
                         ?? Dispatcher.CurrentDispatcher;

        var bounds = await dispatcher.InvokeAsync(() =>
        {
            // A union with Rect.Empty yields the other rectangle, so the loop needs no seed node.
            var nodesBounds = Rect.Empty;

            foreach (var node in nodesToGroup)
            {
                nodesBounds.Union(NodeGeometryService.GetNodeBounds(node));
            }

            // Inflate grows every side by padding, so a 200x100 union at (10,20) with padding 80
            // becomes 360x260 at (-70,-60).
            nodesBounds.Inflate(padding, padding);

            // The maximums are raised first so they never sit below the size assigned next.
            groupNode.MaxWidth = Math.Max(groupNode.MaxWidth, nodesBounds.Width);
            groupNode.MaxHeight = Math.Max(groupNode.MaxHeight, nodesBounds.Height);

            groupNode.Width = nodesBounds.Width;
            groupNode.Height = nodesBounds.Height;

            return nodesBounds;
        }, DispatcherPriority.ContextIdle);


        // This second ContextIdle step reads the group's bounds after the resize has been
        // processed. The group is shifted by the gap between measured and target bounds, not given
        // bounds.Left directly, so it lands correctly whatever relation GetNodeBounds has to X and
        // Y.
        await dispatcher.InvokeAsync(() =>
        {
            var groupBounds = NodeGeometryService.GetNodeBounds(groupNode);

            groupNode.X += bounds.Left - groupBounds.Left;
            groupNode.Y += bounds.Top - groupBounds.Top;
        }, DispatcherPriority.ContextIdle);

        await dispatcher.InvokeAsync(() => refreshConnectionsVisuals(true), DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// Accepts a node of any type as the container, excludes that node and every group node, and
    /// returns an empty array for an unknown id.
    /// </summary>
    public IReadOnlyList<NodeViewModel> GetTouchingNodes(
        IReadOnlyCollection<NodeViewModel> nodes,
        Guid nodeId,
        double tolerance = 0)
    {
        var groupNode = nodes.FirstOrDefault(node => node.Id == nodeId);

        if (groupNode == null)
        {
            return Array.Empty<NodeViewModel>();
        }

        return nodes
            .Where(node => node.Id != groupNode.Id)
            .Where(node => node is not GroupNodeViewModel)
            .Where(node => NodeGeometryService.IsNodeInsideGroupNode(groupNode, node))
            .OrderBy(node => node.X)
            .ThenBy(node => node.Y)
            .ToList();
    }

    /// <summary>
    /// Returns the members in input order, while their positions keep changing after return unless
    /// animationMilliseconds is zero or less. Unlike the fitting path, group nodes named in the ids
    /// stay members here, and the group itself is always dropped from them.
    /// </summary>
    public IReadOnlyList<NodeViewModel> ArrangeNodesInsideGroupAnimated(
        IReadOnlyCollection<NodeViewModel> nodes,
        IEnumerable<Guid> nodesIdToGroup,
        Guid nodeGroupId,
        Action<bool> refreshConnectionsVisuals,
        double padding = 24,
        double horizontalGap = 24,
        double verticalGap = 24,
        int? columns = null,
        int animationMilliseconds = 350)
    {
        var nodeIds = nodesIdToGroup
            .Where(id => id != nodeGroupId)
            .Distinct()
            .ToHashSet();

        var groupNode = nodes.FirstOrDefault(n => n.Id == nodeGroupId);

        if (groupNode == null)
        {
            return Array.Empty<NodeViewModel>();
        }

        var orderedNodes = nodes
            .Where(n => nodeIds.Contains(n.Id))
            .ToList();

        if (orderedNodes.Count == 0)
        {
            return Array.Empty<NodeViewModel>();
        }

        var slots = CalculateGridSlotsInsideGroup(
            orderedNodes,
            groupNode,
            padding,
            horizontalGap,
            verticalGap,
            columns);

        var assignments = AssignNodesToClosestSlots(orderedNodes, slots, groupNode);

        AnimateNodesToPositions(orderedNodes, assignments, refreshConnectionsVisuals, animationMilliseconds);
        return orderedNodes;
    }
    private List<NodeSlot> CalculateGridSlotsInsideGroup(
        IReadOnlyList<NodeViewModel> nodes,
        NodeViewModel groupNode,
        double padding,
        double horizontalGap,
        double verticalGap,
        int? columns)
    {
        // Every cell uses the widest width and tallest height among the members, so each node fits
        // its cell and smaller ones are centred later.
        var nodeWidth = nodes.Max(n => n.Width);
        var nodeHeight = nodes.Max(n => n.Height);

        var innerWidth = Math.Max(0, groupNode.Width - padding * 2);
        var innerHeight = Math.Max(0, groupNode.Height - padding * 2);

        // An explicit column count is also clamped to 1..count: with 5 nodes and columns 8 the
        // grid is 5 columns by 1 row.
        var columnsCount = columns ?? CalculateColumnCount(nodes.Count, innerWidth, nodeWidth, horizontalGap);
        columnsCount = Math.Max(1, Math.Min(columnsCount, nodes.Count));

        // For example, 5 nodes in 2 columns give Ceiling(2.5) = 3 rows.
        var rowsCount = (int)Math.Ceiling(nodes.Count / (double)columnsCount);

        var gridWidth = columnsCount * nodeWidth + Math.Max(0, columnsCount - 1) * horizontalGap;
        var gridHeight = rowsCount * nodeHeight + Math.Max(0, rowsCount - 1) * verticalGap;

        // Centres the grid in the padded area. When the grid is larger than that area, the clamp
        // starts it at the padding and it overflows right or down.
        var startX = groupNode.X + padding + Math.Max(0, (innerWidth - gridWidth) / 2);
        var startY = groupNode.Y + padding + Math.Max(0, (innerHeight - gridHeight) / 2);

        var slots = new List<NodeSlot>();

        // Slots are filled row by row, so a partial last row fills from the left.
        for (var index = 0; index < nodes.Count; index++)
        {
            var row = index / columnsCount;
            var column = index % columnsCount;

            var x = startX + column * (nodeWidth + horizontalGap);
            var y = startY + row * (nodeHeight + verticalGap);

            slots.Add(new NodeSlot(
                new Point(x, y),
                nodeWidth,
                nodeHeight));
        }

        return slots;
    }
    /// <summary>
    /// Greedy assignment: nodes are visited left to right, ties broken by Y, and each takes the
    /// cheapest remaining slot. Earlier nodes therefore win contested slots.
    /// </summary>
    private Dictionary<Guid, Point> AssignNodesToClosestSlots(
        IReadOnlyList<NodeViewModel> nodes,
        IReadOnlyList<NodeSlot> slots,
        NodeViewModel groupNode)
    {
        var assignments = new Dictionary<Guid, Point>();
        var availableSlots = slots.ToList();
        var groupCenterX = GetNodeCenterX(groupNode);

        foreach (var node in nodes.OrderBy(n => n.X).ThenBy(n => n.Y).ToList())
        {
            var bestSlot = availableSlots
                .OrderBy(slot => CalculateSlotCost(node, slot, groupCenterX))
                .First();

            availableSlots.Remove(bestSlot);

            // Centres the node in its cell: a 200-wide cell and a 150-wide node give an offset of
            // 25.
            var targetX = bestSlot.Position.X + (bestSlot.Width - node.Width) / 2d;
            var targetY = bestSlot.Position.Y + (bestSlot.Height - node.Height) / 2d;

            assignments[node.Id] = new Point(targetX, targetY);
        }

        return assignments;
    }

    /// <summary>
    /// Cost is the squared distance between the node's and the slot's centres plus the side
    /// penalty.
    /// </summary>
    private double CalculateSlotCost(
        NodeViewModel node,
        NodeSlot slot,
        double groupCenterX)
    {
        var nodeCenterX = GetNodeCenterX(node);
        var nodeCenterY = GetNodeCenterY(node);

        var slotCenterX = slot.Position.X + slot.Width / 2d;
        var slotCenterY = slot.Position.Y + slot.Height / 2d;

        var dx = nodeCenterX - slotCenterX;
        var dy = nodeCenterY - slotCenterY;

        var distanceCost = dx * dx + dy * dy;

        var sideChangeCost = CalculateSideChangeCost(
            nodeCenterX,
            slotCenterX,
            groupCenterX);

        return distanceCost + sideChangeCost;
    }

    /// <summary>
    /// A centre exactly on the group's vertical centre line never pays. Against squared distances,
    /// 1,000,000 means a same-side slot 900 away (810,000) still beats a cross-side slot at
    /// distance 0, but one 1,100 away (1,210,000) does not.
    /// </summary>
    private double CalculateSideChangeCost(
        double nodeCenterX,
        double slotCenterX,
        double groupCenterX)
    {
        var nodeSide = Math.Sign(nodeCenterX - groupCenterX);
        var slotSide = Math.Sign(slotCenterX - groupCenterX);

        if (nodeSide == 0 || slotSide == 0)
        {
            return 0;
        }

        return nodeSide == slotSide
            ? 0
            : 1_000_000;
    }

    /// <summary>
    /// n columns need n*w + (n-1)*g, hence the extra gap in the numerator. With inner width 500,
    /// width 150 and gap 24, 524 / 174 floors to 3, and 3*150 + 2*24 = 498 fits.
    /// </summary>
    private int CalculateColumnCount(
        int nodesCount,
        double innerWidth,
        double nodeWidth,
        double horizontalGap)
    {
        var step = nodeWidth + horizontalGap;

        // Guards the division against a zero or negative step.
        if (step <= 0)
        {
            return 1;
        }

        var count = (int)Math.Floor((innerWidth + horizontalGap) / step);

        return Math.Max(1, Math.Min(count, nodesCount));
    }

    private void AnimateNodesToPositions(
        IReadOnlyList<NodeViewModel> nodes,
        IReadOnlyDictionary<Guid, Point> targetPositions,
        Action<bool> refreshConnectionsVisuals,
        int animationMilliseconds)
    {
        // Without animation, nodes jump to their targets and get one final refresh.
        if (animationMilliseconds <= 0)
        {
            foreach (var node in nodes)
            {
                var target = targetPositions[node.Id];
                node.X = target.X;
                node.Y = target.Y;
            }

            refreshConnectionsVisuals(true);
            return;
        }

        var startPositions = nodes.ToDictionary(
            n => n.Id,
            n => new Point(n.X, n.Y));

        // Progress comes from wall-clock time, so late ticks skip ahead rather than stretching the
        // animation; 16 ms gives roughly 60 frames a second.
        var startedAt = DateTime.UtcNow;
        var timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(16)
        };

        // The handler captures the timer so it can stop itself. The final pass sets targets
        // exactly and sends the refresh callback true.
        timer.Tick += (_, _) =>
        {
            var elapsed = DateTime.UtcNow - startedAt;

            var progress = Math.Min(1, elapsed.TotalMilliseconds / animationMilliseconds);

            var eased = EaseInOutCubic(progress);

            foreach (var node in nodes)
            {
                var start = startPositions[node.Id];
                var target = targetPositions[node.Id];

                node.X = Lerp(start.X, target.X, eased);
                node.Y = Lerp(start.Y, target.Y, eased);
            }

            refreshConnectionsVisuals(false);

            // Math.Min caps progress at 1, so this test passes on the first tick at or after the
            // duration.
            if (!(progress >= 1))
            {
                return;
            }

            timer.Stop();

            foreach (var node in nodes)
            {
                var target = targetPositions[node.Id];
                node.X = target.X;
                node.Y = target.Y;
            }

            refreshConnectionsVisuals(true);
        };

        timer.Start();
    }

    private static Rect CreateNodeRect(NodeViewModel node)
    {
        return new Rect(
            node.X,
            node.Y,
            node.Width,
            node.Height);
    }

    private static double GetNodeCenterX(NodeViewModel node)
    {
        return node.X + node.Width / 2;
    }

    private static double GetNodeCenterY(NodeViewModel node)
    {
        return node.Y + node.Height / 2;
    }

    private static double Lerp(double start, double end, double progress)
    {
        return start + (end - start) * progress;
    }

    /// <summary>
    /// Cubic ease with both halves meeting at 0.5: progress 0.25 gives 0.0625 and 0.75 gives
    /// 0.9375.
    /// </summary>
    private static double EaseInOutCubic(double progress)
    {
        return progress < 0.5
            ? 4 * progress * progress * progress
            : 1 - Math.Pow(-2 * progress + 2, 3) / 2;
    }
    /// <summary>
    /// One grid cell, given by its top-left corner and the shared cell size.
    /// </summary>
    private sealed record NodeSlot(
        Point Position,
        double Width,
        double Height);
}
