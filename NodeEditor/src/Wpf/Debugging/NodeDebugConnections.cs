/*
 * Gives a debug view a way to query and remove connections by port id, while keeping the port view
 * models consistent with what remains. Both methods read the connection collection passed to the
 * constructor, and DisconnectPort also changes it. After removing connections, DisconnectPort
 * walks the ports of the given nodes and resets their connected state. Input ports then take their
 * value from the source port of the last remaining connection.
 */
using NodeEditor.Models;
using NodeEditor.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NodeEditor.Wpf.Debugging
{
    public sealed class NodeDebugConnections  
    {
        /// <summary>
        /// Enumerated afresh on each DisconnectPort call, so every call sees whatever ports the
        /// nodes hold at that moment.
        /// </summary>
        private readonly IEnumerable<NodeViewModel> _nodes;
        /// <summary>
        /// Shared with the caller and changed in place by DisconnectPort.
        /// </summary>
        private readonly ICollection<Connection> _connections;

        public NodeDebugConnections(
            IEnumerable<NodeViewModel> nodes,
            ICollection<Connection> connections)
        {
            _nodes = nodes
                ?? throw new ArgumentNullException(nameof(nodes));

            _connections = connections
                ?? throw new ArgumentNullException(nameof(connections));
        }

        /// <summary>
        /// A port counts as connected if it is at either end of any connection, so direction is
        /// ignored.
        /// </summary>
        public bool IsPortConnected(Guid portId)
        {
            return _connections.Any(connection =>
                connection.StartPortId == portId ||
                connection.EndPortId == portId);
        }

        public void DisconnectPort(Guid portId)
        {
            // Copied into an array first, because the loop below removes these items from the
            // collection being filtered.
            var relevantConnections = _connections
                .Where(connection =>
                    connection.StartPortId == portId ||
                    connection.EndPortId == portId)
                .ToArray();

            // Collects both ends of every removed connection, plus the port itself so it is reset
            // even when it had no connections. For example, disconnecting output O that is linked
            // to I1 and I2 gives {O, I1, I2}.
            var affectedPortIds = relevantConnections
                .SelectMany(connection => new[]
                {
                    connection.StartPortId,
                    connection.EndPortId
                })
                .Append(portId)
                .ToHashSet();

            var allPorts = _nodes
                .SelectMany(node => node.Ports)
                .ToArray();

            foreach (var connection in relevantConnections)
            {
                _connections.Remove(connection);
            }

            // Only the affected ports are recomputed, and only against the connections that remain
            // after removal.
            foreach (var port in allPorts.Where(port =>
                affectedPortIds.Contains(port.Id)))
            {
                var isConnected = _connections.LastOrDefault(connection =>
                    connection.StartPortId == port.Id ||
                    connection.EndPortId == port.Id) != null;

                port.IsConnected = isConnected;

                if (port.Type == Wpf.Enums.PortType.Input)
                {
                    var connection = _connections.LastOrDefault(connection =>
                        connection.StartPortId == port.Id ||
                        connection.EndPortId == port.Id);

                    // An input with no remaining connection loses both its value and its CustomId.
                    if (connection == null)
                    {
                        port.Value = null;
                        port.CustomId = null;
                        continue;
                    }

                    // Takes the far end of the last remaining connection. If I1 is still linked to
                    // O2, I1 takes O2's Value and CustomId.
                    var sourceId = connection.StartPortId == port.Id
                        ? connection.EndPortId
                        : connection.StartPortId;

                    var sourceOutput = allPorts.FirstOrDefault(candidate =>
                        candidate.Id == sourceId);

                    // If no port with that id exists among the nodes, the input keeps its current
                    // values.
                    if (sourceOutput != null)
                    {
                        port.Value = sourceOutput.Value;
                        port.CustomId = sourceOutput.CustomId;
                    }
                }
            }
        }
    }
}
