/*
 * Positions node view models on a canvas in one of two layouts. ArrangeFlatSlots lays out each
 * connected tree from left to right, starting at its root, and stacks children by output port near
 * that port. ArrangeConnectedGrid packs nodes into equal-sized cells, one breadth-first walk per
 * row. Both first call CreateLayoutContext, which folds every node lying inside a group node into
 * that group, remaps connections onto these layout nodes and drops connections inside one group.
 * All moves go through SetLayoutNodePosition, so a group's contained nodes shift with it. The
 * caches each public call reads live in instance fields and are cleared at the start of that call,
 * because they are keyed by node id alone.
 */
using NodeEditor.Models;
using NodeEditor.ViewModels;
using NodeEditor.Wpf.Enums;

namespace NodeEditor.Wpf.Services.Layout
{
    public class NodeArrangeLayoutService : INodeArrangeLayoutService
    {
        // Cache for subtree height measurement per invocation
        private readonly Dictionary<Guid, double> _subtreeHeights = new();
        // Caches for descendants and direct children counts
        private readonly Dictionary<Guid, int> _descendantsCounts = new();
        private readonly Dictionary<Guid, int> _directChildrenCounts = new();

        /// <summary>
        /// Roots are stacked top to bottom at startX, each taking its measured subtree height plus
        /// groupGap. Each child starts horizontalGap to the right of its parent's right edge.
        /// Positions are changed in place, and every input node is returned, including nodes inside
        /// groups, sorted by X then Y.
        /// </summary>
        public IReadOnlyList<NodeViewModel> ArrangeFlatSlots(
            IReadOnlyCollection<NodeViewModel> nodes,
            IReadOnlyCollection<Connection> connections,
            Guid? rootNodeId = null,
            double startX = 50,
            double startY = 50,
            double horizontalGap = 120,
            double verticalGap = 24,
            double groupGap = 40)
        {
            // Null or empty input returns before any cache is cleared.
            if (nodes == null || nodes.Count == 0)
            {
                return Array.Empty<NodeViewModel>();
            }

            // Reset caches per run
            _subtreeHeights.Clear();
            ClearCountsCaches();

            var layoutContext = CreateLayoutContext(nodes, connections);
            var layoutNodes = layoutContext.LayoutNodes;
            var layoutConnections = layoutContext.LayoutConnections;
            var nodesById = layoutNodes.ToDictionary(x => x.Id);
            // Maps each node to the distinct nodes that feed into it. CreateLayoutContext has
            // already removed connections whose ends fall in the same layout node, so a group is
            // never its own parent.
            var incoming = layoutConnections.GroupBy(c => c.EndNodeId).ToDictionary(g => g.Key, g => g.Select(c => c.StartNodeId).Distinct().ToList());

            // A root is a layout node with no incoming connection. A start end that is not a
            // layout node still counts as a parent here.
            var roots = layoutNodes.Where(n => !incoming.ContainsKey(n.Id) || incoming[n.Id].Count == 0)
                                   .Select(n => n.Id)
                                   .ToList();

            if (roots.Count == 0)
            {
                // When every node has a parent, for example when the graph is one big cycle, the
                // first layout node in input order is used. The reachability pass below then adds
                // roots for any other cycles.
                roots.Add(layoutNodes.First().Id);
            }

            // Nodes reachable from no root, such as a separate cycle, start further roots; those
            // that reach the most nodes are taken first, so only the head of a cycle becomes one.
            var reachedFromRoots = new HashSet<Guid>();
            foreach (var r in roots)
            {
                MarkReachable(r, layoutConnections, reachedFromRoots);
            }

            // Candidates are tried in descending descendant count, and input order breaks ties
            // because OrderByDescending is stable. Example: for an isolated cycle B→C→B listed as
            // B, C, both have one descendant. B comes first, becomes a root and marks C, so C is
            // skipped.
            foreach (var n in layoutNodes.OrderByDescending(x => GetDescendantsCount(x.Id, layoutConnections)))
            {
                if (!reachedFromRoots.Contains(n.Id))
                {
                    roots.Add(n.Id);
                    MarkReachable(n.Id, layoutConnections, reachedFromRoots);
                }
            }

            // An explicit root lying inside a group is translated to that group's id, because only
            // layout nodes take part in the walk. An id that is not in the input passes through
            // unchanged and then fails the ContainsKey check.
            var selectedRootNodeId = GetLayoutNodeId(rootNodeId, layoutContext.NodeIdToLayoutNodeId);

            // A valid explicit root replaces every detected root, so the recursion only places
            // nodes reachable from it. Other nodes keep their positions, though the overlap pass
            // at the end can still push them down.
            if (selectedRootNodeId.HasValue && nodesById.ContainsKey(selectedRootNodeId.Value))
            {
                roots.Clear();
                roots.Add(selectedRootNodeId.Value);
            }

            // Order roots: main path heuristic (prefer chain with most descendants),
            // then by direct children count, then by ID for determinism
            roots = roots
                .OrderByDescending(rootId => GetDescendantsCount(rootId, layoutConnections))
                .ThenByDescending(rootId => GetDirectChildrenCount(rootId, layoutConnections))
                .ThenBy(rootId => rootId)
                .ToList();

            // Measure subtree heights first for correct group spacing
            var measured = new HashSet<Guid>();
            // The measured set is shared across roots, so a node reached from a second root
            // returns its cached height, and a cycle cannot recurse forever. Heights must be
            // complete before placement because PlaceNodeRecursive reads them from the cache to
            // size its groups.
            foreach (var r in roots)
            {
                if (nodesById.TryGetValue(r, out var rootNode))
                {
                    MeasureSubtreeHeight(rootNode, nodesById, layoutConnections, verticalGap, groupGap, measured);
                }
            }

            // Place roots as columns
            double currentTop = startY;
            foreach (var rootId in roots)
            {
                if (!nodesById.TryGetValue(rootId, out var rootNode))
                {
                    continue;
                }

                // A fresh set per root, so it only stops cycles and repeat visits within this
                // root's own walk.
                var localVisited = new HashSet<Guid>();
                // Known subtree height
                double rootHeight = _subtreeHeights.TryGetValue(rootNode.Id, out var h) ? h : rootNode.Height;

                // Place rootNode and its descendants using top-down recursion so children are anchored to parent ports
                PlaceNodeRecursive(
                    rootNode,
                    layoutContext,
                    nodesById,
                    layoutConnections,
                    startX,
                    currentTop,
                    horizontalGap,
                    verticalGap,
                    groupGap,
                    localVisited
                );

                // Advance currentTop by measured height + groupGap
                currentTop += rootHeight + groupGap;
            }

            // After placement, nodes sharing a column are pushed down where they overlap. With a
            // tolerance of 4, X values that give the same rounded X / 4, such as 200 and 201,
            // count as one column.
            EnsureNoOverlapPerColumn(layoutContext, verticalGap, 4);

            // The original collection is sorted, not the layout nodes, so nodes inside groups are
            // returned too, with their shifted positions.
            return nodes.OrderBy(n => n.X).ThenBy(n => n.Y).ToList();
        }

