/*
 * Works out which track edges a signal mast faces and flags nodes whose clear indications clash.
 * FacesBeyondIncoming and DepartsBackAlong both start from FirstHops, which resolves the mast's
 * facing port first by port name and then by compass bearing over grid coordinates.
 * ExplicitlyOpposes is the name-only fallback used when no first hop resolves. FindConflicts works
 * on evaluation states keyed by node and uses a mast-to-node map to follow MutualMast criteria.
 */
using System.Text.Json;
using NorraTia.Domain.Enums.RenvaTor;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

internal sealed record SignalMastDefinition(
    Guid MastId,
    Guid NodeId,
    string FacingPort,
    string Role,
    bool IsAdvance,
    int HeadCount,
    JsonElement Data)
{
    internal string Face { get; init; }
    internal SignalLogicKind SignalLogic { get; init; }
    internal SignalAttachmentDefinition? Attachment { get; init; }
    internal bool IsVirtual { get; init; }
    internal bool IsInternal { get; init; }
    internal Guid? CellId { get; init; }
}

internal static class SignalMastFacingResolver
{
    internal static bool FacesBeyondIncoming(
        SignalTopologyMast mast,
        SignalTopologyEdge incoming,
        IReadOnlyList<SignalTopologyEdge> incident,
        IReadOnlyDictionary<string, SignalTopologyNode> nodes)
    {
        var firstHops = FirstHops(mast, incident, nodes);
        // Only when no first hop resolves does it compare compass names: facing "E" (0) against
        // incoming port "west" (4) gives (0+4)%8 == 4, so the mast opposes.
        return firstHops.Any(edge => edge.Id != incoming.Id) ||
            (firstHops.Count == 0 &&
                ExplicitlyOpposes(mast.FacingPort, incoming.PortAt(mast.NodeId)));
    }

    internal static bool DepartsBackAlong(
        SignalTopologyMast mast,
        SignalTopologyEdge incoming,
        IReadOnlyList<SignalTopologyEdge> incident,
        IReadOnlyDictionary<string, SignalTopologyNode> nodes)
    {
        var firstHops = FirstHops(mast, incident, nodes);
        // An unresolved facing, with no first hops, yields false here rather than counting as
        // departing back.
        return firstHops.Count > 0 && firstHops.All(edge => edge.Id == incoming.Id);
    }

    internal static bool ExplicitlyOpposes(string facing, string departure)
    {
        // Bearings count eighths of a circle anticlockwise from east; any unrecognised text gives
        // -1, which makes the check false.
        static int Bearing(string value) => value.Trim().ToLowerInvariant() switch
        {
            "east" or "e" => 0,
            "ne" or "northeast" or "north-east" => 1,
            "north" or "n" => 2,
            "nw" or "northwest" or "north-west" => 3,
            "west" or "w" => 4,
            "sw" or "southwest" or "south-west" => 5,
            "south" or "s" => 6,
            "se" or "southeast" or "south-east" => 7,
            _ => -1,
        };

        var facingBearing = Bearing(facing);
        var departureBearing = Bearing(departure);
        return facingBearing >= 0 && departureBearing >= 0 &&
            (facingBearing + 4) % 8 == departureBearing;
    }

