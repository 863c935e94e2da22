/*
 * Turns one run's live facts into a verdict and reason for each exit end of a block. Observe reads
 * the block's ordered ends from the plan, and BaseOf works out each end in two steps: Walk follows
 * the graph from the end, then Decide applies the stops from topology, the next block and the exit
 * signal. Each result is cached per block and edge. Verdict turns that cached base into the final
 * answer, from the signal aspect or, with no signal, by looking one block further ahead through
 * the same cache. Only the memo is written; the plan, the run's Inputs and the turnout map are
 * only read.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

internal static partial class NativeBlockExitVerdicts
{
    /// <summary>
    /// One decision pass over the network. It owns the per-pass memo of the
    /// recursive exit walk; none of its state survives the run.
    /// </summary>
    private sealed class Pass
    {
        private readonly Plan plan;
        private readonly Inputs facts;
        /// <summary>
        /// Turnout readings keyed by parsed identity; Alignment looks points up here, and a missing
        /// key reads as unknown alignment.
        /// </summary>
        private readonly IReadOnlyDictionary<TurnoutIdentity, (bool IsKnown, bool IsThrown)> turnouts;

        // The exit walk's memo, keyed by the block it departs from and the
        // edge it departs by. Created and dropped per Calculate run: it
        // cannot share an alignment's line across observations, and it is
        // charged to exactly one run.
        private readonly Dictionary<(Guid, Guid), Base> bases = new();

        public Pass(
            Plan plan,
            Inputs facts,
            IReadOnlyDictionary<TurnoutIdentity, (bool IsKnown, bool IsThrown)> turnouts)
        {
            this.plan = plan;
            this.facts = facts;
            this.turnouts = turnouts;
        }

        /// <summary>
        /// Builds one block's observation. An end that is not an exit always gets a null verdict
        /// and reason. The early returns give every exit end the same pair.
        /// </summary>
        internal BlockExitObservation Observe(Guid block)
        {
            // Blocks without ordered ends have no mirror entry, so they get an empty array.
            var mirrored = plan.Mirrored.GetValueOrDefault(block, ImmutableArray<Guid>.Empty);
            // Without ordered ends, both slots are reported unknown whatever their exit flags,
            // because those flags come from the ends.
            if (!plan.Ends.TryGetValue(block, out var ends))
                return new BlockExitObservation(block, "unknown", "unknown", "block_ends_not_ordered", "block_ends_not_ordered");
            if (!facts.BlockFacts.TryGetValue(block, out var fact))
                return Both(block, ends, "unknown", "block_facts_unavailable", mirrored);
            // An end with no edge gets no base; Verdict then reads it as end of track or as
            // unordered. Both bases are built before the control test, even for non-exit ends,
            // because Controlled reads their signals.
            var first = ends.End1.EdgeId is { } edge1 ? BaseOf(block, edge1) : (Base?)null;
            var second = ends.End2.EdgeId is { } edge2 ? BaseOf(block, edge2) : (Base?)null;
            // A block with nothing claiming it gets no real verdict. The reason says whether that
            // is known (uncontrolled) or only assumed, because its trains are not known.
            if (!Controlled(block, fact, first, second))
            {
                return fact.TrainsKnown
                    ? Both(block, ends, "uncontrolled", "block_not_controlled", mirrored)
                    : Both(block, ends, "unknown", "block_trains_not_known", mirrored);
            }
            // Both ends are decided even when only one is reported.
            var (end1, reason1) = Verdict(block, ends.End1, first);
            var (end2, reason2) = Verdict(block, ends.End2, second);
            return new BlockExitObservation(
                block,
                ends.End1.IsExit ? end1 : null,
                ends.End2.IsExit ? end2 : null,
                ends.End1.IsExit ? reason1 : null,
                ends.End2.IsExit ? reason2 : null)
            { MirroredCellIds = mirrored };
        }

        /// <summary>
        /// Applies one verdict and reason to every exit end and leaves non-exit ends null.
        /// </summary>
        private static BlockExitObservation Both(
            Guid block,
            (End End1, End End2) ends,
            string verdict,
            string reason,
            ImmutableArray<Guid> mirrored)
        {
            return new BlockExitObservation(
                block,
                ends.End1.IsExit ? verdict : null,
                ends.End2.IsExit ? verdict : null,
                ends.End1.IsExit ? reason : null,
                ends.End2.IsExit ? reason : null)
            { MirroredCellIds = mirrored };
        }

        /// <summary>
        /// True when anything claims the block: its own trains, reservations or locks, an end lock
        /// slot whose text ends in ":Exit", or, at either end's signal, a hold or a locked route
        /// entered from that signal.
        /// </summary>
        private bool Controlled(Guid block, OrganizationSimulationAutomationBlockFact fact, Base? first, Base? second)
        {
            if (!fact.Trains.IsDefaultOrEmpty || !fact.ReservedBy.IsDefaultOrEmpty || !fact.Locks.IsDefaultOrEmpty)
                return true;
            if (fact.EndLocks.Any(slot => slot.EndsWith(":Exit", StringComparison.Ordinal)))
                return true;
            foreach (var end in new[] { first, second })
            {
                if (end?.Way.Signal is not { } signal)
                    continue;
                if (facts.Signals.TryGetValue(signal, out var indication) && indication.Held)
                    return true;
                if (RouteSet(signal))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Maps an edge to "End1" or "End2" of the block's ordered ends. Returns null when the
        /// block has no ordered ends or the edge is neither end.
        /// </summary>
        private string? EndName(Guid block, Guid? edge)
        {
            if (edge is not { } value || !plan.Ends.TryGetValue(block, out var ends))
                return null;
            return ends.End1.EdgeId == value ? "End1" : ends.End2.EdgeId == value ? "End2" : null;
        }

        /// <summary>
        /// True when some route entered at this signal is among the run's locked routes; a signal
        /// with no routes gives false.
        /// </summary>
        private bool RouteSet(Guid signal)
        {
            return plan.RouteEntrances.TryGetValue(signal, out var routes)
                   && routes.Any(facts.LockedRoutes.Contains);
        }

        /// <summary>
        /// The order of checks sets precedence: block lock, exit end lock, the walk's own decided
        /// stop or unknown, the exit signal's aspect, then the next block. The first one that
        /// applies wins.
        /// </summary>
        private (string Verdict, string Reason) Verdict(Guid block, End end, Base? value)
        {
            if (!facts.BlockFacts[block].Locks.IsDefaultOrEmpty)
                return ("stop", "block_locked");
            // The end lock is found by end name, so an edge with no name here skips this check.
            if (EndName(block, end.EdgeId) is { } endName
                && facts.BlockFacts[block].EndLocks.Contains(
                    BlockEndLockProtocol.Position(endName, "Exit")))
                return ("stop", "exit_block_end_locked");
            if (value is not { } way)
                return end.IsEndOfTrack
                    ? ("stop", "exit_end_of_track")
                    : ("unknown", "block_ends_not_ordered");
            // Reason is set whenever Verdict is, because Stop and Unknown always fill both.
            if (way.Verdict is not null)
                return (way.Verdict, way.Reason!);

            if (way.Way.Signal is { } protectedSignal)
            {
                // A missing indication reads unknown.
                return facts.Signals.TryGetValue(protectedSignal, out var indication)
                    ? NativeBlockExitVerdicts.FromSignal(indication.Aspect)
                    : ("unknown", "exit_signal_unknown");
            }

            // The walk ended at the next block with no protecting signal:
            // the next block decides.
            if (plan.Dark.Contains(way.Way.NextBlock))
                return ("approach", "next_block_dark");

            // Looks one block ahead, at the next block's edges other than the one the walk entered
            // by. Example: a next block with edges A (entered) and B gives [B], and the checks
            // continue along B. Zero edges means the train cannot leave, so approach; two or more
            // leave the onward way open, so unknown.
            var nextEdges = plan.Incident.GetValueOrDefault(way.Way.NextBlock, ImmutableArray<RuntimeGraphEdge>.Empty)
                .Where(edge => edge.Id != way.Way.EnteredBy).ToArray();
            if (nextEdges.Length == 0)
                return ("approach", "next_block_exit_stop");
            if (nextEdges.Length > 1)
                return ("unknown", "next_block_exit_unknown");

            // If that onward edge is a non-exit end of the next block, the train must stop there,
            // so approach.
            if (!ExitAllowed(way.Way.NextBlock, nextEdges[0].Id))
                return ("approach", "next_block_exit_stop");
            // Goes through the shared memo. Only one extra BaseOf is made here, because Walk and
            // Decide never call Verdict.
            var nextWay = BaseOf(way.Way.NextBlock, nextEdges[0].Id);
            // A missing fact, a lock on the next block or a stop decided for its onward way all
            // mean stopping in the next block, hence approach.
            if (!facts.BlockFacts.TryGetValue(way.Way.NextBlock, out var nextFact)
                || !nextFact.Locks.IsDefaultOrEmpty || nextWay.Verdict == "stop")
                return ("approach", "next_block_exit_stop");
            if (nextWay.Way.Signal is { } nextSignal
                && facts.Signals.TryGetValue(nextSignal, out var nextIndication)
                && FromSignal(nextIndication.Aspect).Verdict == "stop")
                return ("approach", "next_block_exit_stop");
            // An unknown onward way, or an onward signal with no indication, leaves the answer
            // unknown; only past all these is the path clear.
            if (nextWay.Verdict == "unknown"
                || (nextWay.Way.Signal is { } nextSignal2 && !facts.Signals.ContainsKey(nextSignal2)))
                return ("unknown", "next_block_exit_unknown");
            return ("clear", "exit_path_clear");
        }

        /// <summary>
        /// False only when the edge is an ordered end marked non-exit. Example: the edge equals
        /// End2 and End2.IsExit is false, so false. A block without ordered ends, or an edge that
        /// is neither end, allows the exit.
        /// </summary>
        private bool ExitAllowed(Guid block, Guid edge)
        {
            return plan.Ends.TryGetValue(block, out var ends)
                ? ends.End1.EdgeId == edge ? ends.End1.IsExit : ends.End2.EdgeId != edge || ends.End2.IsExit
                : true;
        }

        /// <summary>
        /// The decided walk for the end that leaves <paramref name="block"/>
        /// by <paramref name="edge"/>, memoised for this pass.
        /// </summary>
        private Base BaseOf(Guid block, Guid edge)
        {
            // A hit returns the earlier Base for this block and edge.
            if (bases.TryGetValue((block, edge), out var cached))
                return cached;
            var way = Walk(block, edge);
            var value = Decide(block, way);
            bases[(block, edge)] = value;
            return value;
        }

        /// <summary>
        /// The conditions of the exit walk, applied to the way it found: the
        /// way's own stops, then the next block's facts, then the exit
        /// signal's route and hold.
        /// </summary>
        private Base Decide(Guid block, Way way)
        {
            // End of track and points against stop before any fact is read, so no signal or
            // occupancy can change them.
            switch (way.Kind)
            {
                case WayKind.EndOfTrack:
                    return Stop("exit_end_of_track", way);
                case WayKind.PointsAgainst:
                    return Stop("exit_points_against", way);
            }
            var currentFact = facts.BlockFacts.GetValueOrDefault(block);
            // Trains occupying or reserving the departing block; they do not count against it in
            // the next block.
            var ours = new HashSet<Guid>();
            if (currentFact is not null)
            {
                ours.UnionWith(currentFact.Trains.IsDefault ? ImmutableArray<Guid>.Empty : currentFact.Trains);
                ours.UnionWith(currentFact.ReservedBy.IsDefault ? ImmutableArray<Guid>.Empty : currentFact.ReservedBy);
            }
            // These kinds give only an unknown, which a later exit-signal stop can still override.
            string? verdict = way.Kind switch
            {
                WayKind.PointsUnknown => "exit_points_unknown",
                WayKind.Ambiguous => "exit_path_ambiguous",
                WayKind.Movable => "exit_movable_alignment_unknown",
                _ => null,
            };
            if (way.Kind == WayKind.NextBlock)
            {
                var nextBlock = way.NextBlock;
                var nextFact = facts.BlockFacts.GetValueOrDefault(nextBlock);
                var nextReserved = nextFact?.ReservedBy.IsDefault == false
                    ? nextFact.ReservedBy : ImmutableArray<Guid>.Empty;
                var nextTrains = facts.Occupants.TryGetValue(nextBlock, out var occupants) && !occupants.IsDefault
                    ? occupants : ImmutableArray<Guid>.Empty;
                // With no reading, IsKnown is false, so the check below that needs IsKnown never
                // uses the default IsThrown.
                var nextFacts = facts.Blocks.TryGetValue(nextBlock, out var value) ? value : (IsKnown: false, IsThrown: true);
                if (nextFact is not null
                    && !nextFact.Locks.IsDefaultOrEmpty)
                    return Stop("next_block_locked", way);
                if (nextFact is not null)
                {
                    if (EndName(nextBlock, way.EnteredBy) is { } entry
                        && nextFact.EndLocks.Contains(BlockEndLockProtocol.Position(entry, "Entry")))
                        return Stop("next_block_entry_locked", way);
                }
                if (plan.OutOfService.Contains(nextBlock))
                    return Stop("next_block_out_of_service", way);
                // Example: a next block read as known and thrown, reserved only by our train, is
                // not occupied; reserved by another train, it stops as occupied. An empty
                // reservation makes reservedOnlyOurs false.
                var reservedOnlyOurs = !nextReserved.IsEmpty && nextReserved.All(ours.Contains);
                if (nextTrains.Any(train => !ours.Contains(train))
                    || (nextFacts.IsKnown && nextFacts.IsThrown && !reservedOnlyOurs))
                    return Stop("next_block_occupied", way);
                if (nextReserved.Any(train => !ours.Contains(train)))
                    return Stop("next_block_reserved", way);
                // Detection unknown is only an unknown and yields to an earlier unknown kind. Dark
                // blocks and blocks with a reported occupant skip it.
                if (!nextFacts.IsKnown && !plan.Dark.Contains(nextBlock) && nextTrains.IsEmpty
                    && verdict is null)
                    verdict = "next_block_detection_unknown";
            }

            // Exit-signal checks come last, so a stop from an unset route or a held signal
            // overrides any unknown. A signal entering no configured route is never stopped for
            // routes.
            if (way.Signal is { } exitSignal)
            {
                if (plan.RouteEntrances.ContainsKey(exitSignal) && !RouteSet(exitSignal))
                    return Stop("exit_route_not_set", way);
                if (facts.Signals.TryGetValue(exitSignal, out var indication) && indication.Held)
                    return Stop("exit_signal_held", way);
            }
            // A null verdict leaves the answer to the signal and next-block reading in Verdict.
            return verdict is null ? new(null, null, way) : Unknown(verdict, way);
        }

        /// <summary>
        /// The exit walk, pure topology and the edge's alignment readings:
        /// nothing about organizations, trains or signal holds — every such
        /// condition is applied to its answer by Decide.
        /// </summary>
        private Way Walk(Guid block, Guid edge)
        {
            // Edges reaching here come from Ends or Incident, both built from plan.Edges, so the
            // indexer finds them.
            var entering = plan.Edges[edge];
            // The first candidate exit signal is one at the block node whose first edges include
            // the departing edge.
            var signal = Facing(block, entering.Id);
            var node = Plan.Other(entering, block);
            // Each iteration crosses one node. After MaximumHops (64) nodes with no answer, the
            // way is ambiguous.
            for (var hops = 0; hops < MaximumHops; hops++)
            {
                if (plan.Blocks.Contains(node))
                    return new Way(WayKind.NextBlock, node, entering.Id, signal);
                // A node that is neither a block nor in the plan cannot be read, so the way is
                // ambiguous.
                if (!plan.Nodes.TryGetValue(node, out var current))
                    return new Way(WayKind.Ambiguous, Guid.Empty, entering.Id, signal);
                switch (current.Kind)
                {
                    case RuntimeGraphNodeKind.Exit:
                    case RuntimeGraphNodeKind.Bumper:
                        return new Way(WayKind.EndOfTrack, Guid.Empty, entering.Id, signal);
                    case RuntimeGraphNodeKind.Crossing:
                    case RuntimeGraphNodeKind.MovableBridge:
                    case RuntimeGraphNodeKind.Turntable:
                    case RuntimeGraphNodeKind.TransferTable:
                    case RuntimeGraphNodeKind.Unknown:
                        return new Way(WayKind.Movable, Guid.Empty, entering.Id, signal);
                }

                // Only the first signal met counts. With away set, a signal at the node whose
                // first edges exclude the arriving edge is picked.
                if (signal is null && current.Kind == RuntimeGraphNodeKind.Signal)
                    signal = Facing(node, entering.Id, away: true);
                // The onward candidates are every other edge at the node that is bidirectional or
                // leaves it. A directed edge pointing into the node is excluded.
                var candidates = plan.Incident.GetValueOrDefault(node, ImmutableArray<RuntimeGraphEdge>.Empty)
                    .Where(row => row.Id != entering.Id && (row.IsBidirectional || row.SourceNodeId == node))
                    .ToArray();
                RuntimeGraphEdge next;
                if (current.Kind == RuntimeGraphNodeKind.Junction)
                {
                    // The entering edge's own required states at this junction must hold before
                    // any branch is tried.
                    if (Alignment(entering, node) == false)
                        return new Way(WayKind.PointsAgainst, Guid.Empty, entering.Id, signal);
                    if (Alignment(entering, node) is null)
                        return new Way(WayKind.PointsUnknown, Guid.Empty, entering.Id, signal);
                    // Example: two admitted candidates, one aligned true and one false, give a
                    // single edge to continue along. Any candidate of unknown alignment gives
                    // points unknown, even when another one is aligned.
                    var admitted = new List<RuntimeGraphEdge>();
                    var unknown = false;
                    foreach (var candidate in candidates)
                    {
                        if (!JunctionTraversal.Admits(node, entering, candidate, Resolve, JunctionTraversal.AdmittedOnPath))
                            continue;
                        var alignment = Alignment(candidate, node);
                        if (alignment is not null)
                        {
                            // Keep every aligned edge; the count below
                            // decides.
                            if (alignment == true)
                                admitted.Add(candidate);
                        }
                        else unknown = true;
                    }
                    if (unknown)
                        return new Way(WayKind.PointsUnknown, Guid.Empty, entering.Id, signal);
                    if (admitted.Count == 0)
                        return new Way(WayKind.PointsAgainst, Guid.Empty, entering.Id, signal);
                    if (admitted.Count > 1)
                        return new Way(WayKind.Ambiguous, Guid.Empty, entering.Id, signal);
                    next = admitted[0];
                }
                else
                {
                    // At a plain node, no way on is end of track and more than one way is
                    // ambiguous.
                    if (candidates.Length == 0) return new Way(WayKind.EndOfTrack, Guid.Empty, entering.Id, signal);
                    if (candidates.Length > 1) return new Way(WayKind.Ambiguous, Guid.Empty, entering.Id, signal);
                    next = candidates[0];
                }
                entering = next;
                node = Plan.Other(next, node);
            }
            // Reached only when the hop limit runs out.
            return new Way(WayKind.Ambiguous, Guid.Empty, entering.Id, signal);
        }

        /// <summary>
        /// Returns the first signal at the node, in plan order, whose first-edge set contains the
        /// edge (with away, does not contain it). Signals with no bound edges are skipped.
        /// </summary>
        private Guid? Facing(Guid node, Guid edge, bool away = false)
        {
            foreach (var signal in plan.SignalsAt.GetValueOrDefault(node, ImmutableArray<Guid>.Empty))
            {
                if (!plan.SignalFirstEdges.TryGetValue(signal, out var bound) || bound.Count == 0)
                    continue;
                var candidate = away ? !bound.Contains(edge) : bound.Contains(edge);
                if (candidate == true)
                    return signal;
            }
            return null;
        }

        /// <summary>
        /// Checks only the edge's required states that resolve to this junction. Any mismatch
        /// returns false at once. A requirement with an unrecognised state or no known reading
        /// makes the result null. With no requirement here, the result is true. Example: "reverse"
        /// against a reading of not thrown gives false.
        /// </summary>
        private bool? Alignment(RuntimeGraphEdge edge, Guid junction)
        {
            bool? result = true;
            foreach (var required in edge.RequiredTurnoutStates)
            {
                if (!Resolve(required.TurnoutCellId, out var point) || point.NodeId != junction)
                    continue;
                var wanted = required.RequiredState.ToLowerInvariant() switch
                {
                    "normal" or "closed" or "straight" => false,
                    "reverse" or "thrown" or "diverging" => true,
                    _ => (bool?)null,
                };
                if (wanted is null || !turnouts.TryGetValue(point, out var fact) || !fact.IsKnown)
                    result = null;
                else if (fact.IsThrown != wanted)
                    return false;
            }
            return result;
        }

        /// <summary>
        /// Parses the text and maps a turnout cell id to its node through the plan's cell map,
        /// keeping the points part. It succeeds only if the resulting node is in the plan.
        /// </summary>
        private bool Resolve(string? text, out TurnoutIdentity point)
        {
            if (!TurnoutIdentity.TryParse(text, out point))
                return false;
            if (plan.TurnoutCells.TryGetValue(point.NodeId, out var canonical))
                point = new TurnoutIdentity(canonical, point.Points);
            return plan.Nodes.ContainsKey(point.NodeId);
        }

        // The decided answers of a way: a stop, or an unknown that the
        // signal and next-block reading do not override.
        private static Base Stop(string reason, Way way)
            => new("stop", reason, way);

        private static Base Unknown(string reason, Way way) => new("unknown", reason, way);
    }
}
