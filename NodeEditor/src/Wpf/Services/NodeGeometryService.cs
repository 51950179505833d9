/*
 * Returns node rectangles and checks whether one node lies inside a group node. Rectangles come
 * from a resolver delegate set from outside, looked up by node id. GetNodeBounds falls back to the
 * view model's X, Y, Width and Height when no resolver is set or the resolver returns null.
 */
namespace NodeEditor.Wpf.Services;

using NodeEditor.ViewModels;
using System;
using System.Windows;

/// <summary>
/// Computes node bounds and node hierarchy containment checks.
/// </summary>
internal static class NodeGeometryService
{
    /// <summary>
    /// Shared process-wide and null until SetNodeBoundsResolver is called; passing null clears it.
    /// </summary>
    private static Func<Guid, Rect?>? _nodeBoundsResolver;

    public static void SetNodeBoundsResolver(Func<Guid, Rect?>? nodeBoundsResolver)
    {
        _nodeBoundsResolver = nodeBoundsResolver;
    }

    public static Rect GetNodeBounds(NodeViewModel node)
    {
        return _nodeBoundsResolver?.Invoke(node.Id) ?? new Rect(node.X, node.Y, node.Width, node.Height);
    }

    public static bool IsNodeInsideGroupNode(NodeViewModel groupNode, NodeViewModel node)
    {
        if (groupNode.Id == node.Id || groupNode is not GroupNodeViewModel)
            return false;

        // There is no fallback here. Without a resolver, or when either id resolves to null, the
        // result is false.
        var groupRect = _nodeBoundsResolver?.Invoke(groupNode.Id);
        var nodeRect = _nodeBoundsResolver?.Invoke(node.Id);

        // Rect.Contains(Rect) needs the whole node rectangle inside the group rectangle. Touching
        // edges still count as inside.
        if (groupRect.HasValue && nodeRect.HasValue)
            return groupRect.Value.Contains(nodeRect.Value);

        return false;
    }
}
