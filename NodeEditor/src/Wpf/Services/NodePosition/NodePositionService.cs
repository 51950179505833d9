/*
 * Chooses a canvas position for a newly added node and writes it onto the node.
 * ApplyInitialPositionAsync resolves a dispatcher and calls CalculateInitialPositionAsync. That
 * method copies the existing nodes into immutable NodeSnapshot values on the dispatcher, then runs
 * the geometry search on a thread-pool task that reads only those copies. Align positions start
 * beyond the outermost node along one edge, and the others start beside an anchor node; in both
 * cases candidates step away from the start until a padded rectangle test finds free space or the
 * try limit runs out. With no existing nodes the fixed default point is used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using NodeEditor.Wpf.Enums;
using NodeEditor.ViewModels;

namespace NodeEditor.Wpf.Services.NodePosition
{
    public class NodePositionService : INodePositionService
    {
        private const double DefaultMargin = 70;
        private const double DefaultX = 50;
        private const double DefaultY = 50;
        /// <summary>
        /// Collides pads both rectangles by this amount, so two nodes need roughly 20 units (twice
        /// this value) of clear space between them to count as not colliding.
        /// </summary>
        private const double CollisionPadding = 10;
        /// <summary>
        /// Caps every stepping search; when it runs out, the last candidate is returned even though
        /// it still collides.
        /// </summary>
        private const int MaxSearchTries = 200;
        /// <summary>
        /// Near positions sit this far from the anchor instead of DefaultMargin, and they resolve
        /// collisions by moving vertically in NearVerticalStep increments under the larger
        /// NearVisualPadding.
        /// </summary>
        private const double NearHorizontalDistance = 160;
        private const double NearVerticalStep = 50;
        private const double NearVisualPadding = 25;
        private const int NearMaxTries = MaxSearchTries;

        public async Task ApplyInitialPositionAsync(NodeViewModel node,
            NodeEditor.Wpf.Enums.NodePosition position,
            IReadOnlyCollection<NodeViewModel> existingNodes,
            Guid? nearNodeId)
        {
            // Falls back to the calling thread's dispatcher when there is no running Application.
            Dispatcher dispatcher = GetDispatcher();

            if (dispatcher == null)
            {
                return;
            }

            (double x, double y) = await CalculateInitialPositionAsync(
                dispatcher,
                node.Width,
                node.Height,
                position,
                existingNodes,
                nearNodeId);

            // The position is written back on the dispatcher at Background priority. It reflects
            // the snapshot, so nodes added or moved while the search ran are not taken into
            // account.
            await dispatcher.InvokeAsync(() =>
            {
                node.X = x;
                node.Y = y;
            }, DispatcherPriority.Background);
        }

        public async Task<(double X, double Y)> CalculateInitialPositionAsync(
            Dispatcher dispatcher,
            double newNodeWidth,
            double newNodeHeight,
            NodeEditor.Wpf.Enums.NodePosition position,
            IReadOnlyCollection<NodeViewModel> existingNodes,
            Guid? nearNodeId)
        {
            // View-model properties are read on the dispatcher thread; everything after this works
            // on the copies.
            List<NodeSnapshot> snapshot = await dispatcher.InvokeAsync(() => GetNodesSnapshot(existingNodes),
                DispatcherPriority.Background);
            
            // There is nothing to avoid, so the default point is returned regardless of position
            // and nearNodeId.
            if (snapshot.Count == 0)
            {
                return (DefaultX, DefaultY);
            }

            return await Task.Run(() =>
            {
                // Align positions ignore nearNodeId and test collisions against every snapshot,
                // including groups and dummy nodes.
                if (IsAlignPosition(position))
                {
                    return FindAlignedPosition(
                        snapshot,
                        newNodeWidth,
                        newNodeHeight,
                        position,
                        CollisionPadding,
                        DefaultMargin,
                        MaxSearchTries);
                }

                NodeSnapshot? anchorNode = GetNode(snapshot, nearNodeId);

                if (anchorNode == null)
                {
                    return (DefaultX, DefaultY);
                }

                (double baseX, double baseY) =
                    GetBasePositionRelativeToAnchor(newNodeWidth, newNodeHeight, anchorNode.Value, position, DefaultMargin);

                // Only non-group nodes block placement here, so a node placed next to an anchor
                // may land inside a group's area.
                List<NodeSnapshot> collisionNodes = snapshot
                    .Where(x => !x.IsGroup)
                    .ToList();

                return FindNonCollidingPosition(collisionNodes,
                    baseX,
                    baseY,
                    newNodeWidth,
                    newNodeHeight,
                    position,
                    CollisionPadding,
                    MaxSearchTries);
            });
        }

        private static Dispatcher? GetDispatcher()
        {
            if (Application.Current?.Dispatcher != null)
            {
                return Application.Current.Dispatcher;
            }

            return Dispatcher.CurrentDispatcher;
        }

        /// <summary>
        /// Immutable copy of the layout-relevant fields of one node. Because it is a struct,
        /// GetNode compares a result against its default value to detect that no node matched.
        /// </summary>
        private readonly struct NodeSnapshot(
            Guid id,
            double x,
            double y,
            double width,
            double height,
            bool isSelected,
            bool isDummy,
            bool isGroup)
        {
            public Guid Id { get; } = id;

            public double X { get; } = x;
            public double Y { get; } = y;

            public double Width { get; } = width;
            public double Height { get; } = height;

            public bool IsSelected { get; } = isSelected;

            public bool IsDummy { get; } = isDummy;

            public bool IsGroup { get; } = isGroup;
        }

        /// <summary>
        /// The dummy and group flags come from the runtime type of each view model; null or empty
        /// input gives an empty list.
        /// </summary>
        private static List<NodeSnapshot> GetNodesSnapshot(IReadOnlyCollection<NodeViewModel>? existingNodes)
        {
            if (existingNodes == null || existingNodes.Count == 0)
            {
                return [];
            }

            return existingNodes
                .Select(node => new NodeSnapshot(
                    node.Id,
                    node.X,
                    node.Y,
                    node.Width,
                    node.Height,
                    node.IsSelected,
                    node is DummyMediaNodeViewModel,
                    node is GroupNodeViewModel
                ))
                .ToList();
        }

        /// <summary>
        /// Picks the anchor: with an id, the last node having that id; without one, the last
        /// selected node that is not a dummy. If that search finds nothing, the last node in the
        /// list is used, so an unknown id falls back to the last node rather than to the selection.
        /// Example: for [A, B selected, C] and no id the result is B; with nothing selected it is
        /// C.
        /// </summary>
        private static NodeSnapshot? GetNode(List<NodeSnapshot> nodes, Guid? nodeId)
        {
            if (nodes.Count == 0)
            {
                return null;
            }

            NodeSnapshot result = new NodeSnapshot();

            if (nodeId.HasValue)
            {
                result = nodes.Where(node => node.Id == nodeId).LastOrDefault();

                if (!result.Equals(default(NodeSnapshot)))
                {
                    return result;
                }
            }
            else
            {
                result = nodes.Where(node => node.IsSelected && !node.IsDummy).LastOrDefault();

                if (!result.Equals(default(NodeSnapshot)) && result.IsSelected == true)
                {
                    return result;
                }
            }

            return nodes.LastOrDefault();
        }

        /// <summary>
        /// Computes a starting point beside the anchor, centred on the shared axis. Example: for an
        /// anchor at (100, 200) sized 150×80 and a 120×60 node, Right gives (100+150+70,
        /// 200+(80-60)/2) = (320, 210), Left gives (-90, 210) and RightNear gives (410, 210).
        /// Random and unlisted positions go to the right of the anchor with tops aligned, without
        /// centring.
        /// </summary>
        private static (double X, double Y) GetBasePositionRelativeToAnchor(double newNodeWidth,
            double newNodeHeight,
            NodeSnapshot anchorNode,
            NodeEditor.Wpf.Enums.NodePosition position,
            double margin)
        {
            return position switch
            {
                NodeEditor.Wpf.Enums.NodePosition.Left => (anchorNode.X - newNodeWidth - margin,
                    anchorNode.Y + (anchorNode.Height - newNodeHeight) / 2),

                NodeEditor.Wpf.Enums.NodePosition.Right => (anchorNode.X + anchorNode.Width + margin,
                    anchorNode.Y + (anchorNode.Height - newNodeHeight) / 2),

                NodeEditor.Wpf.Enums.NodePosition.Top => (anchorNode.X + (anchorNode.Width - newNodeWidth) / 2,
                    anchorNode.Y - newNodeHeight - margin),

                NodeEditor.Wpf.Enums.NodePosition.Bottom => (anchorNode.X + (anchorNode.Width - newNodeWidth) / 2,
                    anchorNode.Y + anchorNode.Height + margin),

                NodeEditor.Wpf.Enums.NodePosition.Random => (anchorNode.X + anchorNode.Width + margin, anchorNode.Y),

                NodeEditor.Wpf.Enums.NodePosition.RightNear => (anchorNode.X + anchorNode.Width + NearHorizontalDistance,
                    anchorNode.Y + (anchorNode.Height - newNodeHeight) / 2),

                NodeEditor.Wpf.Enums.NodePosition.LeftNear => (anchorNode.X - newNodeWidth - NearHorizontalDistance,
                    anchorNode.Y + (anchorNode.Height - newNodeHeight) / 2),

                _ => (anchorNode.X + anchorNode.Width + margin, anchorNode.Y)
            };
        }

        /// <summary>
        /// Near positions keep X fixed and zigzag vertically; the others step in whole node-sized
        /// increments along the requested direction.
        /// </summary>
        private static (double X, double Y) FindNonCollidingPosition(List<NodeSnapshot> nodes,
            double baseX,
            double baseY,
            double width,
            double height,
            NodeEditor.Wpf.Enums.NodePosition position,
            double collisionPadding,
            int maxTries)
        {
            if (nodes.Count == 0)
            {
                return (baseX, baseY);
            }

            if (IsNearPosition(position))
            {
                if (!Collides(nodes, baseX, baseY, width, height, NearVisualPadding))
                {
                    return (baseX, baseY);
                }

                double x = baseX;
                double y = baseY;
                int tryIndex = 0;
                int direction = 1;
                int step = 0;

                // Offsets alternate and grow: +50, -100, +150, -200 and so on relative to baseY,
                // so the search spreads above and below the start.
                while (Collides(nodes, x, y, width, height, NearVisualPadding) && tryIndex < NearMaxTries)
                {
                    step++;
                    y = baseY + direction * step * NearVerticalStep;
                    direction *= -1;
                    tryIndex++;
                }

                return (x, y);
            }

            if (!Collides(nodes, baseX, baseY, width, height, collisionPadding))
            {
                return (baseX, baseY);
            }

            // Each step equals the new node's extent plus DefaultMargin, so each candidate clears
            // the previous one. For a 120-wide node moving Right, candidates sit 190, 380 and so
            // on to the right of baseX. Top, Bottom, Random and other positions use height instead
            // of width.
            double stepSize = position is Enums.NodePosition.Left or Enums.NodePosition.Right
                ? width + DefaultMargin
                : height + DefaultMargin;

            (double dx, double dy) = position switch
            {
                Enums.NodePosition.Left => (-1, 0),
                Enums.NodePosition.Right => (1, 0),
                Enums.NodePosition.Top => (0, -1),
                Enums.NodePosition.Bottom => (0, 1),
                _ => (1, 0)
            };

            for (int i = 1; i <= maxTries; i++)
            {
                double x = baseX + dx * i * stepSize;
                double y = baseY + dy * i * stepSize;

                if (!Collides(nodes, x, y, width, height, collisionPadding))
                {
                    return (x, y);
                }
            }

            return (
                baseX + dx * maxTries * stepSize,
                baseY + dy * maxTries * stepSize
            );
        }

        private static bool IsNearPosition(Enums.NodePosition position)
        {
            return position is Enums.NodePosition.RightNear or Enums.NodePosition.LeftNear;
        }

        private static bool IsAlignPosition(Enums.NodePosition position)
        {
            return position is
                Enums.NodePosition.AlignLeft or
                Enums.NodePosition.AlignRight or
                Enums.NodePosition.AlignTop or
                Enums.NodePosition.AlignBottom;
        }

        /// <summary>
        /// Dummy nodes cannot serve as the edge node but still block positions, since collisions
        /// are tested against the full list.
        /// </summary>
        private static (double X, double Y) FindAlignedPosition(
            List<NodeSnapshot> nodes,
            double newNodeWidth,
            double newNodeHeight,
            NodeEditor.Wpf.Enums.NodePosition position,
            double collisionPadding,
            double margin,
            int maxTries)
        {
            List<NodeSnapshot> alignNodes = nodes.Where(node => !node.IsDummy).ToList();

            // If every node is a dummy there is no edge to align to, so the default point is used.
            if (alignNodes.Count == 0)
            {
                return (DefaultX, DefaultY);
            }

            NodeSnapshot edgeNode = GetEdgeNode(alignNodes, position);
            (double x, double y) = GetAlignedBasePosition(edgeNode, newNodeWidth, newNodeHeight, position, margin);

            if (!Collides(nodes, x, y, newNodeWidth, newNodeHeight, collisionPadding))
            {
                return (x, y);
            }

            (double stepX, double stepY) = GetAlignedSearchStep(newNodeWidth, newNodeHeight, position, margin);

            for (int i = 1; i <= maxTries; i++)
            {
                double nextX = x + stepX * i;
                double nextY = y + stepY * i;

                if (!Collides(nodes, nextX, nextY, newNodeWidth, newNodeHeight, collisionPadding))
                {
                    return (nextX, nextY);
                }
            }

            return (x + stepX * maxTries, y + stepY * maxTries);
        }

        /// <summary>
        /// Selects the outermost node on the requested side: leftmost left edge, rightmost right
        /// edge, topmost top edge or lowest bottom edge. Ties are broken by the smaller Y for
        /// left/right and the smaller X for top/bottom. The list is non-empty here because
        /// FindAlignedPosition checks it first, so First cannot throw.
        /// </summary>
        private static NodeSnapshot GetEdgeNode(List<NodeSnapshot> nodes, NodeEditor.Wpf.Enums.NodePosition position)
        {
            return position switch
            {
                NodeEditor.Wpf.Enums.NodePosition.AlignLeft => nodes
                    .OrderBy(node => node.X)
                    .ThenBy(node => node.Y)
                    .First(),

                NodeEditor.Wpf.Enums.NodePosition.AlignRight => nodes
                    .OrderByDescending(node => node.X + node.Width)
                    .ThenBy(node => node.Y)
                    .First(),

                NodeEditor.Wpf.Enums.NodePosition.AlignTop => nodes
                    .OrderBy(node => node.Y)
                    .ThenBy(node => node.X)
                    .First(),

                NodeEditor.Wpf.Enums.NodePosition.AlignBottom => nodes
                    .OrderByDescending(node => node.Y + node.Height)
                    .ThenBy(node => node.X)
                    .First(),

                _ => nodes.Last()
            };
        }

        /// <summary>
        /// AlignLeft and AlignRight place the node below the edge node with left or right edges
        /// flush; AlignTop and AlignBottom place it to the right with top or bottom edges flush.
        /// Example: for an edge node at (100, 200) sized 150×80 and a 120×60 node, AlignRight gives
        /// (100+150-120, 200+80+70) = (130, 350).
        /// </summary>
        private static (double X, double Y) GetAlignedBasePosition(NodeSnapshot edgeNode,
            double newNodeWidth,
            double newNodeHeight,
            NodeEditor.Wpf.Enums.NodePosition position,
            double margin)
        {
            return position switch
            {
                NodeEditor.Wpf.Enums.NodePosition.AlignLeft => (edgeNode.X, edgeNode.Y + edgeNode.Height + margin),
                NodeEditor.Wpf.Enums.NodePosition.AlignRight => (edgeNode.X + edgeNode.Width - newNodeWidth,
                    edgeNode.Y + edgeNode.Height + margin),
                NodeEditor.Wpf.Enums.NodePosition.AlignTop => (edgeNode.X + edgeNode.Width + margin, edgeNode.Y),
                NodeEditor.Wpf.Enums.NodePosition.AlignBottom => (edgeNode.X + edgeNode.Width + margin,
                    edgeNode.Y + edgeNode.Height - newNodeHeight),
                _ => (DefaultX, DefaultY)
            };
        }

        /// <summary>
        /// Left/right alignments search downwards one node height plus margin at a time, and
        /// top/bottom alignments search rightwards one width plus margin at a time. Either way the
        /// flush edge is kept while moving away from the edge node.
        /// </summary>
        private static (double X, double Y) GetAlignedSearchStep(double newNodeWidth,
            double newNodeHeight,
            NodeEditor.Wpf.Enums.NodePosition position,
            double margin)
        {
            return position switch
            {
                NodeEditor.Wpf.Enums.NodePosition.AlignLeft or NodeEditor.Wpf.Enums.NodePosition.AlignRight =>
                    (0, newNodeHeight + margin),
                NodeEditor.Wpf.Enums.NodePosition.AlignTop or NodeEditor.Wpf.Enums.NodePosition.AlignBottom =>
                    (newNodeWidth + margin, 0),
                _ => (0, 0)
            };
        }

        /// <summary>
        /// Inflates both rectangles by the padding, so the effective clearance is twice the
        /// padding. The first overlap ends the scan.
        /// </summary>
        private static bool Collides(List<NodeSnapshot> nodes, double x, double y, double width, double height,
            double padding)
        {
            Rect newRect = CreateRect(x, y, width, height, padding);

            foreach (NodeSnapshot node in nodes)
            {
                Rect existingRect = CreateRect(node.X, node.Y, node.Width, node.Height, padding);

                if (newRect.IntersectsWith(existingRect))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Grows the rectangle by padding on every side: (10, 10, 100, 50) with padding 10 becomes
        /// (0, 0, 120, 70).
        /// </summary>
        private static Rect CreateRect(double x, double y, double width, double height, double padding)
        {
            return new Rect(
                x - padding,
                y - padding,
                width + padding * 2,
                height + padding * 2);
        }
    }
}