        /// <summary>
        /// Each row holds one start node plus everything it reaches that no earlier row has taken,
        /// in breadth-first order. All cells have the same size. Returns every input node sorted by
        /// Y then X, that is, row by row.
        /// </summary>
        public IReadOnlyList<NodeViewModel> ArrangeConnectedGrid(
                    IReadOnlyCollection<NodeViewModel> nodes,
                    IReadOnlyCollection<Connection> connections,
                    Guid? rootNodeId = null,
                    double startX = 50,
                    double startY = 50,
                    double horizontalGap = 120,
                    double verticalGap = 40)
        {
            if (nodes == null || nodes.Count == 0)
            {
                return Array.Empty<NodeViewModel>();
            }

            // Only the count caches are cleared, because this layout never reads subtree heights.
            ClearCountsCaches();

            var layoutContext = CreateLayoutContext(nodes, connections);
            var layoutNodes = layoutContext.LayoutNodes;
            var layoutConnections = layoutContext.LayoutConnections;

            var nodesById = layoutNodes.ToDictionary(n => n.Id);

            // For each source node, lists its distinct children that are layout nodes, ordered by
            // most descendants, then most direct children, then name, and BuildGridRow fills rows
            // in this order. Nodes without a name sort first, because GetNodeName gives null for
            // them and the default string comparer puts null before any string.
            var childrenByNodeId = layoutConnections
                .GroupBy(c => c.StartNodeId)
                .ToDictionary(g => g.Key, g => g.Select(c => c.EndNodeId)
                    .Distinct()
                    .Where(nodesById.ContainsKey)
                    .OrderByDescending(childId => GetDescendantsCount(childId, layoutConnections))
                    .ThenByDescending(childId => GetDirectChildrenCount(childId, layoutConnections))
                    .ThenBy(childId => GetNodeName(nodesById[childId]))
                    .ToList());

            var selectedRootNodeId = GetLayoutNodeId(rootNodeId, layoutContext.NodeIdToLayoutNodeId);
            var startNodeIds = GetGridStartNodeIds(layoutNodes, layoutConnections, selectedRootNodeId);

            // Shared by every BuildGridRow call, so each layout node lands in exactly one row and
            // cycles end.
            var visited = new HashSet<Guid>();
            var gridRows = new List<List<NodeViewModel>>();

            // Costruisce i percorsi principali partendo dai nodi radice.
            foreach (var startNodeId in startNodeIds)
            {
                var row = BuildGridRow(
                    startNodeId,
                    nodesById,
                    childrenByNodeId,
                    visited);

                // Empty when the start node was already placed by an earlier row.
                if (row.Count > 0)
                {
                    gridRows.Add(row);
                }
            }

            // Aggiunge eventuali nodi non visitati, ad esempio cicli o componenti isolate.
            var remainingStartNodes = layoutNodes
                .Select(n => n.Id)
                .Where(id => !visited.Contains(id))
                .OrderByDescending(id => GetDescendantsCount(id, layoutConnections))
                .ThenByDescending(id => GetDirectChildrenCount(id, layoutConnections))
                .ThenBy(id => GetNodeName(nodesById[id]))
                .ToList();

            // The list is computed once, so a node taken by an earlier row in this loop makes
            // BuildGridRow return an empty row, which the Count check discards.
            foreach (var startNodeId in remainingStartNodes)
            {
                var row = BuildGridRow(
                    startNodeId,
                    nodesById,
                    childrenByNodeId,
                    visited);

                if (row.Count > 0)
                {
                    gridRows.Add(row);
                }
            }

            // layoutNodes is not empty here: group nodes map to themselves, and any other node
            // maps either to itself or to a group in the input, so Max has values.
            var maxNodeWidth = layoutNodes.Max(n => n.Width);
            var maxNodeHeight = layoutNodes.Max(n => n.Height);

            // Every cell is as large as the biggest node plus the gap, wherever that node sits.
            var cellWidth = maxNodeWidth + horizontalGap;
            var cellHeight = maxNodeHeight + verticalGap;

            for (var rowIndex = 0; rowIndex < gridRows.Count; rowIndex++)
            {
                var row = gridRows[rowIndex];

                for (var columnIndex = 0; columnIndex < row.Count; columnIndex++)
                {
                    var node = row[columnIndex];

                    // Each node is centred in its cell's max-sized box. Example: with startX 50,
                    // widest node 200 and horizontalGap 120, the cell width is 320, so a node 160
                    // wide in column 2 gets X = 50 + 2 × 320 + 20 = 710.
                    var x = startX + columnIndex * cellWidth
                            + (maxNodeWidth - node.Width) / 2;

                    var y = startY + rowIndex * cellHeight
                            + (maxNodeHeight - node.Height) / 2;

                    // Moves a group together with the nodes inside it.
                    SetLayoutNodePosition(layoutContext, node, x, y);
                }
            }

            return nodes
                .OrderBy(n => n.Y)
                .ThenBy(n => n.X)
                .ToList();
        }

