/*
 * Governs how fast a simulated train may run, and tracks the automation steps it is waiting on.
 * Pending steps in pendingSteps are read and removed, and their endings become committed, running
 * or refused outcomes. TryBindSignalSemantics binds signal observations to an admitted route,
 * filling in prepared-stop targets and turnout paths, and ApplyGoverningSteps then lowers a step
 * cap through Bound. CommitTurnoutRestrictions creates turnout restrictions after movement,
 * TryRefreshTurnoutRestrictions checks them against a new route, and a restriction is released
 * once the head has passed the final protected edge and the footprint has left the path. Restored
 * state goes through the TryRestore methods, which reject schema version 1.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationTrainEngine
{
    /// <summary>
    /// Lists the confirmations still awaited: steps with no ending that are not automatic. They are
    /// ordered oldest Since first, with Id breaking ties, and copied into an immutable array while
    /// gate is held.
    /// </summary>
    internal ImmutableArray<RenvaTor.Runtime.Contracts.StepConfirmationObservation>
        CaptureStepConfirmations()
    {
        lock (gate)
        {
            return pendingSteps.Values
                .Where(step => step.Ending is null && !step.Auto)
                .OrderBy(step => step.Since)
                .ThenBy(step => step.Id)
                .Select(step => step.Observation)
                .ToArray()
                .ToImmutableArray();
        }
    }
    /// <summary>
    /// Removes a pending step and ignores an unknown correlation. A couple step that had not yet
    /// ended also ends its composition pair, but only when the pair is armed and names this step's
    /// partner, so a pair armed for another partner survives.
    /// </summary>
    internal void ForgetStep(Guid correlation)
    {
        lock (gate)
        {
            if (!pendingSteps.Remove(correlation, out var step)) return;
            if (step.Ending is null && step.Kind == "couple")
            {
                var pair = compositionState.PairOf(step.TrainId);
                // PartnerId is taken as set for couple steps, and the null-forgiving Value access
                // throws if it is not.
                if (pair is not null && pair.Armed && pair.Names(step.PartnerId!.Value)) EndPair(pair, "native_composition_arm_disarmed");
            }
        }
    }
    /// <summary>
    /// Turns a finished step into an outcome and removes it. A step that is still running or
    /// unknown yields null, so callers must test for null before using the result. Only the Done
    /// ending counts as committed, and any other ending string becomes the refusal reason.
    /// </summary>
    private NativeAutomationRuleActionOutcome Ended(Guid correlation)
    {
        string? ending = pendingSteps.TryGetValue(correlation, out var step) ? step.Ending : null;
        if (ending is null) return null!;
        pendingSteps.Remove(correlation);
        return ending is Done
            ? new NativeAutomationRuleActionOutcome("committed", null, null)
            : Refused(ending);
    }
    /// <summary>
    /// Removes the step whatever its state and refuses with the given reason.
    /// </summary>
    private NativeAutomationRuleActionOutcome Drop(Guid correlation, string reason)
    {
        pendingSteps.Remove(correlation);
        return Refused(reason);
    }
    /// <summary>
    /// Stores the reason in the step observation's Note and returns it, so it can be passed
    /// straight on as a refusal reason.
    /// </summary>
    private static string Noted(PendingStep step, string reason)
    {
        step.Observation = step.Observation with { Note = reason };
        return reason;
    }
    /// <summary>
    /// Only running outcomes carry a correlation; committed and refused outcomes pass null.
    /// </summary>
    private static NativeAutomationRuleActionOutcome Running(Guid correlation, string reason)
        => new("running", reason, correlation);
    private static NativeAutomationRuleActionOutcome Refused(string reason)
        => new("refused", reason, null);
    /// <summary>
    /// Snapshots the current revisions of composition, formation and freight state into one
    /// request.
    /// </summary>
    private TrainCompositionRequest Request()
        => new(compositionState.Revision, formationState.Revision, freightState.Revision, true);
    /// <summary>
    /// An explicit JoinPartnerId wins and must name a different, known train. Otherwise the code
    /// looks for other trains with a non-empty footprint that occupy the block. Take(2) is enough
    /// to tell one match from several, and any count other than exactly one yields null.
    /// </summary>
    private Train? Partner(Train train, NativeAutomationRuleAction action)
    {
        if (action.JoinPartnerId is { } id)
            return id != train.Id && trains.TryGetValue(id, out var partner) ? partner : null;
        if (action.JoinPartnerBlockId is not { } block) return null;
        var partners = trains.Values.Where(other => other.Id != train.Id
            && other.Footprint.Count > 0
            && Occupied(other).Contains(block)).Take(2).ToArray();
        return partners.Length is 1 ? partners[0] : null;
    }
    /// <summary>
    /// Repeats Partner's search to name why it failed: an explicit id or a missing block is
    /// unknown, no occupant is none, and more than one is ambiguous.
    /// </summary>
    private string PartnerRefusal(Train train, NativeAutomationRuleAction action)
    {
        if (action.JoinPartnerId is not null) return "automation_step_partner_unknown";
        if (action.JoinPartnerBlockId is not { } block) return "automation_step_partner_unknown";
        var count = trains.Values.Count(other => other.Id != train.Id
            && other.Footprint.Count > 0
            && Occupied(other).Contains(block));
        return count == 0 ? "automation_step_partner_none" : "automation_step_partner_ambiguous";
    }
    /// <summary>
    /// Folds Bound over the retained observation, then each prospective one, then each turnout
    /// restriction. Each Bound call can only keep or lower the cap, so the result never exceeds the
    /// input.
    /// </summary>
    private int ApplyGoverningSteps(Train train,
        int speedCap,
        NativeSimulationGoverningSignalSpeed? retained,
        List<NativeSimulationGoverningSignalSpeed> prospective,
        IEnumerable<NativeSimulationTurnoutSpeedRestriction> turnoutRestrictions)
    {
        speedCap = Bound(train, speedCap, retained?.ForLifetime(false));
        foreach (var observation in prospective) speedCap = Bound(train, speedCap, observation);
        foreach (var restriction in turnoutRestrictions)
            speedCap = Bound(train, speedCap, restriction.Observation.ForLifetime(true));
        return speedCap;
    }
    /// <summary>
    /// A matched observation first caps the step at its mechanical maximum. An authored mph limit
    /// is converted to mm/s with 447.04 mm/s per mph and divided by the loco's scale ratio, so 30
    /// mph at ratio 87 gives 13411.2 / 87, about 154.2. The step is then lowered one at a time
    /// until ResolveMotion's speed is within Epsilon of that ceiling.
    /// </summary>
    private int Bound(Train train, int speedCap, NativeSimulationGoverningSignalSpeed? observation)
    {
        if (observation?.Matched == true && observation.MechanicalMaximumStep is { } stepCap)
            speedCap = Math.Min(speedCap, stepCap);
        if (observation?.AuthoredMaximumSpeedMph is not { } mph) return speedCap;
        // A zero authored limit stops the train at once, without consulting the scale ratio.
        if (mph == 0m) return 0;
        var ratio = speeds.GetScaleRatioForLoco(train.LocomotiveId);
        // A ratio that is not finite, or is below 1, gives no usable ceiling, so the train is
        // stopped rather than left uncapped.
        if (!double.IsFinite(ratio) || ratio < 1) return 0;
        var ceiling = (double)mph * 447.04 / ratio;
        while (speedCap > 1 && ResolveMotion(train, speedCap, train.Forward, true).Speed > ceiling + Epsilon)
            speedCap--;
        // A cap that ends at 1 is returned as 0, whether the loop stopped there or the cap arrived
        // as 1.
        return speedCap == 1 ? 0 : speedCap;
    }
    /// <summary>
    /// Restores a persisted governing speed only if it still fits the current graph; a null
    /// observation succeeds with nothing set. Any of these rejects it: schema version 1 data, a
    /// null Matched, a failed TryValidate, an unknown signal node, an outgoing edge that does not
    /// touch that node, a prepared stop missing either target id, or a through-turnout observation
    /// with no path.
    /// </summary>
    private bool TryRestoreGoverning(Train train,
        NativeSimulationGoverningSignalSpeed? observation,
        int schemaVersion)
    {
        if (observation is null) return true;
        if (schemaVersion == 1
            || observation.Matched is null
            || !observation.TryValidate(out _)
            || !nodes.ContainsKey(observation.SignalNodeId)
            || !edges.TryGetValue(observation.OutgoingEdgeId, out var edge)
            || edge.SourceNodeId != observation.SignalNodeId && edge.TargetNodeId != observation.SignalNodeId
            || observation.PrepareToStopAtNextSignal
                && (observation.PreparedStopSignalNodeId is null || observation.PreparedStopOutgoingEdgeId is null)
            || observation.ThroughTurnout && observation.TurnoutPath.IsDefaultOrEmpty)
            return false;
        train.GoverningSpeed = observation;
        return true;
    }
    /// <summary>
    /// Restores turnout restrictions, treating an empty or default array as nothing to restore.
    /// Each restriction must pass ValidTurnoutRestriction and have LastEnteredPathIndex between -1
    /// (nothing entered) and the last path row. It may claim HeadExitedFinalPath only when every
    /// row was entered. Accepted restrictions are added in their ForLifetime(true) form.
    /// </summary>
    private bool TryRestoreTurnoutRestrictions(Train train,
        ImmutableArray<NativeSimulationTurnoutSpeedRestriction> restrictions,
        int schemaVersion)
    {
        if (restrictions.IsDefaultOrEmpty) return true;
        // More restrictions than MaximumRetainedCycleOccurrences rejects the whole set.
        if (schemaVersion == 1
            || restrictions.Length > MaximumRetainedCycleOccurrences)
            return false;
        foreach (var restriction in restrictions)
        {
            if (restriction is null || !ValidTurnoutRestriction(restriction.Observation)
                || restriction.LastEnteredPathIndex < -1
                || restriction.LastEnteredPathIndex >= restriction.Observation.TurnoutPath.Length
                || restriction.HeadExitedFinalPath && restriction.LastEnteredPathIndex
                    != restriction.Observation.TurnoutPath.Length - 1) return false;
            train.TurnoutSpeedRestrictions.Add(restriction with
            {
                Observation = restriction.Observation.ForLifetime(true)
            });
        }
        return true;
    }
    /// <summary>
    /// The observation must be a matched through-turnout one carrying at least one mechanical or
    /// authored limit and a non-empty path. Its signal node must exist, and its outgoing edge must
    /// touch that node. Each path row must still be backed by its edge, which has to list a turnout
    /// requirement whose turnout id text and required state (case-insensitive) equal the row's.
    /// </summary>
    private bool ValidTurnoutRestriction(NativeSimulationGoverningSignalSpeed? observation)
    {
        if (observation is not { ThroughTurnout: true, Matched: true }
            || observation.MechanicalMaximumStep is null
                && observation.AuthoredMaximumSpeedMph is null
            || observation.TurnoutPath.IsDefaultOrEmpty
            || !observation.TryValidate(out _)
            || !nodes.ContainsKey(observation.SignalNodeId)
            || !edges.TryGetValue(observation.OutgoingEdgeId, out var edge)
            || edge.SourceNodeId != observation.SignalNodeId
                && edge.TargetNodeId != observation.SignalNodeId) return false;
        return observation.TurnoutPath.All(row => edges.TryGetValue(row.EdgeId, out var traversedEdge)
            && traversedEdge.RequiredTurnoutStates.Any(requirement => TryTurnout(
                    requirement.TurnoutCellId, out var turnout)
                && turnout.ToString() == row.TurnoutId
                && string.Equals(requirement.RequiredState, row.RequiredState,
                    StringComparison.OrdinalIgnoreCase)));
    }
    /// <summary>
    /// Completes the passages that prepare to stop or cross turnouts, using encounters as the
    /// ordered signals met along the route. The encounter after a passage's own becomes its
    /// prepared-stop target and bounds its turnout path. Corrected copies go into a new list; on
    /// any failure, bound keeps the original route and reason names the cause.
    /// </summary>
    private bool TryBindSignalSemantics(List<AdmittedRouteSegment> route,
        List<SignalEncounter> encounters,
        out List<AdmittedRouteSegment> bound,
        out string? reason)
    {
        bound = route;
        reason = null;
        if (route.All(segment => segment.Passage is null)) return true;
        // Keyed by instance, matching the ReferenceEquals lookup in encounters, so two
        // equal-valued passages at different places on the route are corrected separately.
        var replacements = new Dictionary<NativeSimulationGoverningSignalSpeed, NativeSimulationGoverningSignalSpeed?>(
            ReferenceEqualityComparer.Instance);
        foreach (var segment in route.Where(segment => segment.Passage is not null))
        {
            var source = segment.Passage!;
            if (!source.PrepareToStopAtNextSignal && !source.ThroughTurnout) continue;
            var encounterIndex = encounters.FindIndex(row => ReferenceEquals(row.Observation, source));
            if (encounterIndex < 0)
            {
                reason = "simulation_signal_movement_path_unknown";
                return false;
            }
            // The last encounter has no successor, so its target is null; this is an error only
            // for a prepare-to-stop passage.
            var target = encounterIndex + 1 < encounters.Count ? encounters[encounterIndex + 1] : null;
            if (source.PrepareToStopAtNextSignal && target is null)
            {
                reason = "simulation_signal_prepare_target_required";
                return false;
            }
            var turnoutPath = ImmutableArray<NativeSignalTurnoutTraversal>.Empty;
            if (source.ThroughTurnout)
            {
                // Without a target, the turnout path runs to the end of the route.
                var end = target?.DistanceMm ?? double.PositiveInfinity;
                var builder = ImmutableArray.CreateBuilder<NativeSignalTurnoutTraversal>();
                double advanced = 0;
                // Walks the whole route summing span lengths, and keeps edges that end past this
                // signal and start before the target. With the signal at 500 mm, the target at
                // 1800 mm and spans of 400, 600, 900 and 300 mm, the running ends are 400, 1000,
                // 1900 and 2200, so only the second and third spans add rows.
                foreach (var traversal in route)
                {
                    var span = traversal.Span;
                    var edgeLength = Math.Abs(span.ToMm - span.FromMm);
                    var before = advanced;
                    advanced += edgeLength;
                    if (advanced <= encounters[encounterIndex].DistanceMm + Epsilon
                        || before >= end - Epsilon) continue;
                    var edge = edges[span.EdgeId];
                    // Each turnout requirement on the edge becomes its own row, so an edge with
                    // several requirements yields several rows that share its edge id and
                    // direction. A requirement whose turnout cell cannot be resolved fails the
                    // whole binding.
                    foreach (var requirement in edge.RequiredTurnoutStates)
                    {
                        if (!TryTurnout(requirement.TurnoutCellId, out var turnout))
                        {
                            reason = "simulation_signal_turnout_path_unknown";
                            return false;
                        }
                        builder.Add(new NativeSignalTurnoutTraversal(turnout.ToString(), edge.Id,
                            span.ToMm > span.FromMm, requirement.RequiredState));
                    }
                }
                // Distinct drops repeated rows and keeps first-seen order. A turnout-crossing
                // passage whose window covers no turnout requirement is rejected.
                turnoutPath = builder.ToImmutable().Distinct().ToImmutableArray();
                if (turnoutPath.IsEmpty)
                {
                    reason = "simulation_signal_turnout_path_required";
                    return false;
                }
            }
            // Prepared-stop ids are copied from the target, and cleared for passages that do not
            // prepare to stop.
            var corrected = source with
            {
                PreparedStopSignalNodeId = source.PrepareToStopAtNextSignal
                    ? target!.Observation.SignalNodeId : null,
                PreparedStopOutgoingEdgeId = source.PrepareToStopAtNextSignal
                    ? target!.Observation.OutgoingEdgeId : null,
                TurnoutPath = turnoutPath
            };
            // When TryValidate rejects the corrected copy, it supplies the failure reason.
            if (!corrected.TryValidate(out reason)) return false;
            replacements[source] = corrected;
        }
        if (replacements.Count == 0) return true;
        bound = route.Select(segment => segment.Passage is { } source
                && replacements.TryGetValue(source, out var corrected)
                ? segment with { Passage = corrected } : segment).ToList();
        return true;
    }
    /// <summary>
    /// For a retained prepare-to-stop observation, finds the encounter with the same signal node
    /// and outgoing edge and returns its distance as the stop point. Success with a null distance
    /// means no stop point is imposed. Missing target ids, or no matching encounter, fail with a
    /// reason.
    /// </summary>
    private static bool TryPreparedStopDistance(NativeSimulationGoverningSignalSpeed? retained,
        List<SignalEncounter> encounters,
        out double? distance,
        out string? reason)
    {
        distance = null;
        if (retained?.PrepareToStopAtNextSignal != true)
        {
            reason = null;
            return true;
        }
        if (retained.PreparedStopSignalNodeId is not { } signal
            || retained.PreparedStopOutgoingEdgeId is not { } outgoing)
        {
            reason = "simulation_signal_prepare_target_required";
            return false;
        }
        var target = encounters.FirstOrDefault(row => row.Observation.SignalNodeId == signal
            && row.Observation.OutgoingEdgeId == outgoing);
        if (target is null)
        {
            reason = "simulation_signal_prepare_target_unknown";
            return false;
        }
        // A persisted target may already show an aspect that permits movement. That is
        // terminal arrival state, not a fresh stop obligation.
        if (!PreparedStopTargetPermissive(target.Observation)) distance = target.DistanceMm;
        reason = null;
        return true;
    }
    /// <summary>
    /// Permissive means matched, not a stop, not held, and no zero in any of the three limit
    /// fields; a null in any of them does not block movement.
    /// </summary>
    private static bool PreparedStopTargetPermissive(NativeSimulationGoverningSignalSpeed observation)
        => observation is { Matched: not null, IsStop: false, Held: false }
            && (observation.MaxSpeedMph is null || observation.MaxSpeedMph > 0m)
            && observation.MechanicalMaximumStep is not 0 && observation.AuthoredMaximumSpeedMph != 0m;
    /// <summary>
    /// Checks each held restriction against a newly admitted route. Iterating backwards keeps
    /// indices valid when a released restriction is removed. The refresh fails with a reason if a
    /// restriction no longer validates, if its whole path was entered but the footprint shows no
    /// overlap, or if the route cannot follow its remaining rows.
    /// </summary>
    private bool TryRefreshTurnoutRestrictions(Train train,
        IReadOnlyList<AdmittedRouteSegment> route,
        out string? reason)
    {
        reason = null;
        for (var index = train.TurnoutSpeedRestrictions.Count - 1; index >= 0; index--)
        {
            var restriction = train.TurnoutSpeedRestrictions[index];
            if (!ValidTurnoutRestriction(restriction.Observation))
            {
                reason = "simulation_signal_turnout_path_unknown";
                return false;
            }
            var path = restriction.Observation.TurnoutPath;
            var original = restriction.LastEnteredPathIndex;
            var overlaps = FootprintOverlaps(train.Footprint, path);
            // Exit requires prior footprint acceptance, then traversal of the route-declared
            // far endpoint in the final row's own protected direction. Reversing back onto
            // that same row does not clear the restriction: the protected turnout has not
            // become tail-clear.
            if (restriction.HeadExitedFinalPath && !overlaps)
            {
                ReleaseTurnoutRestriction(train, restriction);
                train.TurnoutSpeedRestrictions.RemoveAt(index);
                continue;
            }
            if (original == path.Length - 1 && !overlaps)
            {
                // The own-progress ledger alone cannot distinguish an untouched route
                // from a tail that has visibly exited. Unknown footprint state stays
                // quarantined; it is neither proof of clearance nor a terminal release.
                reason = "simulation_signal_turnout_clearance_unknown";
                return false;
            }
            // RouteContains starts at the first row not yet entered. When every row has been
            // entered it starts past the end and succeeds, so a fully entered path that still
            // overlaps the footprint passes.
            if (!RouteContains(route, path, original + 1))
            {
                // A reroute cannot continue the remaining protected path, so the
                // restriction is quarantined rather than discarded.
                reason = "simulation_signal_turnout_path_unknown";
                return false;
            }
            if (original != restriction.LastEnteredPathIndex)
                train.TurnoutSpeedRestrictions[index] = restriction with
                {
                    LastEnteredPathIndex = original
                };
        }
        return true;
    }
    /// <summary>
    /// Records movement that has happened. Each crossed turnout observation not already tracked
    /// under SameSignalObservation becomes a restriction. Every restriction, new ones included,
    /// then has its progress, exit state and release re-evaluated against the traversed spans and
    /// the current footprint.
    /// </summary>
    private void CommitTurnoutRestrictions(Train train,
        IEnumerable<NativeSimulationGoverningSignalSpeed> crossed,
        IReadOnlyList<NativeSimulationTrackSpan> traversed)
    {
        foreach (var observation in crossed.Where(row => row.ThroughTurnout))
        {
            if (train.TurnoutSpeedRestrictions.Any(row => SameSignalObservation(row.Observation, observation))) continue;
            var entered = AdvanceProgress(-1, traversed, observation.TurnoutPath);
            var exited = HeadExitedFinalPath(traversed, observation.TurnoutPath);
            train.TurnoutSpeedRestrictions.Add(new NativeSimulationTurnoutSpeedRestriction(observation.ForLifetime(true),
                entered, exited));
        }
        for (var index = train.TurnoutSpeedRestrictions.Count - 1; index >= 0; index--)
        {
            var restriction = train.TurnoutSpeedRestrictions[index];
            var path = restriction.Observation.TurnoutPath;
            var entered = AdvanceProgress(restriction.LastEnteredPathIndex, traversed, path);
            var overlaps = FootprintOverlaps(train.Footprint, path);
            // Any traversal of a protected edge against its row's direction withdraws a recorded
            // exit, so the head must pass the final endpoint again before release.
            var exited = !TraversedProtectedPathOpposite(traversed, path)
                && (restriction.HeadExitedFinalPath || HeadExitedFinalPath(traversed, path));
            // Release needs both the head past the far end and no footprint span on any path edge.
            // Otherwise progress and exit state are stored, but only if they changed.
            if (exited && !overlaps)
            {
                ReleaseTurnoutRestriction(train, restriction);
                train.TurnoutSpeedRestrictions.RemoveAt(index);
            }
            else if (entered != restriction.LastEnteredPathIndex || exited != restriction.HeadExitedFinalPath)
                train.TurnoutSpeedRestrictions[index] = restriction with
                {
                    LastEnteredPathIndex = entered,
                    HeadExitedFinalPath = exited
                };
        }
    }
    /// <summary>
    /// Matches the protected rows from first onward, in order, against route segments by edge id
    /// and direction, skipping unrelated segments in between. The inner while lets one segment
    /// satisfy consecutive rows on the same edge, as when an edge carries several turnout
    /// requirements.
    /// </summary>
    private static bool RouteContains(IReadOnlyList<AdmittedRouteSegment> route,
        ImmutableArray<NativeSignalTurnoutTraversal> protectedPath,
        int first)
    {
        int index = first;
        foreach (var traversal in route)
        {
            if (index >= protectedPath.Length) break;
            while (index < protectedPath.Length
                && traversal.Span.EdgeId == protectedPath[index].EdgeId
                && traversal.Span.ToMm > traversal.Span.FromMm == protectedPath[index].Forward)
                index++;
        }
        return index == protectedPath.Length;
    }
    /// <summary>
    /// Applies the same in-order matching to traversed spans and returns the index of the last row
    /// entered, where -1 means none. With rows E1 forward and E2 forward, spans E1 forward, E3 and
    /// E2 forward move progress from -1 to 1. Earlier rows are never revisited, so progress only
    /// grows.
    /// </summary>
    private static int AdvanceProgress(int progress,
        IEnumerable<NativeSimulationTrackSpan> traversed,
        ImmutableArray<NativeSignalTurnoutTraversal> protectedPath)
    {
        foreach (var span in traversed)
            while (progress + 1 < protectedPath.Length
                && span.EdgeId == protectedPath[progress + 1].EdgeId
                && span.ToMm > span.FromMm == protectedPath[progress + 1].Forward)
                progress++;
        return progress;
    }
    /// <summary>
    /// Direction is ignored here: any footprint span on any protected edge counts as overlap.
    /// </summary>
    private static bool FootprintOverlaps(IEnumerable<NativeSimulationTrackSpan> footprint,
        ImmutableArray<NativeSignalTurnoutTraversal> protectedPath)
        => footprint.Any(span => protectedPath.Any(edge => edge.EdgeId == span.EdgeId));
    /// <summary>
    /// The head has exited when a span on the final row's edge, moving in that row's direction,
    /// ends within Epsilon of the far end: the edge length when forward, 0 when not.
    /// protectedPath[^1] and the edges indexer throw on an empty path or an unknown edge.
    /// </summary>
    private bool HeadExitedFinalPath(IEnumerable<NativeSimulationTrackSpan> traversed,
        ImmutableArray<NativeSignalTurnoutTraversal> protectedPath)
    {
        var final = protectedPath[^1];
        var edge = edges[final.EdgeId];
        var endpoint = final.Forward ? edge.LengthMm : 0d;
        return traversed.Any(span => span.EdgeId == final.EdgeId
            && span.ToMm > span.FromMm == final.Forward
            && Math.Abs(span.ToMm - endpoint) <= Epsilon);
    }
    /// <summary>
    /// True when any traversed span runs along a protected edge against that row's direction.
    /// </summary>
    private static bool TraversedProtectedPathOpposite(IEnumerable<NativeSimulationTrackSpan> traversed,
        ImmutableArray<NativeSignalTurnoutTraversal> protectedPath)
        => traversed.Any(span => protectedPath.Any(row => row.EdgeId == span.EdgeId
            && span.ToMm > span.FromMm != row.Forward));
    /// <summary>
    /// Re-scopes the train's active governing speed with ForLifetime(false) only when it belongs to
    /// the same signal observation as the released restriction; any other active observation is
    /// left as it is.
    /// </summary>
    private static void ReleaseTurnoutRestriction(Train train,
        NativeSimulationTurnoutSpeedRestriction restriction)
    {
        var active = train.GoverningSpeed;
        if (active is not null && SameSignalObservation(active, restriction.Observation))
            train.GoverningSpeed = active.ForLifetime(false);
    }
    /// <summary>
    /// Two observations count as the same signal observation when they share signal node, outgoing
    /// edge, operating time and catalog digest. Limits and turnout paths are not compared, so a
    /// signal seen again with changed limits still matches.
    /// </summary>
    private static bool SameSignalObservation(NativeSimulationGoverningSignalSpeed left,
        NativeSimulationGoverningSignalSpeed right)
        => left.SignalNodeId == right.SignalNodeId
            && left.OutgoingEdgeId == right.OutgoingEdgeId
            && left.OperatingTimeUtc == right.OperatingTimeUtc
            && left.SelectedCatalogDigest == right.SelectedCatalogDigest;
    /// <summary>
    /// A step of 1 or below, or no configured rules, yields null. Otherwise each captured movement
    /// fact is evaluated in its block's scope with the shared budget, and the decisions are
    /// combined through Intersect. When no facts are captured, the rules are evaluated without
    /// world state.
    /// </summary>
    private NativeTrainSpeedLimitDecision? EvaluateTrainSpeedLimits(Train train,
        int step,
        bool forward,
        DateTimeOffset at,
        NativeRuleEvaluationBudget? budget)
    {
        if (step <= 1 || trainSpeedLimitRules is null) return null;
        NativeTrainSpeedLimitDecision? decision = null;
        foreach (var facts in CaptureTrainMovementFacts(train, step, forward))
        {
            var local = trainSpeedLimitRules.EvaluateSimulation(facts, at, MovementRuleScope(facts.BlockId, at), budget);
            decision = decision is null ? local : NativeTrainSpeedLimitDecision.Intersect(decision, local);
        }
        return decision ?? trainSpeedLimitRules.EvaluateWithoutWorld(at, budget);
    }
}
