/*
 * Turns board turnouts, signals and Control Points into the sections of a CTC machine panel, and
 * says which route the confirmed turnout positions describe. Build first gives each turnout to at
 * most one Control Point and gathers the rest into clusters of touching turnouts. It then orders
 * all sections by average column, numbers the levers, and splits each Control Point's routes into
 * left and right by where their entrance signal stands. MatchRoute reads a column built that way,
 * comparing route settings with confirmed words looked up by canonical identity. Position,
 * ThreeWayLeg and ConfirmedOf share one normal/reverse/left/right vocabulary. Layout problems are
 * collected as string codes in the returned error list, and match failures come back as one of the
 * three code constants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorraTia.Domain.RenvaTor.ConfigJson;

namespace NorraTia.RenvaTor.Rendering;

/// Pure layout + read-only rules of one US CTC machine — the UI-free core. Sections,
/// lever numbers and route directions are derived from the board's turnouts, signals
/// and Control Points; every failure is collected in the layout's error list.
public static class UsCtcMachine
{
    /// <summary>
    /// Failure codes that MatchRoute places in its UsCtcMachineMatch when no single route can be
    /// named.
    /// </summary>
    public const string NoRouteForLevers = "ctc_machine_no_route_for_levers";
    public const string RouteAmbiguous = "ctc_machine_route_ambiguous";
    public const string NoRouteThatWay = "ctc_machine_no_route_that_way";

    /// Section order = board order, leftmost first.
    public static UsCtcMachineLayout Build(
        IReadOnlyList<UsCtcMachineTurnout> turnouts,
        IReadOnlyList<UsCtcMachineSignal> signals,
        IReadOnlyList<UsCtcMachineControlPoint> controlPoints,
        CtcMachineConfig settings)
    {
        ArgumentNullException.ThrowIfNull(turnouts);
        ArgumentNullException.ThrowIfNull(signals);
        ArgumentNullException.ThrowIfNull(controlPoints);
        // A null settings object is replaced by defaults, while the three lists must not be null.
        settings ??= new CtcMachineConfig();
        var errors = new List<string>();

        // Duplicate node ids keep only their first entry, so later duplicate turnouts or signals
        // are ignored here.
        var turnoutByNode = turnouts.GroupBy(static t => t.NodeId)
            .ToDictionary(static g => g.Key, static g => g.First());
        var signalCols = signals.GroupBy(static s => s.NodeId)
            .ToDictionary(static g => g.Key, static g => g.First().Col);

        // Turnouts named by a Control Point's routes belong to that Control Point.
        var owner = new Dictionary<Guid, UsCtcMachineControlPoint>();
        // Sorting by name and then by id fixes which Control Point claims a shared turnout first:
        // the earlier one keeps it and the later one only produces an error.
        var cps = controlPoints.OrderBy(static cp => cp.Name, StringComparer.Ordinal)
            .ThenBy(static cp => cp.Id).ToList();
        foreach (var cp in cps)
        {
            foreach (var node in cp.Routes.SelectMany(static r => r.TurnoutSettings.Keys)
                         .Select(static key => NodeOf(key)).OfType<Guid>().Distinct())
            {
                // Route keys naming turnouts that are not on the board are skipped, so those
                // turnouts get no owner.
                if (!turnoutByNode.ContainsKey(node))
                {
                    continue;
                }

                if (owner.TryGetValue(node, out UsCtcMachineControlPoint? prior))
                {
                    if (prior.Id != cp.Id)
                    {
                        // The error names the node, the Control Point that keeps it and the one
                        // that lost it.
                        errors.Add($"ctc_machine_turnout_in_two_control_points:{node:D}:{prior.Id:D}:{cp.Id:D}");
                    }
                }
                else
                {
                    owner[node] = cp;
                }
            }
        }

        // Titled sections: one per Control Point, then one per cluster of loose turnouts.
        var titled = new List<(string Key, Guid? MachineId, string? Fallback,
            List<UsCtcMachineTurnout> Turnouts, double Col,
            UsCtcMachineControlPoint? Cp)>();
        foreach (var cp in cps)
        {
            List<UsCtcMachineTurnout> own = turnouts
                .Where(t => owner.TryGetValue(t.NodeId, out UsCtcMachineControlPoint? o) && o.Id == cp.Id)
                .DistinctBy(static t => t.NodeId).ToList();
            List<int> entrance = cp.Routes
                .Select(r => signalCols.TryGetValue(r.EntranceSignalNodeId, out int signalCol) ? signalCol : (int?)null)
                .OfType<int>().ToList();
            // The section column is the mean of its owned turnouts, so turnouts at columns 4 and 7
            // give 5.5. With no owned turnout it falls back to the entrance signals.
            double? col = own.Count > 0 ? own.Average(static t => t.Col)
                : entrance.Count > 0 ? entrance.Average() : null;
            if (col is null)
            {
                // A Control Point with neither owned turnouts nor placed entrance signals gets no
                // section at all.
                errors.Add($"ctc_machine_control_point_not_on_board:{cp.Id:D}");
                continue;
            }

            titled.Add((
                CtcMachineConfig.ControlPointKey(cp.Id), cp.Id, cp.Name, own, col.Value, cp));
        }

        // Unowned turnouts become their own sections without a Control Point, one section per
        // cluster of touching cells.
        foreach (List<UsCtcMachineTurnout> cluster in
                 Clusters(turnouts.Where(t => !owner.ContainsKey(t.NodeId)).DistinctBy(static t => t.NodeId).ToList()))
        {
            titled.Add((
                CtcMachineConfig.ControlPointKey(cluster.Select(static t => t.NodeId)),
                null, null, cluster, cluster.Average(static t => t.Col), null));
        }

        // Ties on column are broken by key in ordinal order, so the layout comes out the same on
        // every run.
        List<(string Key, Guid? MachineId, string? Fallback,
            List<UsCtcMachineTurnout> Turnouts, double Col,
            UsCtcMachineControlPoint? Cp)> ordered = titled
            .OrderBy(static d => d.Col)
            .ThenBy(static d => d.Key, StringComparer.Ordinal).ToList();
        var columns = new List<UsCtcMachineColumn>();
        // Lever numbers run across the whole machine rather than per section and advance by two
        // per turnout, giving 1, 3, 5 in board order.
        var tab = 1;
        var n = 1;
        foreach ((string key, Guid? machineId, string? fallback,
            List<UsCtcMachineTurnout> own, double col, UsCtcMachineControlPoint? cp) in ordered)
        {
            var levers = new List<UsCtcMachineLever>();
            foreach (UsCtcMachineTurnout tag in own.OrderBy(static t => t.Col)
                         .ThenBy(static t => t.Row).ThenBy(static t => t.NodeId))
            {
                // A three-way turnout carries two identities on one lever, its plain id and the id
                // plus "/2", which are the two forms ConfirmedOf distinguishes.
                levers.Add(new UsCtcMachineLever(
                    tab,
                    tag,
                    tag.ThreeWay
                        ? new[] { tag.NodeId.ToString("D"), tag.NodeId.ToString("D") + "/2" }
                        : new[] { tag.NodeId.ToString("D") }));
                tab += 2;
            }

            // Only sections without a name advance the counter, so loose clusters read CP 1, CP 2
            // in board order.
            string name = fallback ?? $"CP {n++}";
            var left = new List<UsCtcMachineRoute>();
            var right = new List<UsCtcMachineRoute>();
            // A route entered from the left of its section runs rightward. With the section at
            // 10.5, an entrance signal at column 8 lands the route in Right and one at column 12
            // lands it in Left. Clusters have no routes.
            foreach (UsCtcMachineRoute r in cp?.Routes ?? Array.Empty<UsCtcMachineRoute>())
            {
                // A missing entrance signal, or one in exactly the section's column, gives no
                // direction, so the route is left out and an error is recorded.
                if (!signalCols.TryGetValue(r.EntranceSignalNodeId, out int entranceCol) || entranceCol == col)
                {
                    errors.Add($"ctc_machine_route_direction_unknown:{r.RouteId:D}");
                    continue;
                }

                (entranceCol < col ? right : left).Add(r);
            }

            var dirs = new Dictionary<UsCtcMachineDirection, IReadOnlyList<UsCtcMachineRoute>>
            {
                [UsCtcMachineDirection.Left] = left,
                [UsCtcMachineDirection.Right] = right,
            };
            // The column is rounded away from zero, so 10.5 becomes 11.
            columns.Add(new UsCtcMachineColumn(
                key, machineId, settings.NameFor(key, name), (int)Math.Round(col, MidpointRounding.AwayFromZero), levers, dirs));
        }

        // Configured renames whose key matches no built section are reported, sorted so the output
        // does not vary.
        foreach (string orphan in (settings.Names?.Keys.AsEnumerable() ?? Array.Empty<string>())
                     .Where(key => columns.All(c => c.Key != key)).Order(StringComparer.Ordinal))
        {
            errors.Add("ctc_machine_rename_unmatched:" + orphan);
        }
        return new UsCtcMachineLayout(columns, settings.CodeButtonOn, errors);
    }

    /// <summary>
    /// The read-only route rule. Candidates: every route whose every turnout word
    /// equals the confirmed word; shortest path first; two tied on the shortest → error.
    /// Nothing here "selects" anything.
    /// </summary>
    public static UsCtcMachineMatch MatchRoute(
        UsCtcMachineColumn column, UsCtcMachineDirection direction, Func<string, string?> confirmed)
    {
        ArgumentNullException.ThrowIfNull(column);
        ArgumentNullException.ThrowIfNull(confirmed);
        // A direction that is missing or holds no routes is reported before any turnout is
        // checked.
        if (!column.Routes.TryGetValue(direction, out IReadOnlyList<UsCtcMachineRoute>? inDirection) ||
            inDirection.Count == 0)
        {
            return new UsCtcMachineMatch(null, NoRouteThatWay);
        }

        // A route qualifies only if every one of its settings equals the confirmed word once both
        // sides are normalised. An unknown confirmed position rules the route out, while a route
        // with no settings qualifies vacuously. Routes with no block count sort last.
        List<UsCtcMachineRoute> candidates = inDirection.Where(r => r.TurnoutSettings.All(
                s => Position(confirmed(CanonicalIdentity(s.Key))) is { } word && word == Position(s.Value)))
            .OrderBy(static r => r.PathBlockCount ?? int.MaxValue).ToList();
        if (candidates.Count == 0)
        {
            return new UsCtcMachineMatch(null, NoRouteForLevers);
        }

        // Only the two shortest candidates are compared: counts 3, 3, 5 are ambiguous while 3, 5,
        // 5 pick the first. Two routes without counts also tie.
        if (candidates.Count > 1 &&
            (candidates[0].PathBlockCount ?? int.MaxValue) == (candidates[1].PathBlockCount ?? int.MaxValue))
        {
            return new UsCtcMachineMatch(null, RouteAmbiguous);
        }

        return new UsCtcMachineMatch(candidates[0], null);
    }

    /// The common vocabulary of the route rule — normal/reverse, or
    /// left/right for the two anchor legs of a three-way.
    public static string? Position(string? word) =>
        word?.Trim().ToLowerInvariant() switch
        {
            "normal" or "closed" or "straight" => "Normal",
            "thrown" or "reverse" or "diverging" => "Reverse",
            "left" => "Left",
            "right" => "Right",
            _ => null,
        };

    /// A three-way route describes the frog's legs. This converts the two blade words
    /// into the frog's language: both normal is normal through the frog; normal then
    /// reverse is the right leg; reverse then normal is the left leg.
    public static string? ThreeWayLeg(string? firstPoints, string? secondPoints)
    {
        string? a = Position(firstPoints);
        string? b = Position(secondPoints);
        // Reverse on both blades, or any word outside the vocabulary, yields null.
        return a switch
        {
            "Normal" when b == "Normal" => "Normal",
            "Normal" when b == "Reverse" => "Right",
            "Reverse" when b == "Normal" => "Left",
            _ => null,
        };
    }

    /// The confirmed normal/reverse word of one route-setting identity (a plain node id or
    /// "<uuid>/2" of a three-way) from its node's confirmed position word (null when unknown).
    public static string? ConfirmedOf(string identity, Func<Guid, string?> nodePosition)
    {
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentNullException.ThrowIfNull(nodePosition);
        Guid? node = NodeOf(identity);
        // An identity that is not a Guid, or a node whose position is unknown, gives null.
        if (node is not Guid id || nodePosition(id) is not { } word)
        {
            return null;
        }

        // A three-way's second point reads the frog legs the other way round and has
        // no plain reverse position.
        var three = identity.Contains('/', StringComparison.Ordinal);
        // A node word of Left gives Reverse for the plain id and Normal for the second id, the
        // pair that ThreeWayLeg turns back into Left. Any slash in the identity marks it as the
        // second point.
        return Position(word) switch
        {
            "Normal" => three ? "Normal" : "Normal",
            "Reverse" => three ? null : "Reverse",
            "Left" => three ? "Normal" : "Reverse",
            "Right" => three ? "Reverse" : "Normal",
            _ => null,
        };
    }

    public static string CanonicalIdentity(string identity)
    {
        // Rewrites the Guid part in the same "D" form the lever identities use and keeps any
        // suffix from the slash on. Braced or upper-case Guids therefore match, and text that is
        // not a Guid passes through unchanged.
        int slash = identity.IndexOf('/');
        return Guid.TryParse(slash < 0 ? identity : identity[..slash], out Guid g)
            ? slash < 0 ? g.ToString("D") : g.ToString("D") + identity[slash..]
            : identity;
    }

    internal static Guid? NodeOf(string identity)
    {
        int slash = identity.IndexOf('/');
        // Splits the identity the same way as CanonicalIdentity but returns only the parsed node,
        // or null.
        return Guid.TryParse(slash < 0 ? identity : identity[..slash], out Guid g) ? g : null;
    }

    /// <summary>
    /// Groups turnouts that touch, diagonally included, into connected clusters.
    /// </summary>
    private static List<List<UsCtcMachineTurnout>> Clusters(List<UsCtcMachineTurnout> loose)
    {
        var clusters = new List<List<UsCtcMachineTurnout>>();
        // Thanks to this sort, each cluster is seeded from the leftmost remaining turnout, and the
        // topmost one if several share that column.
        List<UsCtcMachineTurnout> remaining = loose.OrderBy(static t => t.Col)
            .ThenBy(static t => t.Row).ThenBy(static t => t.NodeId).ToList();
        while (remaining.Count > 0)
        {
            var cluster = new List<UsCtcMachineTurnout> { remaining[0] };
            remaining.RemoveAt(0);
            // Iterating by index also scans members added during the loop, so clusters grow
            // transitively. Cells at (0,0), (1,1) and (2,0) join one cluster, while (5,0) starts
            // another.
            for (var i = 0; i < cluster.Count; i++)
            {
                foreach (UsCtcMachineTurnout t in remaining
                             .Where(t => Math.Abs(t.Col - cluster[i].Col) <= 1 &&
                                         Math.Abs(t.Row - cluster[i].Row) <= 1).ToList())
                {
                    remaining.Remove(t);
                    cluster.Add(t);
                }
            }

            clusters.Add(cluster);
        }

        return clusters;
    }
}