        // Measures the total height required for a subtree rooted at `node`.
        // It groups direct children by outgoing port (each port => possible group) and stacks groups vertically
        private double MeasureSubtreeHeight(
            NodeViewModel node,
            IReadOnlyDictionary<Guid, NodeViewModel> nodesById,
            IReadOnlyCollection<LayoutConnection> connections,
            double vGap,
            double groupGap,
            HashSet<Guid> visited)
        {
            // A cached value is returned first, so a subtree shared by several parents or roots is
            // measured once per run.
            if (_subtreeHeights.TryGetValue(node.Id, out var knownHeight))
            {
                return knownHeight;
            }

            // Every finished node is cached, so a node that is visited but not yet cached is an
            // ancestor on the current path, which means a cycle. It counts with its own height
            // only. The entry written here is temporary: the outer call for that node overwrites
            // it when it finishes.
            if (!visited.Add(node.Id))
            {
                _subtreeHeights[node.Id] = node.Height;
                return node.Height;
            }

            // For each outgoing port, collect child nodes (preserve port ordering by id grouping)
            var groups = connections
                .Where(c => c.StartNodeId == node.Id)
                .GroupBy(c => c.StartPortId)
                .Select(group => group
                    .Select(c => nodesById.TryGetValue(c.EndNodeId, out var child) ? child : null)
                    .OfType<NodeViewModel>()
                    .Distinct()
                    .ToList())
                .Where(groupChildren => groupChildren.Count > 0)
                .ToList();

            // A node with no outgoing connection to a known node needs exactly its own height.
            if (groups.Count == 0)
            {
                _subtreeHeights[node.Id] = node.Height;
                return node.Height;
            }

            // Example: a node 60 high has port A leading to subtrees of 80 and 100 and port B
            // leading to one of 50, with vGap 24 and groupGap 40. Group A is 80 + 100 + 24 = 204
            // and group B is 50, so the total is 204 + 50 + 40 = 294. That exceeds 60 and is
            // cached.
            double total = 0;
            foreach (var group in groups)
            {
                double groupSum = 0;
                foreach (var child in group)
                {
                    groupSum += MeasureSubtreeHeight(child, nodesById, connections, vGap, groupGap, visited);
                }

                // Add spacing between children inside a group
                double groupTotal = groupSum + Math.Max(0, group.Count - 1) * vGap;
                total += groupTotal;
            }

            // Add gap between groups
            total += Math.Max(0, groups.Count - 1) * groupGap;

            // The subtree height should not be smaller than the node height itself
            double result = Math.Max(node.Height, total);
            _subtreeHeights[node.Id] = result;
            return result;
        }