    internal static IReadOnlyList<SignalTopologyEdge> FirstHops(
        SignalTopologyMast mast,
        IReadOnlyList<SignalTopologyEdge> incident,
        IReadOnlyDictionary<string, SignalTopologyNode> nodes)
    {
        // An empty facing port treats every incident edge as a first hop.
        if (mast.FacingPort.Length == 0) return incident;
        var explicitPort = incident
            .Where(edge => string.Equals(edge.PortAt(mast.NodeId), mast.FacingPort,
                StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // A literal port-name match wins over any geometric reading of the facing.
        if (explicitPort.Length > 0) return explicitPort;

        // Only these eight abbreviations resolve geometrically; anything else, including full
        // names, returns no hops.
        var bearing = mast.FacingPort.Trim().ToUpperInvariant() switch
        {
            "E" => 0d,
            "NE" => 45d,
            "N" => 90d,
            "NW" => 135d,
            "W" => 180d,
            "SW" => 225d,
            "S" => 270d,
            "SE" => 315d,
            _ => (double?)null,
        };
        if (bearing is null) return [];
        var origin = nodes[mast.NodeId];
        var candidates = new List<(SignalTopologyEdge Edge, double Difference)>();
        foreach (var edge in incident)
        {
            var destination = nodes[edge.OtherEnd(mast.NodeId)];
            var dx = (long)destination.GridX - origin.GridX;
            // Y is negated so that a smaller GridY counts as north, which puts N at 90 degrees for
            // Atan2.
            var inverseDy = -((long)destination.GridY - origin.GridY);
            // A destination on the same grid cell has no direction, so it is skipped.
            if (dx == 0 && inverseDy == 0) continue;
            // Abs then %360 folds the difference, e.g. a southward edge at -90 against SE (315)
            // gives |-405| % 360 = 45; a north-east edge (dx=1, inverseDy=1, 45) against N gives
            // 45, both within the 67.5 window.
            var delta = Math.Abs(Math.Atan2(inverseDy, dx) * 180d / Math.PI - bearing.Value) % 360d;
            if (delta > 180d) delta = 360d - delta;
            if (delta < 67.5d) candidates.Add((edge, delta));
        }

        if (candidates.Count == 0) return [];
        var nearest = candidates.Min(candidate => candidate.Difference);
        var closest = candidates.Where(candidate => candidate.Difference <= nearest + 0.000001d).ToArray();
        // A tie within 1e-6 between edges is treated as ambiguous and resolves to no hops.
        if (closest.Length != 1) return [];
        var port = closest[0].Edge.PortAt(mast.NodeId);
        // The chosen edge's port must be non-empty and used by exactly one incident edge;
        // otherwise no hop is returned.
        var sharesPort = port.Length > 0 && incident.Count(edge =>
            string.Equals(edge.PortAt(mast.NodeId), port, StringComparison.OrdinalIgnoreCase)) == 1;
        return sharesPort ? [closest[0].Edge] : [];
    }
}

internal sealed record SignalMovableObservation(
    Guid NodeId,
    string ConfigurationSha256,
    bool Confirmed,
    bool Moving,
    string PortA,
    string PortB,
    SignalPositionSource Source,
    SensorInputKey? Input = null,
    Guid? InputEpoch = null);

internal static class SignalMutualExclusion
{
    /// <summary>
    /// Finds the nodes whose non-Stop indications conflict with each other through a MutualMast criterion.
    /// </summary>
    internal static IReadOnlySet<Guid> FindConflicts(
        IReadOnlyDictionary<Guid, SignalEvaluationState> next,
        IReadOnlyDictionary<Guid, Guid> mastNodes)
    {
        var conflicts = new HashSet<Guid>();
        // Only non-Stop states take part, and both ends of a clash go into the set, so mutual
        // references still give each node once.
        foreach (var pair in next.Where(pair => !pair.Value.Indication.Result.IsStop))
        {
            var criteria = pair.Value.SelectedRelation?.Criteria
                .Where(criterion => criterion.Kind == "MutualMast")
                ?? [];
            // TargetId is parsed as a mast id, mapped to its node, and that node's state is looked
            // up in next; a failure at any step skips the criterion.
            foreach (var criterion in criteria)
                if (Guid.TryParse(criterion.TargetId, out var targetId) &&
                    mastNodes.TryGetValue(targetId, out var nodeId) &&
                    next.TryGetValue(nodeId, out var opposing) &&
                    !opposing.Indication.Result.IsStop)
                {
                    conflicts.Add(pair.Key);
                    conflicts.Add(nodeId);
                }
        }

        return conflicts;
    }
}
