/*
 * Builds the dispatch board's picture of the physical layout and the phone turnout list from live
 * state. CaptureDispatchLocked combines the control snapshot, a world capture and the route
 * interlocking snapshot into route, turnout, signal, block and clock rows, then numbers the result
 * with a new sequence. DispatchFingerprint serializes a subset of a capture so two captures can be
 * compared as strings. BoundDispatchSnapshot turns a capture into a PhysicalDispatchSnapshot and
 * sheds large lists when size limits are passed. Turnout rows come from
 * CaptureDispatchTurnoutsLocked, which both the board and the phone catalog use; the phone path
 * takes gate before calling it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations
{
    internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
    {
        /// <summary>
        /// Reads each source once at the start, so all rows in one capture share the same world
        /// state. It builds routes before signals because each signal's AspectControl checks
        /// whether any route entering at that signal is in a non-Idle phase.
        /// </summary>
        private DispatchCapture CaptureDispatchLocked()
        {
            PhysicalControlSnapshot control = ControlSnapshot();
            NativePhysicalWorldSnapshot worldState = world.Capture();
            InterlockingRouteSnapshot? current = dispatchRoutes?.Snapshot();
            // Control counts as ready only while it is active, not ending, under no control hold,
            // and its output is not held. Both the route flags and the turnout refusals depend on
            // this value.
            bool ready = controlActive && !controlEnding && controlHold == null && !control.OutputHeld;
            // Maps each consist id, formatted as "D", to its placement train id, so a route
            // claim's string train id can be turned into a Guid. ToDictionary throws if two trains
            // share a consist id.
            Dictionary<string, Guid> trainIds = worldState.Trains.Values.ToDictionary(
                row => row.ConsistId.ToString("D"),
                row => row.Placement.TrainId);
            Dictionary<Guid, SignalInterlockingDefinition> routeRows = DispatchRouteRows;
            ImmutableArray<PhysicalDispatchRoute> routes = DispatchPlans.Values
                .OrderBy(row => row.Id)
                .Select(plan =>
                {
                    // The claim is null when there is no interlocking snapshot or the snapshot
                    // holds no claim for this plan. A null claim shows as phase "Idle" and no
                    // train.
                    RouteClaimState? claim = current is null ? null : CollectionExtensions.GetValueOrDefault(current.Claims, plan.Id);
                    bool claimsResources = claim is not null && RouteClaimPolicy.ClaimsResources(claim.Phase);
                    // A refusal from the interlocking's definition check is used before the plan's
                    // own refusal reason.
                    string? refusal = (dispatchRoutes is null ? null : CollectionExtensions.GetValueOrDefault(dispatchRoutes.DefinitionRefusals, plan.Id))
                        ?? plan.RefusalReason;
                    // The route counts as clear only if every block is present in the world, known
                    // and unoccupied. A plan with no blocks is always clear.
                    bool blocksClear = plan.Blocks.All(id =>
                        worldState.Blocks.TryGetValue(id, out BlockOccupancyState? block) && block.Known && !block.Occupied);
                    bool dispatcherClaimed = current?.DispatcherClaims.ContainsKey(plan.Id) ?? false;
                    bool scheduleOwned = scheduleRuns.Values.Any(run => run.HoldsRoute(plan.Id));
                    string? restriction = current is null ? null : CollectionExtensions.GetValueOrDefault(current.OperatingRuleRestrictionReasons, plan.Id);
                    // The indexer throws if a dispatch plan has no matching route row, so every
                    // plan needs a definition in DispatchRouteRows.
                    SignalInterlockingDefinition definition = routeRows[plan.Id];
                    // The first matching reason wins: definition refusal, operating-rule
                    // restriction, dispatcher takeover, schedule ownership, occupied release, and
                    // then points still moving. For example, a route with both a restriction and a
                    // dispatcher claim reports the restriction. The points check runs only when a
                    // claim exists, and a claim exists only when dispatchRoutes produced a
                    // snapshot, which is why the null-forgiving operator holds there.
                    string? reason = refusal
                        ?? restriction
                        ?? (dispatcherClaimed
                            ? "dispatcher_human_takeover_required"
                            : scheduleOwned
                                ? "native_physical_schedule_route_owned"
                                : claimsResources && !blocksClear
                                    ? "native_physical_route_release_occupied_or_unknown"
                                    : claim?.Phase is SignalRoutePhase.Extending or SignalRoutePhase.Set
                                        && !dispatchRoutes!.RoutePointsConfirmed(plan.Id)
                                        ? "route_points_moving"
                                        : null);
                    // The first flag needs ready control and no refusal, and also that the route
                    // either claims no resources or is neither dispatcher-claimed nor
                    // schedule-owned. The second flag needs claimed resources, clear blocks and no
                    // dispatcher or schedule ownership. A restriction sets the reason but changes
                    // neither flag.
                    return new PhysicalDispatchRoute(
                        plan.Id,
                        DispatchName(definition.Data, "Route"),
                        claim?.Phase.ToString() ?? "Idle",
                        claim is not null && trainIds.TryGetValue(claim.TrainId, out Guid trainId) ? trainId : (Guid?)null,
                        ready && refusal == null && (!claimsResources || !dispatcherClaimed && !scheduleOwned),
                        ready && claimsResources && blocksClear && !dispatcherClaimed && !scheduleOwned,
                        reason)
                    {
                        EntranceSignalId = SignalIdentities.For(input.Definition).KeyOfRouteEnd(definition.EntranceSignalId),
                        ExitSignalId = SignalIdentities.For(input.Definition).KeyOfRouteEnd(definition.ExitSignalId)
                    };
                })
                .ToImmutableArray();
            ImmutableArray<PhysicalDispatchTurnout> turnouts = CaptureDispatchTurnoutsLocked(ready);
            Dictionary<Guid, string> names = DispatchNodeNames;
            // Either source may be null. A signal with no evaluation falls back to the default
            // signaling system and shows "Stop" as held; a null output leaves it with no heads.
            IReadOnlyDictionary<Guid, SignalEvaluationState>? evaluated = controlSignals?.Snapshot();
            NativeSignalOutputSnapshot? output = dispatchOutputs?.Capture();
            ImmutableArray<PhysicalDispatchSignal> signals = DispatchSignalTopology
                .Select(row =>
                {
                    SignalEvaluationState? evaluation = evaluated?.GetValueOrDefault(row.SignalNodeId);
                    SignalIndication? indication = evaluation?.Indication;
                    NativeSignalHeadOutput[] heads = output?.Heads.Where(head => head.SignalNodeId == row.SignalNodeId).ToArray()
                        ?? Array.Empty<NativeSignalHeadOutput>();
                    // A dispatch hold recorded for this signal takes priority; otherwise the owner
                    // is taken from InheritedPhysicalHoldOwner.
                    Guid? holdOwner = dispatchHolds.TryGetValue(row.SignalNodeId, out var hold)
                        ? hold.Item1
                        : InheritedPhysicalHoldOwner(row.SignalNodeId);
                    // The states are checked in order: no heads gives unavailable; any uncertain
                    // effect gives uncertain; any head missing a connection or base address gives
                    // unavailable; any explicit rejection gives refused; any unanswered head gives
                    // pending. Finally, while output is not held, a head whose calculated aspect
                    // differs from the indication's aspect still gives pending. For example, two
                    // accepted heads, one still computing the old aspect, give pending.
                    string dispatchState = heads.Length == 0
                        ? "unavailable"
                        : heads.Any(head => head.EffectUncertain)
                            ? "uncertain"
                            : heads.Any(head => !head.ConnectionId.HasValue || !head.HeadBaseAddress.HasValue)
                                ? "unavailable"
                                : heads.Any(head => head.Accepted == false)
                                    ? "refused"
                                    : heads.Any(head => !head.Accepted.HasValue)
                                        ? "pending"
                                        : output is not null && !output.Held && indication is not null
                                            && heads.Any(head => head.CalculatedAspectCode != indication.Result.AspectCode)
                                            ? "pending"
                                            : "dispatched";
                    // The signal shows as held when it has a hold owner or its indication is held,
                    // and as held when there is no indication. The signal may be held by anyone
                    // only while control is active, not ending and unowned. Ready control releases
                    // it only for the hold's own owner. A hold-reason prefix passes only if it is
                    // 1–160 characters of lowercase letters, digits or underscores; an empty
                    // prefix, as from a reason that starts with a colon, becomes "signal_stop".
                    PhysicalDispatchSignal signal = new(
                        row.SignalNodeId,
                        Name(SignalIdentities.For(input.Definition).NameOf(row.SignalNodeId, node => names.GetValueOrDefault(node))),
                        indication?.SystemCode ?? input.Definition.DefaultSignalingSystemCode,
                        indication?.CoarseAspect.ToString() ?? "Stop",
                        indication?.Result.AspectCode,
                        indication?.Result.AspectName,
                        indication?.Result.MaxSpeedMph,
                        holdOwner.HasValue || (indication?.IsHeld ?? true),
                        holdOwner,
                        controlActive && !controlEnding && !holdOwner.HasValue,
                        ready && holdOwner == controlOperator,
                        dispatchState,
                        heads.FirstOrDefault(head => head.Reason != null)?.Reason
                            ?? (heads.Length == 0 ? "native_physical_signal_output_not_bound" : null),
                        // A hold reason may carry its subject after a colon; the row carries the reason code, and a
                        // stop the signal policy gave in words (e.g. "No progression rule matched") the plain stop code.
                        evaluation?.HoldReasons.FirstOrDefault()?.Split(':')[0] is { } held
                            ? held is { Length: > 0 and <= 160 } && held.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_') ? held : "signal_stop"
                            : null);
                    // Lists each head as ordinal and appearance; for example, heads 0 and 1
                    // showing A and B give "0:A, 1:B". With no heads the value is null, not an
                    // empty string.
                    signal = signal with { OutputAppearance = heads.Length == 0
                        ? null
                        : string.Join(", ", heads.Select(head => $"{head.Ordinal}:{head.OutputAppearance}")) };
                    // Rule and manual authority map to their own labels. Otherwise the signal
                    // reads "route" when the evaluation is route-controlled or a non-Idle route
                    // from the rows built above enters at this signal, and null otherwise.
                    signal = signal with { AspectControl = evaluation?.Authority switch
                    {
                        SignalAspectAuthority.Rule => "rule",
                        SignalAspectAuthority.Manual => PhoneManualTurnout,
                        _ => evaluation?.RouteControlled == true
                            || routes.Any(route => route.EntranceSignalId == row.SignalNodeId && route.Phase != "Idle")
                            ? "route"
                            : null
                    } };
                    // A controller name appears only under rule authority and only when the rule
                    // name is non-empty.
                    signal = signal with { AspectController = evaluation?.Authority == SignalAspectAuthority.Rule
                        && evaluation.AspectInput?.RuleName is { Length: > 0 } ruleName
                        ? ruleName
                        : null };
                    // The remaining fields are copied from the topology row and the signal
                    // identity helpers and do not affect dispatchState or the flags.
                    signal = signal with { AspectChoices = PhysicalAspectChoices(row.SignalNodeId) };
                    signal = signal with { SignalLogic = SignalAttachmentObservations.Logic(row) };
                    signal = signal with { Attachment = SignalAttachmentObservations.Attachment(row) };
                    signal = signal with { Virtual = row.IsVirtual };
                    signal = signal with { MastId = row.MastId };
                    signal = signal with { CellIds = SignalIdentities.For(input.Definition).CellsOf(row.SignalNodeId) };
                    return signal;
                })
                .ToImmutableArray();
            // Runs only when an interlocking exists. It runs after routes and signals are built
            // and before dispatchRequests is read into the capture below.
            if (dispatchRoutes != null)
                SyncDispatchRequests();
            // Keeps only manual reports saved at or before the world's saved revision, so a report
            // never appears ahead of the state it belongs to.
            ImmutableArray<PhysicalManualSwitchReport> reports = dispatchReports
                .Where(report => report.SavedStateRevision <= worldState.SavedRevision)
                .ToImmutableArray();
            // When physical observation has failed, the clock is shown as not advancing. Otherwise
            // the world clock passes through unchanged, including when it is null.
            SimulationClockSnapshot clock = worldState.Clock is { } observedClock && physicalObservationFailed
                ? observedClock with { Advancing = false }
                : worldState.Clock;
            Dictionary<Guid, ImmutableArray<Guid>> occupants = BlockOwners(worldState);
            // Blocks are ordered by id. A block with no entry in BlockOwners gets an empty
            // occupant list rather than a default array.
            ImmutableArray<PhysicalBlockObservation> blocks = worldState.Blocks.Values
                .OrderBy(row => row.BlockId)
                .Select(row => new PhysicalBlockObservation(row.BlockId, row.Known, row.Occupied)
                {
                    OccupantTrainIds = occupants.TryGetValue(row.BlockId, out ImmutableArray<Guid> trains) ? trains : ImmutableArray<Guid>.Empty,
                    DetectorReadsClear = row.DetectorReadsClear
                })
                .ToImmutableArray();
            // The sequence increases on every capture, even when nothing has changed. Change
            // detection is left to DispatchFingerprint.
            long sequence = ++dispatchCaptureSequence;
            return new DispatchCapture(
                sequence,
                dispatchRevision,
                control,
                worldState.SavedRevision,
                routes,
                turnouts,
                signals,
                dispatchRequests,
                reports,
                dispatchReceipt,
                dispatchReason,
                worldState.Automation?.Controls ?? ImmutableArray<PanelControlObservation>.Empty,
                worldState.Automation?.Flagmen ?? ImmutableArray<PhysicalFlagmanObservation>.Empty,
                clock,
                blocks,
                world.CaptureFeedbackSensors(),
                world.CaptureBlockExits())
            {
                BlockEndLocks = world.CaptureBlockEndLockRows(),
                DarkHolds = DarkHoldRows(worldState),
                Clearances = ClearanceRows(),
                YardRoutes = input.Definition.YardRoutes
                    .Select(row => new YardRouteObservation(row.Id, row.Name, row.OriginId, row.DestinationId))
                    .ToImmutableArray()
            };
        }

        /// <summary>
        /// Leaves out the sequence, revisions, receipt, reason, clock, blocks, sensors, block exits
        /// and yard routes. Two captures that differ only in, for example, clock time or block
        /// occupancy give the same string.
        /// </summary>
        private static string DispatchFingerprint(DispatchCapture capture) =>
            JsonSerializer.Serialize(new
            {
                capture.Control.Active,
                capture.Control.OutputHeld,
                capture.Control.HoldReason,
                capture.Routes,
                capture.Turnouts,
                capture.Signals,
                capture.Requests,
                capture.SavedReports,
                capture.Controls,
                capture.Flagmen,
                capture.BlockEndLocks,
                capture.DarkHolds,
                capture.Clearances
            }, AccountProtocol.Json);

        /// <summary>
        /// Trims the snapshot in two tiers. The first tier drops only blocks, sensors and block
        /// exits; the second drops the whole catalog. Fields outside those lists, such as control,
        /// revisions, clock, block-end locks, dark holds, clearances and yard routes, are kept in
        /// both tiers.
        /// </summary>
        private static PhysicalDispatchSnapshot BoundDispatchSnapshot(DispatchCapture capture, long revision)
        {
            PhysicalDispatchSnapshot snapshot = new(
                capture.Control, revision, capture.SavedRevision, capture.Routes, capture.Turnouts, capture.Signals,
                capture.Requests, capture.SavedReports, capture.Receipt, capture.Reason)
            {
                RuleNotifications = capture.Control.RuleNotifications,
                Controls = capture.Controls,
                Flagmen = capture.Flagmen,
                Clock = capture.Clock,
                Blocks = capture.Blocks,
                Sensors = capture.Sensors,
                BlockExits = capture.BlockExits,
                BlockEndLocks = capture.BlockEndLocks,
                DarkHolds = capture.DarkHolds,
                Clearances = capture.Clearances,
                YardRoutes = capture.YardRoutes
            };
            bool oversized = JsonSerializer.SerializeToUtf8Bytes(snapshot, AccountProtocol.Json).Length > 1572864;
            // The first tier applies when the serialized size exceeds 1572864 bytes or any of the
            // three observation lists has more than 4096 rows. It is skipped when all three lists
            // are already empty, since dropping them would change nothing. After dropping them the
            // size is measured again. For example, 5000 blocks with a small catalog lose only the
            // observation lists.
            if ((oversized || snapshot.Blocks.Length > 4096 || snapshot.Sensors.Length > 4096 || snapshot.BlockExits.Length > 4096)
                && (!snapshot.Blocks.IsEmpty || !snapshot.Sensors.IsEmpty || !snapshot.BlockExits.IsEmpty))
            {
                snapshot = snapshot with
                {
                    Blocks = ImmutableArray<PhysicalBlockObservation>.Empty,
                    Sensors = ImmutableArray<FeedbackSensorObservation>.Empty,
                    BlockExits = ImmutableArray<BlockExitObservation>.Empty
                };
                oversized = JsonSerializer.SerializeToUtf8Bytes(snapshot, AccountProtocol.Json).Length > 1572864;
            }
            // The second tier applies when more than 500 routes, turnouts or signals exist, or
            // when the snapshot is still too large after the first tier.
            bool catalogTooLarge = snapshot.Routes.Length > 500 || snapshot.Turnouts.Length > 500 || snapshot.Signals.Length > 500;
            if (catalogTooLarge || oversized)
            {
                // Empties every catalog and observation list, including manual requests, reports,
                // controls and flagmen, and sets CatalogReason so clients can tell a capacity cut
                // from an empty layout.
                snapshot = snapshot with
                {
                    Routes = ImmutableArray<PhysicalDispatchRoute>.Empty,
                    Turnouts = ImmutableArray<PhysicalDispatchTurnout>.Empty,
                    Signals = ImmutableArray<PhysicalDispatchSignal>.Empty,
                    ManualRequests = ImmutableArray<PhysicalManualSwitchRequest>.Empty,
                    ManualReports = ImmutableArray<PhysicalManualSwitchReport>.Empty,
                    Controls = ImmutableArray<PanelControlObservation>.Empty,
                    Flagmen = ImmutableArray<PhysicalFlagmanObservation>.Empty,
                    Blocks = ImmutableArray<PhysicalBlockObservation>.Empty,
                    Sensors = ImmutableArray<FeedbackSensorObservation>.Empty,
                    BlockExits = ImmutableArray<BlockExitObservation>.Empty,
                    CatalogReason = "physical_dispatch_catalog_capacity"
                };
            }
            return snapshot;
        }

        /// <summary>
        /// The dispatch board's turnout rows, one per defined turnout in identity order: its name,
        /// the position a powered machine last read (from feedback when it has a feedback address,
        /// else from its command) or a manual report gave, whether that position is confirmed,
        /// its control type and ownership, and whether the dispatcher may set it now. It may only
        /// while control is ready and no point refusal stands; the refusal is the row's reason.
        /// </summary>
        private ImmutableArray<PhysicalDispatchTurnout> CaptureDispatchTurnoutsLocked(bool ready)
        {
            IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition> manual = world.ManualTurnouts.Snapshot().Positions;
            // Powered positions are absent entirely when there is no point controller, and then
            // every turnout falls back to a manual report or "Unknown".
            IReadOnlyDictionary<TurnoutIdentity, PoweredTurnoutPosition>? powered = controlPoints?.Snapshot()?.Positions;
            Dictionary<Guid, string> names = DispatchNodeNames;
            // Turnouts are sorted by the ordinal string form of their identity, which gives the
            // board and the phone catalog the same order.
            return TurnoutDefinitions.Values
                .OrderBy(row => row.Id.ToString(), StringComparer.Ordinal)
                .Select(row =>
                {
                    // A turnout with neither a powered nor a manual entry stays "Unknown",
                    // unconfirmed, with source "unknown".
                    string position = "Unknown";
                    bool confirmed = false;
                    string source = "unknown";
                    string? positionReason = null;
                    // A powered reading takes priority over a manual report when both exist. Only
                    // powered machines supply a position reason.
                    if (powered is not null && powered.TryGetValue(row.Id, out PoweredTurnoutPosition? machine))
                    {
                        position = machine.Position.ToString();
                        confirmed = machine.Confirmed;
                        // A machine with no feedback address reports its last commanded position,
                        // marked "command".
                        source = machine.Address is null ? "command" : "feedback";
                        positionReason = machine.Reason;
                    }
                    else if (manual.TryGetValue(row.Id, out ManualTurnoutPosition? reported))
                    {
                        position = reported.Position.ToString();
                        confirmed = reported.Confirmed;
                        // A manual position with no reporting operator is treated as restored
                        // rather than freshly reported.
                        source = reported.ReportedBy is null ? "restored" : "operator-report";
                    }
                    // Refusal is chosen in order: inactive control, then a point refusal, then the
                    // machine's position reason. A machine reporting a reason therefore also
                    // cannot be set, even while control is ready.
                    string? refusal = !ready
                        ? "native_physical_control_inactive"
                        : PhysicalPointRefusal(row.Id) ?? positionReason;
                    return new PhysicalDispatchTurnout(
                        row.Id.ToString(),
                        Name(names.GetValueOrDefault(row.Id.NodeId)),
                        position,
                        row.ControlType.ToString(),
                        row.Ownership.ToString(),
                        confirmed,
                        source,
                        refusal is null,
                        refusal);
                })
                .ToImmutableArray();
        }

        /// <summary>
        /// Checks the device binding only when a grant is given, then availability and source;
        /// errors of either exception type become refused results. Each phone row is marked not
        /// settable with "phone_turnout_grant_required", whatever the grant and whatever the
        /// board's refusal.
        /// </summary>
        internal NativePhoneTurnoutCatalogResult ProjectPhoneTurnoutCatalog(NativePhoneTrainGrant? grant)
        {
            lock (gate)
            {
                if (grant is not null && MatchPhoneBindingLocked(grant, out NativePhoneDeviceBinding? _, null) is { } refusal)
                    return NativePhoneTurnoutCatalogResult.Refused(refusal);
                try
                {
                    RequireAvailable();
                    RequireSource();
                }
                catch (InvalidDataException error)
                {
                    return NativePhoneTurnoutCatalogResult.Refused(error.Message);
                }
                catch (InvalidOperationException error)
                {
                    return NativePhoneTurnoutCatalogResult.Refused(error.Message);
                }
                PhysicalControlSnapshot control = ControlSnapshot();
                // Uses the same readiness rule as CaptureDispatchLocked, so phone rows are built
                // from the same turnout rows the board would show.
                bool ready = controlActive && !controlEnding && controlHold == null && !control.OutputHeld;
                // The phone id is the identity's node id in "D" form when the turnout id parses,
                // otherwise the raw id string. Only the exact text "Manual" maps to the manual
                // label; every other control type counts as powered.
                NativePhoneTurnout[] turnouts = CaptureDispatchTurnoutsLocked(ready)
                    .Select(row => new NativePhoneTurnout(
                        TurnoutIdentity.TryParse(row.TurnoutId, out TurnoutIdentity identity) ? identity.NodeId.ToString("D") : row.TurnoutId,
                        row.TurnoutId,
                        row.Name,
                        string.Equals(row.ControlType, "Manual", StringComparison.Ordinal) ? PhoneManualTurnout : PhonePoweredTurnout,
                        row.Position,
                        row.Confirmed,
                        row.PositionSource,
                        false,
                        "phone_turnout_grant_required"))
                    .ToArray();
                return NativePhoneTurnoutCatalogResult.Current(
                    new NativePhoneTurnoutCatalog(Scope.LayoutId.ToString("D"), turnouts));
            }
        }

        /// <summary>
        /// Uses the fallback when "name" is missing or not a JSON string; otherwise the name passes
        /// through Name. TryGetProperty throws if the row is not a JSON object.
        /// </summary>
        private static string DispatchName(JsonElement row, string fallback)
        {
            if (!row.TryGetProperty("name", out JsonElement name) || name.ValueKind != JsonValueKind.String)
                return fallback;
            return Name(name.GetString());
        }

        /// <summary>
        /// Rebuilds the duty rules from input and replaces the ledger's contents. A null state or a
        /// default CrewDuty array leaves the ledger empty.
        /// </summary>
        private void InitializePhysicalDuty(NativePhysicalOperatingState? state)
        {
            physicalDutyRules = new NativeCrewDutyRules(input);
            physicalDutyLedger.Clear();
            if (state?.CrewDuty is { IsDefault: false } duty)
                physicalDutyLedger.AddRange(duty);
        }

        /// <summary>
        /// Takes a fresh world capture on each read. It uses the current episode's era when an
        /// episode exists, otherwise the definition's primary era.
        /// </summary>
        private string PhysicalDutyEra =>
            world.Capture().Episode?.Context.Episode.EraCode ?? input.Definition.PrimaryEra;
    }
}
