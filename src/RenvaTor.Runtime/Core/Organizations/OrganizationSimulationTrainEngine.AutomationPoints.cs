/*
 * Gives the simulation train engine its automation turnout commits, its rules for passing dispatch
 * signals, its checks for whether a train has an engine, and several snapshots for callers outside
 * the engine, each read under the gate lock. A route commit takes the gate, validates the request
 * and passes the turnout's current position to the manual-switch completion. The Guard methods
 * pass only while the gate is already held and the turnout still shows that earlier position. The
 * Assign methods then write the turnout and record it as a restricted virtual point.
 * DispatchSignal and DispatchBlocks read the shared dispatchMovement state, and a train whose
 * power units produce a drive refusal is treated as engineless throughout.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using NorraTia.Domain.Enums.RenvaTor;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationTrainEngine
{
    /// <summary>
    /// Returns null to allow a virtual point placement, or a reason code otherwise. The call must
    /// belong to this engine and name a known turnout, and an active dispatch hold wins over the
    /// remaining checks. The turnout must still be settable and still sit at previous, so any
    /// change since previous was read gives simulation_virtual_point_commit_changed.
    /// </summary>
    internal string GuardAutomationPointPlacement(
        NativeAutomationVirtualPointCall call, TurnoutPosition previous)
    {
        ArgumentNullException.ThrowIfNull(call);
        // Monitor.IsEntered is true only for the thread holding gate, so a caller outside the lock
        // is refused instead of reading turnout state unguarded.
        if (!Monitor.IsEntered(gate))
            return "automation_turnout_authority_invalid";
        if (!ReferenceEquals(call.Trains, this) || !turnouts.ContainsKey(call.Target))
            return "automation_turnout_authority_invalid";
        if (dispatchMovement?.HoldReason is { } hold)
            return hold;
        return CanSetDispatchTurnout(call.Target) is null && turnouts[call.Target] == previous
            ? null
            : "simulation_virtual_point_commit_changed";
    }

    /// <summary>
    /// Does no validation and takes no lock, so the checks of GuardAutomationPointPlacement must
    /// already hold when this runs.
    /// </summary>
    internal void AssignAutomationPoint(NativeAutomationVirtualPointCall call)
    {
        CommitTurnout(call.Target, call.Position);
        RecordRestrictedVirtualPoint(call.Target);
    }

    /// <summary>
    /// Validates a route request under the gate, then hands completion to call.Manual together with
    /// the turnout's current position. Returns null when the manual completion accepts and its
    /// reason otherwise. Checks run in this order: ownership, a commit already in progress, a
    /// dispatch hold, a bad position or unknown turnout, then CanSetDispatchTurnout.
    /// </summary>
    internal string CommitAutomationRoutePoint(NativeAutomationRouteCall call,
        ManualSwitchRequest request)
    {
        ArgumentNullException.ThrowIfNull(call);
        ArgumentNullException.ThrowIfNull(request);
        lock (gate)
        {
            if (!ReferenceEquals(call.Trains, this))
                return "automation_route_authority_invalid";
            TurnoutIdentity target = request.TurnoutId;
            TurnoutPosition position = request.TargetPosition;
            // The gate is reentrant for the thread holding it, so this flag is what refuses a
            // second route commit started from inside the manual completion below.
            if (committingDispatchPoint)
                return "simulation_dispatch_changing";
            if (dispatchMovement?.HoldReason is { } hold)
                return hold;
            if (position is not (TurnoutPosition.Normal or TurnoutPosition.Reverse)
                || !turnouts.ContainsKey(target))
                return "simulation_turnout_invalid";
            if (CanSetDispatchTurnout(target) is { } refusal) return refusal;
            // Read before the hand-off so a later guard can compare against it and detect a change
            // in between.
            TurnoutPosition previous = turnouts[target];
            // The finally clears the flag even when the manual completion throws, so a failure
            // does not leave later commits refused with simulation_dispatch_changing.
            committingDispatchPoint = true;
            try
            {
                ManualTurnoutResult result = call.Manual.CompleteAutomationRouteVirtualPoint(call, request,
                    previous);
                return result.Accepted ? null : result.Reason;
            }
            finally { committingDispatchPoint = false; }
        }
    }

    /// <summary>
    /// Route counterpart of GuardAutomationPointPlacement, with the turnout passed separately. It
    /// uses the same check order, but authority failures report automation_route_authority_invalid.
    /// </summary>
    internal string GuardAutomationRoutePlacement(NativeAutomationRouteCall call,
        TurnoutIdentity target, TurnoutPosition previous)
    {
        ArgumentNullException.ThrowIfNull(call);
        if (!Monitor.IsEntered(gate))
            return "automation_route_authority_invalid";
        if (!ReferenceEquals(call.Trains, this) || !turnouts.ContainsKey(target))
            return "automation_route_authority_invalid";
        if (dispatchMovement?.HoldReason is { } hold)
            return hold;
        return CanSetDispatchTurnout(target) is null && turnouts[target] == previous
            ? null
            : "simulation_virtual_point_commit_changed";
    }

    /// <summary>
    /// Writes the turnout and records the restricted virtual point with no checks or locking of its
    /// own.
    /// </summary>
    internal void AssignAutomationRoutePoint(TurnoutIdentity target, TurnoutPosition position)
    {
        CommitTurnout(target, position);
        RecordRestrictedVirtualPoint(target);
    }

    /// <summary>
    /// True when an active dispatch claims any of the given blocks for other trains. If claimed is
    /// {A, B}, the dispatch claims A for {T2} and leaves B unclaimed, then T1 is blocked while T2
    /// is not. With no dispatch movement, nothing blocks.
    /// </summary>
    private bool DispatchBlocks(Guid trainId, IReadOnlySet<Guid> claimed)
    {
        // Copied to a local so the lambda below sees a single dispatch movement even if the field
        // is replaced.
        OrganizationSimulationDispatchMovement dispatch = dispatchMovement;
        return dispatch is not null && claimed.Any(block =>
            dispatch.ClaimedBlocks.TryGetValue(block, out IReadOnlySet<Guid> owns)
            && !owns.Contains(trainId));
    }

    /// <summary>
    /// Returns false with a reason when the train must stop at the signal at node facing
    /// outgoingEdge. A signal that the dispatch does not restrict always passes and leaves
    /// maximumMph untouched. Otherwise the governing speed is recorded and restricted-speed rules
    /// apply when all their inputs are given. A stop aspect may still be passed by restricted
    /// admission or call-on, and a positive signal limit can lower maximumMph.
    /// </summary>
    private bool DispatchSignal(
        Guid node,
        Guid outgoingEdge,
        ref int maximumMph,
        out string reason,
        List<NativeSimulationGoverningSignalSpeed> prospective,
        out NativeSimulationGoverningSignalSpeed passage,
        List<SignalEncounter> encounters = null,
        double distanceMm = 0,
        Train train = null,
        RestrictedTick restricted = null,
        DateTimeOffset? operatingUtc = null,
        NativeRuleEvaluationBudget budget = null,
        Train callOnTrain = null)
    {
        reason = null;
        passage = null;
        // A dispatch hold stops every signal before any lookup.
        if (dispatchMovement?.HoldReason is { } held)
        {
            reason = held;
            return false;
        }
        if (dispatchMovement is not { } moving
            || !moving.Signals.TryGetValue((node, outgoingEdge), out OrganizationSimulationDispatchRestriction signal))
            return true;
        // The speed is added to prospective, encounters and passage before the later stop checks,
        // so those still hold it when the method then refuses.
        NativeSimulationGoverningSignalSpeed speed = signal.GoverningSpeed;
        if (speed is not null)
        {
            if (!speed.CanPersist)
            {
                reason = signal.Reason ?? "simulation_signal_speed_observation_overflow";
                return false;
            }
            prospective?.Add(speed);
            encounters?.Add(new SignalEncounter(speed, distanceMm));
            passage = speed;
        }
        bool restrictedAdmitted = false;
        // Restricted evaluation runs only when the train, its restricted tick, a governing speed,
        // the operating time and a budget are all present. Otherwise a stop aspect can only be
        // passed by call-on.
        if (train is not null && restricted is not null
            && signal.GoverningSpeed is { } governing
            && operatingUtc is { } at
            && budget is not null)
        {
            NativeRestrictedSpeedDecision decision = RestrictedSignalDecision(governing, at, budget);
            RestrictedEncounter origin = ObserveRestrictedDecision(train, restricted, decision,
                "SignalAspectChanged", node, outgoingEdge, governing, distanceMm);
            string refusal = restricted.Refusal;
            if (refusal is not null) { reason = refusal; return false; }
            if (origin is not null)
            {
                RuntimeGraphEdge edge = edges[outgoingEdge];
                // Physical passage needs no independent hold, a positive edge length and edge
                // requirements that allow it. Any requirement asking for OccupiedTargetEntry also
                // needs the train to fit the restricted occupied envelope.
                bool physicalLength = !signal.IndependentHold && edge.LengthMm > 0
                    && RequirementsAllow(edge, out _);
                if (physicalLength && origin.Requirements.Any(row =>
                    row.Parameters.PassagePermission == "OccupiedTargetEntry")
                    && !RestrictedOccupiedEnvelope(train))
                    physicalLength = false;
                NativeRestrictedMovementEvaluation gate = CheckRestricted(train, origin, 2,
                    edge.LengthMm, physicalLength);
                origin.Missing = gate.MissingObligations;
                // restricted_speed_next_signal_required never blocks passage.
                // restricted_speed_release_target_required blocks only when some requirement
                // releases at DesignatedTarget. The first remaining obligation becomes the
                // refusal.
                string[] permissionProblems = gate.MissingObligations.Where(value =>
                    value != "restricted_speed_next_signal_required"
                    && (value != "restricted_speed_release_target_required"
                        || !origin.Requirements.All(row => row.Parameters.ReleaseAt != "DesignatedTarget")))
                    .ToArray();
                if (permissionProblems.Length > 0)
                { reason = permissionProblems[0]; return false; }
                // Admission needs physical passage plus a passage permission on every requirement;
                // a non-stop aspect marks the passage admitted regardless.
                restrictedAdmitted = physicalLength
                    && origin.Requirements.All(row => row.Parameters.PassagePermission is not null);
                origin.PassageAdmitted = !signal.Stop || restrictedAdmitted;
            }
        }
        // Call-on can cover a stop that restricted admission did not, unless the signal holds
        // independently. The moving train, or else callOnTrain, is checked against the signal's
        // call-on blocks.
        bool coveredCallOn = signal.Stop && !restrictedAdmitted && !signal.IndependentHold
            && (train ?? callOnTrain) is { } callOnRecipient
            && CallOnPermitted(callOnRecipient, signal.CallOnBlocks);
        // A governing speed whose Matched is null refuses even when the aspect is not a stop. The
        // reason falls back from the signal's reason to the speed's reason, then to
        // simulation_signal_stop.
        if ((signal.Stop && !restrictedAdmitted && !coveredCallOn)
            || signal.GoverningSpeed is { Matched: null })
        {
            reason = signal.Reason ?? signal.GoverningSpeed?.Reason ?? "simulation_signal_stop";
            return false;
        }
        // ??= keeps the first call-on signal recorded for the train, so later call-on passages do
        // not overwrite it.
        if (coveredCallOn && train is not null)
            train.CallOnSignalId ??= node;
        // A maximumMph of 0 means no limit yet. With a limit of 25, a maximumMph of 40 becomes 25,
        // 20 stays 20, and 0 becomes 25; a limit of 0 or below changes nothing.
        if (signal.MaximumSpeedMph is > 0 and var speedLimit
            && (maximumMph == 0 || speedLimit < maximumMph))
            maximumMph = speedLimit;
        return true;
    }

    /// <summary>
    /// Depends only on the number of power units; a non-null result is what this file treats as
    /// engineless.
    /// </summary>
    private static string DriveRefusal(Train train)
    {
        return TrainDrivability.Refusal(train.PowerUnits.Length);
    }

    /// <summary>
    /// A drivable train still refuses motion when ResolveMotion gives no positive speed for this
    /// step and direction.
    /// </summary>
    private string MotionRefusal(Train train, int step, bool forward)
    {
        return DriveRefusal(train)
            ?? (ResolveMotion(train, step, forward).Speed > 0 ? null : "simulation_speed_profile_unresolved");
    }

    /// <summary>
    /// An unknown train id returns null, the same result as a drivable train.
    /// </summary>
    internal string DriveRefusal(Guid trainId)
    {
        lock (gate)
            return trains.TryGetValue(trainId, out Train train) ? DriveRefusal(train) : null;
    }

    /// <summary>
    /// Collects every engineless train's id as an ordinal string, whether or not it stands on
    /// track.
    /// </summary>
    internal BlockSharingFacts CaptureBlockSharing()
    {
        lock (gate)
            return new(trains.Values.Where(train => DriveRefusal(train) is not null)
                .Select(train => train.Id.ToString()).ToImmutableHashSet(StringComparer.Ordinal));
    }

    private static bool Engineless(Train train) => DriveRefusal(train) is not null;

    /// <summary>
    /// Returns null when composition state has no row for the train.
    /// </summary>
    private NativeComposedTrain CompositionRow(Guid trainId) =>
        compositionState.Trains.FirstOrDefault(row => row.TrainId == trainId);

    /// <summary>
    /// Only engineless trains report who left them; a drivable train yields null.
    /// </summary>
    private Guid? LeftBy(Train train) =>
        Engineless(train) ? CompositionRow(train.Id)?.LeftBy : null;

    /// <summary>
    /// except defaults to Guid.Empty, which excludes no train with a real id.
    /// </summary>
    private IEnumerable<Train> StandingEngineless(Guid except = default) =>
        trains.Values.Where(train => train.Id != except && train.Footprint.Count > 0 && Engineless(train));

    /// <summary>
    /// Occupied blocks are sorted so equal states give equal snapshots; a train with no composition
    /// row reports no LeftBy and IsSet false.
    /// </summary>
    private NativeEnginelessTrain Standing(Train train)
    {
        NativeComposedTrain row = CompositionRow(train.Id);
        return new(train.Id, row?.LeftBy, train.Equipment.Select(item => item.RollingStockId)
            .ToArray().ToImmutableArray(), train.LengthMm,
            train.CurrentBlockId, Occupied(train).OrderBy(value => value).ToArray().ToImmutableArray(),
            LocomotiveEndBody(train).ToArray().ToImmutableArray(), row?.IsSet == true);
    }

    /// <summary>
    /// Includes every train with a footprint, drivable or engineless, ordered by id.
    /// </summary>
    internal ImmutableArray<(Guid TrainId, ImmutableArray<NativeSimulationTrackSpan> Body, double Length)>
        CaptureRunningBodies()
    {
        lock (gate)
            return trains.Values.Where(train => train.Footprint.Count > 0)
                .OrderBy(train => train.Id)
                .Select(train => (train.Id, LocomotiveEndBody(train).ToImmutableArray(), train.LengthMm))
                .ToArray().ToImmutableArray();
    }

    internal ImmutableArray<NativeEnginelessTrain> CaptureEngineless()
    {
        lock (gate)
            return StandingEngineless().OrderBy(train => train.Id).Select(Standing).ToArray().ToImmutableArray();
    }

    /// <summary>
    /// True if any one of these holds: conductor cut sharing applies, the engineless train was left
    /// by this train and their occupied blocks overlap, or sharing is allowed, the train has no
    /// schedule and the engineless train is the target.
    /// </summary>
    private bool MayStandBeside(
        Train train,
        Train engineless,
        bool allowSharing,
        Guid? target = null,
        Guid? conductorJobId = null)
    {
        if (!ConductorCutSharing(train, engineless, conductorJobId)
            && !(LeftBy(engineless) == train.Id && Occupied(train).Overlaps(Occupied(engineless)))
            && !(allowSharing && train.Schedule is null && target == engineless.Id))
            return false;
        return true;
    }

    /// <summary>
    /// An engineless train may be listed with any train; two drivable trains need MayShare.
    /// </summary>
    private bool MayListTogether(Train first, Train second) =>
        MayShare(first.Id, second.Id) || Engineless(first) || Engineless(second);

    /// <summary>
    /// Only drivable trains are candidates, sorted by name ignoring case and then by id. If any
    /// candidate already has a footprint or current block, it is reported and nothing moves.
    /// Otherwise the first successful PlaceOnBlock wins.
    /// </summary>
    internal FirstTrainPlacement PlaceFirstTrain()
    {
        lock (gate)
        {
            if (trains.Count == 0) return new("no_trains", null, null, null);
            Train[] candidates = trains.Values.Where(train => DriveRefusal(train) is null).OrderBy(train => train.Name,
                    StringComparer.OrdinalIgnoreCase).ThenBy(train => train.Id).ToArray();
            if (candidates.Length == 0)
                return new("no_fit", null, null, "train_no_engine");
            Train already = candidates.FirstOrDefault(train =>
                train.Footprint.Count > 0 || train.CurrentBlockId != Guid.Empty);
            // An engineless train already on track does not count here, and a current block of
            // Guid.Empty is reported as null.
            if (already is not null)
                return new("already_placed", already.Id, already.CurrentBlockId == Guid.Empty ? null : already.CurrentBlockId, null);
            // Blocks with track on both ends are tried first.
            Guid[] blocks = definition.Blocks.Select(row => row.BlockId).OrderBy(id =>
                adjacency.TryGetValue(id, out RuntimeGraphEdge[] links) && links.Length >= 2 ? 0 : 1).ToArray();
            // Keeps the first refusal met, since ??= does not replace a set value, and reports it
            // when nothing fits.
            string lastRefusal = null;
            // The trial order is train, then block, then end true before false. OrderBy is stable,
            // so blocks keep definition order within each adjacency group.
            foreach (Train train in
                     candidates.Take(MaximumFirstTrainCandidates))
                foreach (Guid blockId in blocks)
                    foreach (bool end in new[] { true, false })
                    {
                        NativeSimulationTrainResult placed = PlaceOnBlock(train.Id, blockId, end);
                        if (placed.Success)
                            return new("placed", train.Id, blockId, null);
                        lastRefusal ??= placed.Reason;
                    }
            return new("no_fit", null, null, lastRefusal);
        }
    }

    internal string BlockDisplayName(Guid blockNodeId)
    {
        lock (gate)
            return BlockName(blockNodeId);
    }

    internal NativeSimulationFormationState CaptureFormationState()
    {
        lock (gate) return formationState;
    }

    /// <summary>
    /// Returns null for an unknown train. Otherwise it builds one 64-car page of non-locomotive
    /// stock. The snapshot can be saved only when no refusal applies, and outerRefusal takes
    /// precedence over FormationRefusal.
    /// </summary>
    internal SimulationFormationSnapshot CaptureFormation(
        Guid sessionId,
        Guid trainId,
        long savedRevision,
        int page,
        string search,
        string outerRefusal = null)
    {
        lock (gate)
        {
            if (!trains.TryGetValue(trainId, out Train train)) return null;
            // A null search counts as empty, and an empty search lists every car; locomotives never
            // appear in the stock list.
            search = (search ?? "").Trim();
            // A car matches when its road name and number together, its name or its type contains
            // the search, ignoring case. The final tie-break by id keeps page contents stable.
            RuntimeRollingStock[] all = definition.Roster.Inventory.Where(stock => !stock.IsLocomotive && (search.Length == 0
                    || (stock.RoadName + " " + stock.RoadNumber).Contains(search, StringComparison.OrdinalIgnoreCase)
                    || stock.Name.Contains(search, StringComparison.OrdinalIgnoreCase)
                    || stock.RollingStockType.Contains(search, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(stock => stock.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(stock => stock.RollingStockType, StringComparer.OrdinalIgnoreCase)
                .ThenBy(stock => stock.RoadName + " " + stock.RoadNumber, StringComparer.OrdinalIgnoreCase)
                .ThenBy(stock => stock.Id).ToArray();
            // Trains are visited in id order and the first entry in each group wins, so a car
            // listed on two trains shows the lower train id as owner.
            Dictionary<Guid, Guid> assigned = trains.Values.OrderBy(item => item.Id)
                .SelectMany(item => item.Equipment.Select(row => (row.RollingStockId, item.Id)))
                .GroupBy(row => row.RollingStockId).ToDictionary(group => group.Key, group => group.First().Id);
            // Clamps page to the last page: 130 cars give (130 - 1) / 64 = 2, so page 5 becomes 2
            // and page -1 becomes 0. An empty list gives page 0.
            page = Math.Clamp(page, 0, Math.Max(0, (all.Length - 1) / 64));
            ImmutableArray<SimulationFormationStock> visible = all
                .Skip(page * 64)
                .Take(64)
                .Select(stock =>
                {
                    // An unassigned car leaves owner at Guid.Empty, which becomes a null owner,
                    // and a length that is not finite and positive becomes null.
                    assigned.TryGetValue(stock.Id, out Guid owner);
                    return new SimulationFormationStock(
                        new SimulationConductorEquipment(stock.Id, stock.Name, stock.RoadName,
                            stock.RoadNumber, stock.RollingStockType, stock.IsLocomotive, null),
                        owner == default ? null : owner,
                        double.IsFinite(stock.LengthMm) && stock.LengthMm > 0 ? stock.LengthMm : null);
                }).ToImmutableArray();
            string refusal = outerRefusal ?? FormationRefusal(train);
            return new SimulationFormationSnapshot(sessionId, trainId, formationState.Revision,
                savedRevision, train.LengthMm, train.Equipment, visible, page,
                64, all.Length, search, refusal is null, refusal);
        }
    }
}
