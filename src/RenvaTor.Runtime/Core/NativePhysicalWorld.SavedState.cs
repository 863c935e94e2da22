/*
 * Keeps this world's saved operational JSON and reads views out of it, mostly under the world's
 * gate. It reads and writes the dispatch and dynamic-calibration sections of that JSON, and builds
 * the route runtime and the desktop train capture from the same data. Every write parses the
 * current JSON, replaces one top-level section, stores the result back, increments the world
 * revision and sets requiresSave. Reads validate a section before returning it. Writes first pass
 * RequireLive, and calibration writes also need the caller's world revision to match the current
 * one.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

internal sealed partial class NativePhysicalWorld
{
    // Every save this session writes says who wrote it: the control snapshot, when there is one, is
    // rewritten to carry this session and the state revision it was saved at, pending upload.
    private static void AttachControlSessionSave(JsonObject data, Guid sessionId, long stateRevision)
    {
        // A missing property and a JSON null both give no node here, so the data is left as it is.
        if (data["nativePhysicalControl"] is not JsonNode control)
        {
            return;
        }

        // A control node that deserializes to null is treated as corrupt history, not as an absent
        // snapshot.
        PhysicalControlSnapshot snapshot = control.Deserialize<PhysicalControlSnapshot>(AccountProtocol.Json)
            ?? throw Invalid("native_physical_history_invalid");
        // Only SessionSave changes; the record copy keeps every other field of the snapshot, and
        // the node is replaced rather than edited in place.
        data["nativePhysicalControl"] = JsonSerializer.SerializeToNode(
            snapshot with
            {
                SessionSave = new PhysicalSessionSaveSnapshot(sessionId, stateRevision, "pending-upload", null, null),
            },
            AccountProtocol.Json);
    }

    // DD5064.3. One trace per recovered consist, so a layout with two bound consists says which saved
    // record each came from and which power-unit positions it was saved with.
    private void TracePositionRecoveries()
    {
        // An empty recovery list writes no trace at all.
        foreach (SavedConsistPositionRecovery recovery in positionRecoveries)
        {
            RuntimeTrace.Write(
                $"physical restore layout {scope.LayoutId:D}: train {recovery.TrainId:D} consist " +
                $"{recovery.ConsistId:D} was saved with power-unit " +
                $"positions {string.Join(",", recovery.SavedPositions)}, the places of its engines in the whole train an earlier build wrote; " +
                $"restored in that order as 0 up (saved_state_consist_position_recovered)");
        }
    }

    /// <summary>
    /// Stores entry at data[field][key] and may be called again with the same entry: an identical
    /// entry is accepted, and a different entry for an existing key throws.
    /// </summary>
    private static void AddHistory(JsonObject data, string field, string key, JsonNode entry)
    {
        // A property whose name differs from field only in case, such as "History" for "history",
        // is refused so the history never exists under two spellings.
        if (data.Any(row => row.Key.Equals(field, StringComparison.OrdinalIgnoreCase) && row.Key != field))
        {
            throw Invalid("native_physical_history_invalid");
        }
        // A missing field starts as an empty object. A field holding JSON null is found here but
        // fails the object check below.
        if (!data.TryGetPropertyValue(field, out JsonNode? value))
        {
            value = new JsonObject();
            data[field] = value;
        }

        if (value is not JsonObject history)
        {
            throw Invalid("native_physical_history_invalid");
        }
        // DeepEquals compares structure and values, so an equal entry built separately counts as
        // the same record.
        if (history.TryGetPropertyValue(key, out JsonNode? existing) && !JsonNode.DeepEquals(existing, entry))
        {
            throw Invalid("native_physical_history_conflict");
        }

        history[key] = entry;
    }

    private void RequirePending(NativePhysicalWorldCheckpoint prepared)
    {
        // The checkpoint must come from this world and still be the one held in pending; once
        // pending holds another checkpoint or none, this one is refused.
        if (!ReferenceEquals(prepared.Owner, this) || !ReferenceEquals(pending, prepared))
        {
            throw Invalid("native_physical_checkpoint_changed");
        }
    }

    private void RequireLive()
    {
        // Callers in this file check this inside the gate, so retirement cannot happen between the
        // check and the write.
        if (retired)
        {
            throw Invalid("native_physical_world_retired");
        }
    }

    /// <summary>
    /// The reason code becomes the exception message; callers throw the result themselves.
    /// </summary>
    private static InvalidDataException Invalid(string reason) => new(reason);

    // One line per car with a function decoder on any consist of this layout.
    // The trace names the train, the layout and the car.
    private static void TraceFunctionDecoderCars(RuntimeRosterDefinition roster, Guid layoutId)
    {
        // The map goes from car id to a name: the trace prints decoders[carId] as the car's name.
        var decoders = CarFunctionDecoders.In(roster);
        if (decoders.IsEmpty || roster.Consists.IsDefault)
        {
            return;
        }

        // Consists that are null or have no train id are skipped, because the trace names a train.
        foreach (RuntimePackageConsist consist in roster.Consists.Where(row => row is not null && row.TrainId != Guid.Empty))
        {
            // Members and Composition may list the same car. Distinct prints it once, and a
            // default array adds nothing.
            foreach (Guid carId in (consist.Members.IsDefault
                    ? Enumerable.Empty<Guid>()
                    : consist.Members.Select(member => member.RollingStockId))
                .Concat(consist.Composition.IsDefault
                    ? Enumerable.Empty<Guid>()
                    : consist.Composition.Select(member => member.RollingStockId))
                .Distinct()
                .Where(decoders.ContainsKey))
            {
                RuntimeTrace.Write(
                    $"physical train {consist.TrainId:D} \"{RuntimeTrace.Bounded(consist.Name)}\" layout {layoutId:D}: car " +
                    $"\"{RuntimeTrace.Bounded(decoders[carId])}\" has a function decoder. Its functions are not available from the train's throttle (RCD #354)");
            }
        }
    }

    // DD5064.14. Everything the helper needs to title and draw the trains, taken under one pass of
    // this same gate. Trains that come out without any members are left out, and trains the composition
    // retired or removed are reported with the train they were absorbed into, if any.
    internal DesktopTrainSyncCapture CaptureDesktopTrainSync()
    {
        lock (gate)
        {
            // The gate is already held, so the unlocked capture is used. This keeps the snapshot,
            // formation orders and composition consistent with one another.
            NativePhysicalWorldSnapshot state = CaptureUnlocked(Stationary());
            NativeSimulationFormationState orders = ReadFormationData(operationalData).Item1;
            NativeCompositionState composition = NativeCompositionState.ReadField(operationalData, "nativeComposition", scope.LayoutId);
            // DistinctBy keeps the first item for each id, so ToDictionary cannot throw on
            // repeated inventory ids.
            Dictionary<Guid, RuntimeRollingStock> inventory = input.Definition.Roster.Inventory.DistinctBy(item => item.Id).ToDictionary(item => item.Id);
            ImmutableArray<DesktopTrainSyncState>.Builder trains = ImmutableArray.CreateBuilder<DesktopTrainSyncState>(state.Trains.Count);
            // Ordering by train id keeps the output order stable from one capture to the next.
            foreach (KeyValuePair<Guid, NativeWorldTrain> pair in state.Trains.OrderBy(row => row.Key))
            {
                // A train whose consist is missing from the snapshot is left out.
                if (!state.Consists.TryGetValue(pair.Value.ConsistId, out NativeWorldConsist? consist))
                {
                    continue;
                }

                SoftwareConsistDefinition software = consist.Binding.Definition;
                NativeSimulationTrainFormation? order = orders.Trains.FirstOrDefault(row => row.TrainId == pair.Key);
                NativeComposedTrain? made = composition.Trains.FirstOrDefault(row => row.TrainId == pair.Key);
                RuntimePackageConsist? package = input.Definition.Roster.Consists.FirstOrDefault(row => row.TrainId == pair.Key);
                Dictionary<Guid, bool> facingByLoco = software.PowerUnits.ToDictionary(row => row.LocoId, row => row.FacingForward);
                // The roster package's member list is used only when neither a formation order nor
                // a composed record exists. A null from Unchanged becomes default, and that sends
                // the train to the rebuild below.
                ImmutableArray<DesktopTrainSyncMember> members = order is null && made is null
                    ? DesktopTrainSyncCaptureBuilder.Unchanged(
                        package,
                        inventory,
                        software.PowerUnits.Select(row => row.LocoId),
                        facingByLoco)
                        ?? default(ImmutableArray<DesktopTrainSyncMember>)
                    : default;
                if (members.IsDefault)
                {
                    // The formation order's car list takes precedence over the package's cars.
                    ImmutableArray<Guid> cars = order?.CarIds
                        ?? DesktopTrainSyncCaptureBuilder.PackageCars(package, inventory);
                    IEnumerable<Guid> sequence;
                    try
                    {
                        // The composed makeup is used only when its unit locos match the power
                        // units in Position order. For example, with A at 0 and B at 1, units A,B
                        // use the makeup, while units B,A fall back to A, B, then the cars.
                        sequence = made is null || made.Units.IsDefault || !made.Units.Select(unit => unit.LocomotiveId)
                            .SequenceEqual(software.PowerUnits.OrderBy(row => row.Position).Select(row => row.LocoId))
                            ? software.PowerUnits.OrderBy(row => row.Position).Select(row => row.LocoId).Concat(cars)
                            : new NativeCompositionMakeup(made.Units, cars.AsSpan().ToImmutableArray()).Sequence.Select(item => item.VehicleId);
                    }
                    catch (InvalidDataException)
                    {
                        // A makeup that throws InvalidDataException drops this train from the
                        // capture instead of failing the whole capture.
                        continue;
                    }

                    members = DesktopTrainSyncCaptureBuilder.Members(input.Definition, sequence, facingByLoco);
                }

                if (members.IsEmpty)
                {
                    continue;
                }

                TrainNameOrigin origin = NameOriginOf(pair.Key, composition);
                // Only engineless trains have a footprint; every other train gets an empty span.
                ImmutableArray<NativeSimulationTrackSpan> span = state.Engineless.FirstOrDefault(row => row.TrainId == pair.Key)?.Footprint ?? ImmutableArray<NativeSimulationTrackSpan>.Empty;
                trains.Add(new DesktopTrainSyncState(
                    pair.Key,
                    software.Name,
                    DesktopTrainSyncCaptureBuilder.Word(origin),
                    made?.LeftBy,
                    made?.IsSet ?? false,
                    members,
                    DesktopTrainSyncCaptureBuilder.Placement(pair.Value.Placement.CurrentBlockId, pair.Value.Placement.OccupiedBlockIds, span)));
            }
            // Retired trains carry no survivor and removed trains carry theirs. Removed rows come
            // after retired rows, so Last lets a removal win: a train X both retired and removed
            // into Y is reported as (X, Y).
            ImmutableArray<(Guid TrainId, Guid? AbsorbedInto)> removed = ImmutableArray.ToImmutableArray<(Guid TrainId, Guid? AbsorbedInto)>(
                composition.Retired.Select(row => (row.TrainId, (Guid?)null))
                    .Concat(composition.Removed.Select(row => (row.TrainId, (Guid?)row.SurvivorTrainId)))
                    .GroupBy(row => row.TrainId)
                    .Select(group => group.Last())
                    .OrderBy(row => row.TrainId));
            return new DesktopTrainSyncCapture(trains.ToImmutable(), removed);
        }
    }

    private TrainNameOrigin NameOriginOf(Guid trainId, NativeCompositionState composition)
    {
        NativeComposedTrain? made = composition.Trains.FirstOrDefault(row => row.TrainId == trainId);
        RuntimePackageConsist? package = input.Definition.Roster.Consists.FirstOrDefault(row => row.TrainId == trainId);
        // A composed record's origin counts only for a session-only train. Otherwise the package's
        // origin is used, or System when there is no package.
        return made?.SessionOnly == true ? made.NameOrigin : package?.NameOrigin ?? TrainNameOrigin.System;
    }

    // The route runtime the machine executes a RouteRequested against (DD5051.27). Built from this
    // world's layout definition and occupancy, with this session's points and execution; it reads the
    // block-end locks, the automation conditions and the block sharing facts of this world.
    internal InterlockingRouteRuntime CreateControlRoutes(PoweredTurnoutRuntime points, SimulationExecutionScope execution)
    {
        lock (gate)
        {
            RequireLive();
            // Built under the gate from the world's current occupancy and manual turnouts.
            // DarkHoldsProvedByOwner is set before anything can use the runtime.
            InterlockingRouteRuntime runtime = new(input.Definition, scope.RuntimeId, ManualTurnouts, occupancy, null, points, execution, null, long.MaxValue)
            {
                DarkHoldsProvedByOwner = true,
            };
            runtime.UseBlockEndLocks(blockEndLocks, input.Definition);
            // Both providers read the field again on each call, so a later replacement of the
            // conditions or the sharing facts reaches this runtime without rebuilding it.
            runtime.UseConditionFacts(() => Volatile.Read(ref automationConditions));
            runtime.UseBlockSharing(() => Volatile.Read(ref blockSharing));
            return runtime;
        }
    }

    internal NativePhysicalDispatchState ReadDispatchState()
    {
        lock (gate)
        {
            using JsonDocument document = JsonDocument.Parse(operationalData);
            // With no dispatch section, an empty state is returned and nothing is validated.
            if (!document.RootElement.TryGetProperty("nativePhysicalDispatch", out JsonElement value))
            {
                return new NativePhysicalDispatchState(ImmutableArray<NativePhysicalSignalHold>.Empty, ImmutableArray<PhysicalManualSwitchRequest>.Empty, ImmutableArray<PhysicalManualSwitchReport>.Empty);
            }

            NativePhysicalDispatchState state = value.Deserialize<NativePhysicalDispatchState>(AccountProtocol.Json)
                ?? throw Invalid("native_physical_dispatch_history_invalid");
            // Holds are limited to 500, requests to 128 and reports to 256. Each hold needs an
            // operator and a signal node, and each signal node may hold only once.
            if (state.Holds.IsDefault || state.Requests.IsDefault || state.Reports.IsDefault || state.Holds.Length > 500 || state.Requests.Length > 128 || state.Reports.Length > 256 || state.Holds.Any(row => row.OperatorId == Guid.Empty || row.SignalNodeId == Guid.Empty) || state.Holds.Select(row => row.SignalNodeId).Distinct().Count() != state.Holds.Length)
            {
                throw Invalid("native_physical_dispatch_history_invalid");
            }
            // There are at most 500 automation holds, with no null rows or empty ids. Each hold
            // key must pass IsHoldKey, and each (rule, key, signal) triple may appear only once.
            if (state.AutomationSignalHolds.IsDefault || state.AutomationSignalHolds.Length > 500 || state.AutomationSignalHolds.Any(row => row is null || row.RuleId == Guid.Empty || row.SignalNodeId == Guid.Empty || !NativeAutomationRuleAction.IsHoldKey(row.HoldKey)) || state.AutomationSignalHolds.Select(row => (row.RuleId, row.HoldKey, row.SignalNodeId)).Distinct().Count() != state.AutomationSignalHolds.Length)
            {
                throw Invalid("native_physical_dispatch_history_invalid");
            }
            // NPC holds need non-empty ids, generations of at least 1, a 64-character lowercase
            // hex hash and 1–500 distinct signal ids, and each one has a unique (assignment,
            // generation). Commands need a known action, a non-empty D-format GUID resource, a
            // zero UTC offset and no reason once accepted.
            if (state.NpcSignalHolds.IsDefault || state.NpcSignalHolds.Length > 128 || state.DispatcherCommands.IsDefault || state.DispatcherCommands.Length > 256 || state.NpcSignalHolds.Any(row => row is null || row.PrincipalId == Guid.Empty || row.AssignmentId == Guid.Empty || row.AssignmentGeneration < 1 || row.TerritoryId == Guid.Empty || row.DelegationGeneration < 1 || row.TakenOverByHumanId == Guid.Empty || row.TerritorySourceSha256 is not { Length: 64 } || row.TerritorySourceSha256.Any(c => !char.IsAsciiHexDigitLower(c)) || row.SignalNodeIds.IsDefaultOrEmpty || row.SignalNodeIds.Length > 500 || row.SignalNodeIds.Any(id => id == Guid.Empty) || row.SignalNodeIds.Distinct().Count() != row.SignalNodeIds.Length) || state.NpcSignalHolds.Select(row => (row.AssignmentId, row.AssignmentGeneration)).Distinct().Count() != state.NpcSignalHolds.Length || state.DispatcherCommands.Any(row => row is null || row.CommandId == Guid.Empty || row.PrincipalId == Guid.Empty || row.AssignmentId == Guid.Empty || row.AssignmentGeneration < 1 || row.Action is not ("route" or "release-route" or "hold-signal" or "release-signal") || !Guid.TryParseExact(row.ResourceId, "D", out Guid ownedResource) || ownedResource == Guid.Empty || row.RecordedAtUtc.Offset != TimeSpan.Zero || (row.Accepted && row.Reason != null)))
            {
                throw Invalid("native_physical_dispatch_history_invalid");
            }
            return state;
        }
    }

    internal void RecordDispatchState(NativePhysicalDispatchState state)
    {
        lock (gate)
        {
            RequireLive();
            JsonObject data = JsonNode.Parse(operationalData) as JsonObject ?? throw Invalid("native_physical_history_invalid");
            // The state is stored exactly as given. The checks above run only when
            // ReadDispatchState parses it back.
            data["nativePhysicalDispatch"] = JsonSerializer.SerializeToNode(state, AccountProtocol.Json);
            operationalData = data.ToJsonString(AccountProtocol.Json);
            // The revision bump makes calibration proposals built against the older revision
            // stale.
            revision++;
            requiresSave = true;
        }
    }

    internal NativeDynamicCalibrationState ReadDynamicCalibration()
    {
        lock (gate)
        {
            return NativeDynamicCalibrationState.Read(operationalData, scope.LayoutId);
        }
    }

    internal void WriteDynamicCalibration(NativeDynamicCalibrationState proposed)
    {
        lock (gate)
        {
            RequireLive();
            NativeDynamicCalibrationState.Validate(proposed, scope.LayoutId);
            // With world revision 7 and saved revision 3: a proposal for world 7 with revision 4
            // is written, revision 3 changes nothing, and revision 2 or world 6 throws.
            if (proposed.WorldRevision != revision || proposed.Revision < savedCalibrationRevision)
            {
                throw Invalid("dynamic_calibration_revision_stale");
            }
            if (proposed.Revision == savedCalibrationRevision)
            {
                return;
            }

            // A candidate string is built and read back before it is stored. If that read throws,
            // the JSON and both revisions stay as they were.
            JsonNode data = JsonNode.Parse(operationalData) as JsonObject ?? throw Invalid("native_physical_history_invalid");
            data["nativeDynamicCalibration"] = JsonSerializer.SerializeToNode(proposed, AccountProtocol.Json);
            string next = data.ToJsonString(AccountProtocol.Json);
            ValidatePhysicalDynamicCalibration(next);
            operationalData = next;
            savedCalibrationRevision = proposed.Revision;
            revision++;
            requiresSave = true;
        }
    }

    private void InitializeDynamicCalibration(bool restored)
    {
        if (!restored)
        {
            // A new world starts calibration at revision 1, so a first proposal has to be above
            // it.
            savedCalibrationRevision = 1;
            return;
        }

        // A restored world continues from the revision held in its saved data.
        NativeDynamicCalibrationState state = NativeDynamicCalibrationState.Read(operationalData, scope.LayoutId);
        savedCalibrationRevision = state.Revision;
    }

    private void ValidatePhysicalDynamicCalibration(string json)
    {
        // The parsed result is discarded; the only purpose is to throw on invalid calibration
        // data.
        _ = NativeDynamicCalibrationState.Read(json, scope.LayoutId);
    }

    private long ReadSavedCalibrationRevision(string json)
    {
        // Reads the revision from whatever JSON is passed in, not from operationalData.
        return NativeDynamicCalibrationState.Read(json, scope.LayoutId).Revision;
    }
}