        // Recursive placement: place `node` with its top at yTop, centered with respect to its required group interval
        // For each group (outgoing port), distribute children vertically around the port anchor (centered)
        private void PlaceNodeRecursive(
            NodeViewModel node,
            LayoutContext layoutContext,
            IReadOnlyDictionary<Guid, NodeViewModel> nodesById,
            IReadOnlyCollection<LayoutConnection> connections,
            double x,
            double yTop,
            double hGap,
            double vGap,
            double groupGap,
            HashSet<Guid> visited)
        {
            // Adding to the set first stops cycles. A node reachable from two parents in this
            // root's walk keeps the position given by the first parent that reaches it.
            if (!visited.Add(node.Id))
            {
                return;
            }

            // Build groups again to know per-group heights and children order
            var groups = connections
                .Where(c => c.StartNodeId == node.Id)
                .GroupBy(c => c.StartPortId)
                .Select(group =>
                {
                    var startPortId = group.Key;
                    // Children are ordered by most descendants, then most direct children, then
                    // name, and this order decides top-to-bottom stacking within a port group. The
                    // set of children is the same as in the measure pass, so the group sums match
                    // it.
                    var children = group
                        .Select(c => nodesById.TryGetValue(c.EndNodeId, out var child) ? child : null)
                        .OfType<NodeViewModel>()
                        .Distinct()
                        .OrderByDescending(child => GetDescendantsCount(child.Id, connections))
                        .ThenByDescending(child => GetDirectChildrenCount(child.Id, connections))
                        .ThenBy(GetNodeName)
                        .ToList();

                    return new
                    {
                        StartPortId = startPortId,
                        Children = children
                    };
                })
                .Where(group => group.Children.Count > 0)
                .ToList();

            // Compute group heights: sum of child subtree heights + inner vertical gaps
            double totalStackHeight = 0;
            var groupInfos = new List<(Guid StartPortId, List<(NodeViewModel child, double height)> rows, double height)>();
            foreach (var grp in groups)
            {
                var rows = new List<(NodeViewModel child, double height)>();
                double groupStackHeight = 0;
                foreach (var child in grp.Children)
                {
                    // Falls back to the node's own height when no subtree height was cached.
                    double childHeight = _subtreeHeights.TryGetValue(child.Id, out var ch) ? ch : child.Height;
                    rows.Add((child, childHeight));
                    groupStackHeight += childHeight;
                }

                double groupTotal = groupStackHeight + Math.Max(0, grp.Children.Count - 1) * vGap;
                groupInfos.Add((grp.StartPortId, rows, groupTotal));
                totalStackHeight += groupTotal;
            }

            // Add gaps between groups
            if (groupInfos.Count > 0)
            {
                totalStackHeight += Math.Max(0, groupInfos.Count - 1) * groupGap;
            }

            // Center node vertically relative to its required total height
            double centerOffset = totalStackHeight > node.Height ? (totalStackHeight - node.Height) / 2.0 : 0.0;
            // Example: with a stack of 294 and a node 60 high, centerOffset is 117, so the node's
            // top sits at yTop + 117 and its middle at the middle of the stack. A node taller than
            // its stack gets no offset.
            double ownTop = yTop + centerOffset;

            // The position is written before any anchor is computed, because GetGroupAnchorY reads
            // node.Y. For a group node this also moves the nodes inside it.
            SetLayoutNodePosition(layoutContext, node, x, ownTop);

            // A leaf ends here, since there are no children to place.
            if (groupInfos.Count == 0)
            {
                return;
            }

            // Helper to compute the anchor Y for a group: start from node.Y, find port index and port count and compute proportional anchor
            double GetGroupAnchorY(Guid startPortId)
            {
                // Output ports split the node's height into equal parts, and port i sits at mark i
                // + 1. Example: a height of 60 with two outputs gives spacing 20, so the second
                // port's anchor is node.Y + 40. With no outputs the count is clamped to 1 and the
                // anchor is the node's middle.
                var outputs = node.Ports.Where(p => p.Type == PortType.Output).ToList();
                // A port id missing from this node's outputs gives -1 from FindIndex and is
                // clamped to the first slot. This can occur because layout connections keep the
                // original start node's port id even when that node was folded into a group.
                int portIndex = Math.Max(0, outputs.FindIndex(p => p.Id == startPortId));
                int portCount = Math.Max(1, outputs.Count);
                double spacing = node.Height / (portCount + 1.0);
                return node.Y + spacing * (portIndex + 1);
            }

            // Build interval list using port anchors, then resolve overlaps by shifting subsequent groups down
            var intervals = groupInfos
                .Select(group =>
                {
                    // Each group is first centred on its anchor, then sorted by anchor so the
                    // passes below keep port order from top to bottom.
                    var anchor = GetGroupAnchorY(group.StartPortId);
                    var top = anchor - (group.height / 2.0);
                    return new GroupInterval(group.StartPortId, group.rows, group.height, anchor, top, top + group.height);
                })
                .OrderBy(interval => interval.Anchor)
                .ToList();

            // Forward pass: resolve overlaps by shifting groups down (in a sequence)
            for (int i = 1; i < intervals.Count; i++)
            {
                // prev.Top + prev.Height is the previous group's bottom. Example: a previous group
                // with top 0 and height 100, with groupGap 40, requires the next top to be at
                // least 140, so a group whose top was 110 is shifted down by 30.
                var prev = intervals[i - 1];
                var cur = intervals[i];
                double requiredTop = prev.Top + prev.Height + groupGap;
                if (cur.Top < requiredTop)
                {
                    double shift = requiredTop - cur.Top;
                    intervals[i] = cur with { Top = cur.Top + shift, Bottom = cur.Bottom + shift };
                }
            }

            // Backward pass: shift groups up toward their port anchors
            for (int i = intervals.Count - 2; i >= 0; i--)
            {
                // Walks from the second-to-last group upward. A group may rise but never sink. Its
                // new bottom is the larger of its centred bottom and the next group's top minus
                // groupGap, capped at its current bottom. Example of the formula: bottom 300, next
                // top 320, groupGap 40 and desired bottom 250 give max(280, 250) = 280, a rise of
                // 20.
                var cur = intervals[i];
                double nextTop = intervals[i + 1].Top - groupGap;

                // Desired bottom for the group so that it is centered on its port anchor
                double desiredBottom = cur.Anchor + (cur.Height / 2.0);

                // The new bottom is never lower than the current one
                double canBottom = Math.Min(cur.Bottom, Math.Max(nextTop, desiredBottom));

                // Only allow the group to move up
                double shift = canBottom - cur.Bottom;
                if (shift < 0)
                {
                    // shift is negative, move up
                    cur = cur with { Top = cur.Top + shift, Bottom = cur.Bottom + shift };
                    intervals[i] = cur;
                }

                // After shifting current group up, ensure it doesn't overlap previous group (forward check handled again)
                if (i > 0)
                {
                    var prev = intervals[i - 1];
                    // Pushes the group back down if rising brought it within groupGap of the group
                    // above it.
                    double requiredTopPrev = prev.Top + prev.Height + groupGap;
                    if (cur.Top < requiredTopPrev)
                    {
                        double overlapShift = requiredTopPrev - cur.Top;
                        intervals[i] = cur with { Top = cur.Top + overlapShift, Bottom = cur.Bottom + overlapShift };
                    }
                }
            }

            // Place each group's children into their resolved slots and recurse
            double childX = x + node.Width + hGap;
            // Children sit hGap to the right of this node's right edge. Within a group, each child
            // gets a slot as tall as its cached subtree height, slots are separated by vGap, and
            // the recursive call centres the child in its slot.
            foreach (var interval in intervals)
            {
                double rowTop = interval.Top;
                for (int r = 0; r < interval.Rows.Count; r++)
                {
                    var (child, childHeight) = interval.Rows[r];
                    PlaceNodeRecursive(child, layoutContext, nodesById, connections, childX, rowTop, hGap, vGap, groupGap, visited);
                    rowTop += childHeight;
                    if (r < interval.Rows.Count - 1)
                    {
                        rowTop += vGap;
                    }
                }
            }
        }

