/*
 * Decides whether a route may pass a junction node by comparing the turnout positions that its
 * entering and outgoing edges require there. StatesAt maps an edge's textual constraints to
 * positions keyed by point index, and Admits and Facing then compare those maps.
 */
using System.Linq;
using RenvaTor.Runtime.Contracts;
using NorraTia.Domain.Enums.RenvaTor;
namespace RenvaTor.Runtime.Core;
internal static class JunctionTraversal
{
    internal delegate bool PointResolver(string turnoutCellId, out TurnoutIdentity point);
    /// <summary>
    /// Alignment check that accepts every entering edge.
    /// </summary>
    internal static readonly Func<RuntimeGraphEdge, bool> AdmittedOnPath = _ => true;
    internal static bool Admits(Guid junctionNodeId, RuntimeGraphEdge entering, RuntimeGraphEdge outgoing, PointResolver resolve, Func<RuntimeGraphEdge, bool> enteringAligned)
    {
        var incoming = entering is null ? new Dictionary<int, TurnoutPosition>() : StatesAt(entering, junctionNodeId, resolve);
        var outbound = StatesAt(outgoing, junctionNodeId, resolve);
        // Edges with no turnout constraints at this node are refused.
        if (incoming.Count == 0 && outbound.Count == 0) return false;
        if (incoming.Count != 0 && !enteringAligned(entering!)) return false;
        // When both sides constrain points, they must share at least one point and agree on every
        // shared one with a known position: incoming {0: Normal} with outbound {0: Reverse} is
        // refused.
        return incoming.Count == 0 || outbound.Count == 0 || (incoming.Keys.Any(outbound.ContainsKey) && incoming.All(row => !outbound.TryGetValue(row.Key, out var position) || (position == row.Value && position != TurnoutPosition.Unknown)));
    }
    internal static bool Facing(Guid junctionNodeId, RuntimeGraphEdge entering, RuntimeGraphEdge outgoing, PointResolver resolve)
        => (entering is null || StatesAt(entering, junctionNodeId, resolve).Count == 0)
           && StatesAt(outgoing, junctionNodeId, resolve).Count != 0;
    internal static Dictionary<int, TurnoutPosition> StatesAt(RuntimeGraphEdge edge, Guid junctionNodeId, PointResolver resolve)
    {
        var states = new Dictionary<int, TurnoutPosition>();
        foreach (var constraint in edge.RequiredTurnoutStates)
        {
            if (!resolve(constraint.TurnoutCellId, out var point) || point.NodeId != junctionNodeId) continue;
            var position = constraint.RequiredState.ToLowerInvariant() switch
            {
                "normal" or "closed" or "straight" => TurnoutPosition.Normal,
                "reverse" or "thrown" or "diverging" => TurnoutPosition.Reverse,
                _ => TurnoutPosition.Unknown
            };
            // Conflicting requirements on one point collapse to Unknown, which Admits never
            // accepts when both edges constrain that point.
            states[point.Points] = states.TryGetValue(point.Points, out var existing) && existing != position
                ? TurnoutPosition.Unknown
                : position;
        }
        return states;
    }
}
