using System.Windows;
using NodeEditor.ViewModels;

namespace NodeEditor.Wpf.Models;

/// <summary>
/// Describes a requested action for a node, including the node and the action identifier to be performed.
/// </summary>
/// <remarks>This class is typically used to encapsulate the information required to request an action on a
/// specific node from a node editor.</remarks>
public sealed class NodeActionRequest(NodeViewModel node, string actionId)
{
    /// <summary>
    /// Gets the <see cref="NodeViewModel"/> that represents a single node in the node editor.
    /// </summary>
    public NodeViewModel Node { get; } = node;
    /// <summary>
    /// Gets the unique identifier that represents the specified action.
    /// </summary>
    public string ActionId { get; } = actionId;
}