        /// <summary>
        /// Every non-group node lying inside a group node, as
        /// NodeGeometryService.IsNodeInsideGroupNode decides, is represented by that group. Group
        /// nodes always represent themselves, so nested groups stay separate layout nodes.
        /// </summary>
        private static LayoutContext CreateLayoutContext(
            IReadOnlyCollection<NodeViewModel> nodes,
            IReadOnlyCollection<Connection> connections)
        {
            var groupNodes = nodes
                .OfType<GroupNodeViewModel>()
                .ToList();

            // Starts as the identity map. ToDictionary throws on duplicate keys, so node ids must
            // be unique.
            var nodeIdToLayoutNodeId = nodes.ToDictionary(node => node.Id, node => node.Id);

            foreach (var node in nodes)
            {
                if (node is GroupNodeViewModel)
                {
                    continue;
                }

                // When a node lies in several groups, the last matching group in input order wins.
                var parentGroup = groupNodes.LastOrDefault(
                    groupNode => NodeGeometryService.IsNodeInsideGroupNode(groupNode, node));

                if (parentGroup != null)
                {
                    nodeIdToLayoutNodeId[node.Id] = parentGroup.Id;
                }
            }

            var layoutNodes = nodes
                .Where(node => nodeIdToLayoutNodeId[node.Id] == node.Id)
                .ToList();

            // Each layout node's list starts with itself, and the nodes folded into it are added
            // after. SetLayoutNodePosition moves everything in the list by the same delta.
            var nodesToMoveByLayoutNodeId = layoutNodes.ToDictionary(
                node => node.Id,
                node => new List<NodeViewModel> { node });

            foreach (var node in nodes)
            {
                var layoutNodeId = nodeIdToLayoutNodeId[node.Id];

                if (layoutNodeId != node.Id)
                {
                    // The mapped id is always a group from the input, which maps to itself and so
                    // already has a list.
                    nodesToMoveByLayoutNodeId[layoutNodeId].Add(node);
                }
            }

            // Connections are remapped to layout ids. Those that start and end in the same layout
            // node, such as links between two nodes of one group, are dropped. Distinct uses
            // record value equality, so links that now share ends and port merge into one.
            var layoutConnections = connections
                .Select(connection => CreateLayoutConnection(connection, nodeIdToLayoutNodeId))
                .Where(connection => connection.StartNodeId != connection.EndNodeId)
                .Distinct()
                .ToList();

            return new LayoutContext(
                layoutNodes,
                layoutConnections,
                nodeIdToLayoutNodeId,
                nodesToMoveByLayoutNodeId);
        }


        /// <summary>
        /// Used only as the last sort key; other node types yield null.
        /// </summary>
        private static string GetNodeName(NodeViewModel node)
        {
            return node switch
            {
                MediaNodeViewModel mediaNode => mediaNode.Name,
                GroupNodeViewModel groupNode => groupNode.Name,
                _ => null
            };
        }

        /// <summary>
        /// The start port id is kept as is, so port grouping uses the original port even when its
        /// node was folded into a group.
        /// </summary>
        private static LayoutConnection CreateLayoutConnection(
            Connection connection,
            IReadOnlyDictionary<Guid, Guid> nodeIdToLayoutNodeId)
        {
            return new LayoutConnection(
                GetMappedNodeId(connection.StartNodeId, nodeIdToLayoutNodeId),
                GetMappedNodeId(connection.EndNodeId, nodeIdToLayoutNodeId),
                connection.StartPortId);
        }

        private static Guid GetMappedNodeId(
            Guid nodeId,
            IReadOnlyDictionary<Guid, Guid> nodeIdToLayoutNodeId)
        {
            // Ids not in the map, such as ends that are not in the input, are kept, and later
            // nodesById lookups skip them.
            return nodeIdToLayoutNodeId.TryGetValue(nodeId, out var layoutNodeId)
                ? layoutNodeId
                : nodeId;
        }

        private static Guid? GetLayoutNodeId(Guid? nodeId, IReadOnlyDictionary<Guid, Guid> nodeIdToLayoutNodeId)
        {
            // Null stays null, and an unknown id is returned unchanged.
            return nodeId.HasValue && nodeIdToLayoutNodeId.TryGetValue(nodeId.Value, out var layoutNodeId) ?
            layoutNodeId : nodeId;
        }

        private static void SetLayoutNodePosition(
            LayoutContext layoutContext,
            NodeViewModel layoutNode,
            double x,
            double y)
        {
            // The deltas come from the layout node's position before anything moves. The layout
            // node is the first entry in its own list, so it and its contained nodes shift
            // together. Example: a group moved from (100, 50) to (300, 80) shifts each contained
            // node by (200, 30).
            var deltaX = x - layoutNode.X;
            var deltaY = y - layoutNode.Y;

            // A node with no entry is set directly.
            if (!layoutContext.NodesToMoveByLayoutNodeId.TryGetValue(layoutNode.Id, out var nodesToMove))
            {
                layoutNode.X = x;
                layoutNode.Y = y;
                return;
            }

            foreach (var node in nodesToMove)
            {
                node.X += deltaX;
                node.Y += deltaY;
            }
        }

        // Conta i figli DIRETTI di un nodo
        private int GetDirectChildrenCount(
            Guid nodeId,
            IReadOnlyCollection<LayoutConnection> connections)
        {
            // The cache is keyed by id only. It stays valid because each public call clears it
            // before using a new connection set.
            if (_directChildrenCounts.TryGetValue(nodeId, out var cached))
            {
                return cached;
            }

            // Parallel links to the same child count once, and self-links were already dropped in
            // CreateLayoutContext.
            var count = connections
                .Where(c => c.StartNodeId == nodeId)
                .Select(c => c.EndNodeId)
                .Distinct()
                .Count();

            _directChildrenCounts[nodeId] = count;
            return count;
        }

        private int GetDescendantsCount(
            Guid nodeId,
            IReadOnlyCollection<LayoutConnection> connections)
        {
            // Counts the distinct nodes reachable by following outgoing connections, excluding the
            // start even when a cycle leads back to it. Example: with A→B, B→C and C→A, the count
            // for A is 2.
            if (_descendantsCounts.TryGetValue(nodeId, out var cached))
            {
                return cached;
            }

            var visited = new HashSet<Guid> { nodeId };
            var pending = new Stack<Guid>();
            pending.Push(nodeId);
            var count = 0;

            while (pending.Count > 0)
            {
                var current = pending.Pop();
                // Each popped node scans the whole connection list, so an uncached call costs
                // nodes × connections. The cache makes repeated sort-key lookups cheap.
                foreach (var next in connections
                    .Where(c => c.StartNodeId == current)
                    .Select(c => c.EndNodeId)
                    .Distinct())
                {
                    if (visited.Add(next))
                    {
                        count++;
                        pending.Push(next);
                    }
                }
            }

            _descendantsCounts[nodeId] = count;
            return count;
        }

        /// <summary>
        /// _subtreeHeights is not cleared here; ArrangeFlatSlots clears it itself.
        /// </summary>
        private void ClearCountsCaches()
        {
            _descendantsCounts.Clear();
            _directChildrenCounts.Clear();
        }

        private static void MarkReachable(
            Guid startId,
            IReadOnlyCollection<LayoutConnection> connections,
            HashSet<Guid> reached)
        {
            // The start itself is marked. If it was already marked, nothing is pushed, because its
            // descendants were marked along with it.
            var pending = new Stack<Guid>();
            if (reached.Add(startId))
            {
                pending.Push(startId);
            }

            while (pending.Count > 0)
            {
                var current = pending.Pop();
                foreach (var c in connections)
                {
                    // Connection ends outside the node set are marked too.
                    if (c.StartNodeId == current && reached.Add(c.EndNodeId))
                    {
                        pending.Push(c.EndNodeId);
                    }
                }
            }
        }

        /// <summary>
        /// Only ever pushes nodes down. Nodes are compared in Y order, and each check uses the
        /// previous node's updated Y, so one push can cascade down the column. Groups move with
        /// their contents.
        /// </summary>
        private void EnsureNoOverlapPerColumn(
            LayoutContext layoutContext,
            double vGap,
            double xTolerance)
        {
            var layoutNodes = layoutContext.LayoutNodes;

            // Columns are grouped by approximate X (quantized) to avoid floating point issues
            var columns = layoutNodes
                .GroupBy(node => Math.Round(node.X / Math.Max(1, xTolerance)))
                .ToList();

            // Math.Max keeps the divisor at least 1. Math.Round rounds halves to even, for example
            // 202 / 4 = 50.5 becomes 50.
            foreach (var column in columns)
            {
                var columnNodes = column
                    .OrderBy(node => node.Y)
                    .ToList();

                for (int i = 1; i < columnNodes.Count; i++)
                {
                    var previous = columnNodes[i - 1];
                    var current = columnNodes[i];
                    // Example: a node at Y 100 with height 60 and vGap 24 forces the next node in
                    // its column to Y 184 or more.
                    double requiredY = previous.Y + previous.Height + vGap;
                    if (current.Y < requiredY)
                    {
                        SetLayoutNodePosition(layoutContext, current, current.X, requiredY);
                    }
                }
            }
        }

        /// <summary>
        /// Determines the start nodes used to generate grid rows.
        ///
        /// Main start nodes are nodes without incoming connections. If a root node is explicitly provided,
        /// it takes precedence over those detected automatically.
        ///
        /// Remaining nodes are added later to handle isolated components, cycles, or graphs where no valid
        /// start node exists.
        /// </summary>
        private List<Guid> GetGridStartNodeIds(
            IReadOnlyCollection<NodeViewModel> nodes,
            IReadOnlyCollection<LayoutConnection> connections,
            Guid? rootNodeId)
        {
            // Any connection end counts, so a node fed only from outside the input is still not a
            // start.
            var incomingNodeIds = connections
                .Select(c => c.EndNodeId)
                .Distinct()
                .ToHashSet();

            var startNodeIds = nodes
                .Where(n => !incomingNodeIds.Contains(n.Id))
                .Select(n => n.Id)
                .OrderByDescending(id => GetDescendantsCount(id, connections))
                .ThenByDescending(id => GetDirectChildrenCount(id, connections))
                .ThenBy(id => id)
                .ToList();

            // The explicit root goes first even if it has incoming connections. Remove does
            // nothing when the root was not in the list.
            if (rootNodeId.HasValue &&
                nodes.Any(n => n.Id == rootNodeId.Value))
            {
                startNodeIds.Remove(rootNodeId.Value);
                startNodeIds.Insert(0, rootNodeId.Value);
            }

            // Reached when every node has a parent and no valid root was given. All nodes become
            // candidates, and BuildGridRow skips those already used.
            if (startNodeIds.Count == 0)
            {
                startNodeIds = nodes
                    .Select(n => n.Id)
                    .OrderByDescending(id => GetDescendantsCount(id, connections))
                    .ThenByDescending(id => GetDirectChildrenCount(id, connections))
                    .ThenBy(id => id)
                    .ToList();
            }

            return startNodeIds;
        }


        /// <summary>
        /// Builds a single grid row starting from a node and following outgoing connections.
        ///
        /// Nodes already visited by previous rows are skipped via the global visited set.
        /// This prevents duplicated nodes and avoids infinite loops on cyclic graphs.
        ///
        /// The direct children are not sorted here because their order is already determined
        /// by the childrenByNodeId lookup map.
        /// </summary>
        private List<NodeViewModel> BuildGridRow(
            Guid startNodeId,
            IReadOnlyDictionary<Guid, NodeViewModel> nodesById,
            IReadOnlyDictionary<Guid, List<Guid>> childrenByNodeId,
            HashSet<Guid> globalVisited)
        {
            // A row is the whole not-yet-placed part reachable from the start, in breadth-first
            // order, not one path. Example: with A→B, A→C, B→D and children ordered B then C, the
            // row is A, B, C, D.
            var row = new List<NodeViewModel>();

            if (!nodesById.TryGetValue(startNodeId, out var startNode))
            {
                return row;
            }

            // A start already placed by an earlier row yields an empty row.
            if (!globalVisited.Add(startNodeId))
            {
                return row;
            }

            row.Add(startNode);

            var pending = new Queue<Guid>();
            pending.Enqueue(startNodeId);

            // Tracks the current row only.
            var rowVisited = new HashSet<Guid>
            {
                startNodeId
            };

            while (pending.Count > 0)
            {
                var currentNodeId = pending.Dequeue();

                if (!childrenByNodeId.TryGetValue(currentNodeId, out var childIds))
                {
                    continue;
                }

                foreach (var childId in childIds)
                {
                    if (rowVisited.Contains(childId))
                    {
                        continue;
                    }

                    if (!nodesById.TryGetValue(childId, out var childNode))
                    {
                        continue;
                    }

                    // Claiming the child globally before enqueueing makes a child reachable from
                    // two nodes of this row appear only once.
                    if (!globalVisited.Add(childId))
                    {
                        continue;
                    }

                    rowVisited.Add(childId);
                    row.Add(childNode);
                    pending.Enqueue(childId);
                }
            }

            return row;
        }

        // Lightweight port/group representation for layout calculations
        private sealed record LayoutContext(
            IReadOnlyList<NodeViewModel> LayoutNodes,
            IReadOnlyList<LayoutConnection> LayoutConnections,
            IReadOnlyDictionary<Guid, Guid> NodeIdToLayoutNodeId,
            IReadOnlyDictionary<Guid, List<NodeViewModel>> NodesToMoveByLayoutNodeId);

        /// <summary>
        /// Value equality of this record lets Distinct in CreateLayoutContext merge identical
        /// links.
        /// </summary>
        private sealed record LayoutConnection(Guid StartNodeId, Guid EndNodeId, Guid StartPortId);

        /// <summary>
        /// Every shift in PlaceNodeRecursive moves Top and Bottom by the same amount, so Bottom
        /// stays Top + Height.
        /// </summary>
        private sealed record GroupInterval(Guid StartPortId, List<(NodeViewModel child, double height)> Rows, double Height, double Anchor, double Top, double Bottom);
    }
}
