/*
 * Rebuilds and checks train compositions when saved operating state is restored, and maintains
 * where trains sit on the physical layout. Starting definitions come from roster consists plus
 * adopted roster bindings. The composition fold turns them into composed definitions. Restore then
 * checks those against saved consist state and gives virtual addresses through a fresh address
 * registry. Placement changes from detector readings and dark-territory moves, and control
 * snapshots written into the operational JSON, are all made under the gate lock. Each one bumps
 * the revision and marks the world as needing a save.
 */
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Organizations;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Runtime.InteropServices;

namespace RenvaTor.Runtime.Core;
internal sealed partial class NativePhysicalWorld
{
    /// <summary>Adopts saved composition and returns the replacement rail/address/catalog plan.</summary>
    private SavedConsistRestorePlan RestoreComposition(
        SavedConsistRestorePlan plan,
        NativeCompositionResult composition,
        ImmutableArray<SoftwareConsistDefinition> adopted,
        ImmutableHashSet<Guid> touched,
        SavedOperationalState saved)
    {
        // Used as a second accepted output. A saved consist whose output differs from the composed
        // one still passes if it matches this default, which falls back to Guid.Empty when no
        // default connection resolves.
        Guid output = LocomotiveConnectionCatalog.ResolveDefaultOutput(
                input.Definition.HardwareConfiguration,
                scope.LayoutId).ConnectionId ?? Guid.Empty;
        // Keyed by consist id, so two composed definitions sharing a consist id make ToDictionary
        // throw.
        Dictionary<Guid, SoftwareConsistDefinition> definitions = ComposedDefinitions(composition, adopted).ToDictionary(row => row.ConsistId);
        // Consists whose virtual address must survive registration unchanged. It starts with newly
        // created trains, and the saved-state loop adds every touched consist it accepts.
        HashSet<Guid> touchedCreated = new(definitions.Values.Where(row => composition.Created.Contains(row.TrainId)).Select(row => row.ConsistId));
        HashSet<Guid> matchedTouched = [];
        // Only saved consists named in the touched set are checked. An entry whose consist id does
        // not parse, or that was not touched, is ignored.
        foreach (SavedConsistState state in saved?.Consists ?? ImmutableArray<SavedConsistState>.Empty)
        {
            if (Guid.TryParse(state.ConsistId, out Guid consistId)
                && touched.Contains(consistId))
            {
                // Any mismatch aborts the whole restore. Causes are a touched consist listed
                // twice, a consist no longer composed, a different train, a throttle bus set, an
                // output that is neither the current nor the default one, a created consist whose
                // address moved, or power units that differ from the composed ones once the saved
                // units are ordered by position.
                if (!matchedTouched.Add(consistId)
                    || !definitions.TryGetValue(consistId, out SoftwareConsistDefinition current)
                    || state.TrainId != current.TrainId
                    || state.ThrottleBusConnectionId != Guid.Empty
                    || (state.OutputConnectionId != current.OutputConnectionId && state.OutputConnectionId != output)
                    || (touchedCreated.Contains(consistId) && state.VirtualAddress != current.VirtualAddress)
                    || !state.PowerUnits.OrderBy(unit => unit.Position).SequenceEqual(current.PowerUnits.Select(unit => new SavedConsistUnit(
                        unit.LocoId,
                        unit.RealDccAddress,
                        unit.ConnectionId,
                        unit.FacingForward,
                        unit.Position,
                        unit.IsDpu,
                        unit.WithoutConnection))))
                {
                    throw Invalid("native_physical_composition_checkpoint_changed");
                }

                // The saved virtual address replaces the composed one, and the consist then joins
                // the set whose address registration must not change.
                definitions[consistId] = current with { VirtualAddress = state.VirtualAddress };
                touchedCreated.Add(consistId);
            }
        }
        // Real decoder addresses from the plan and every positive roster member address are made
        // known to the registry before any consist is registered.
        HashSet<int> addresses = plan.KnownRealDecoderAddresses.ToHashSet();
        foreach (RuntimeConsistMember member in input.Definition.Roster.Consists.SelectMany(row => row.Members).Where(member => member.DccAddress > 0))
        {
            addresses.Add(member.DccAddress);
        }
        // Virtual consist addresses are handed out from 9800 through 9899.
        ConsistAddressRegistry addressRegistry = new(9800, 9899);
        addressRegistry.SetKnownRealDecoderAddresses(addresses);
        // Consists already in the plan are registered first, so their addresses are taken before
        // composed consists are placed. Any rejection means the loaded layout no longer fits.
        foreach (SoftwareConsistDefinition loaded in plan.Consists)
        {
            if (!addressRegistry.Register(loaded).Success)
            {
                throw Invalid("native_physical_composition_address_changed");
            }
        }
        ImmutableArray<SoftwareConsistDefinition>.Builder consists = ImmutableArray.CreateBuilder<SoftwareConsistDefinition>();
        // Ordered by consist id so address assignment does not depend on dictionary order.
        foreach (SoftwareConsistDefinition definition in definitions.Values.OrderBy(row => row.ConsistId))
        {
            ConsistAddressRegistrationResult registration = addressRegistry.Register(definition);
            if (!registration.Success)
            {
                throw Invalid(registration.Reason ?? "native_physical_composition_address_changed");
            }

            // The registry may give a consist a different address than it asked for. That is only
            // allowed for consists outside the protected set.
            if (touchedCreated.Contains(definition.ConsistId)
                && registration.Binding.Definition.VirtualAddress != definition.VirtualAddress)
            {
                throw Invalid("native_physical_composition_address_changed");
            }

            consists.Add(registration.Binding.Definition);
        }
        // Retired trains are dropped from the known trains, and each created train is added with
        // the address it was just registered under.
        ImmutableDictionary<Guid, KnownRestoreTrain>.Builder knownTrains = plan.KnownTrains.ToBuilder();
        foreach (Guid retired in composition.Retired)
        {
            knownTrains.Remove(retired);
        }
        foreach (SoftwareConsistDefinition created in consists.Where(row => composition.Created.Contains(row.TrainId)))
        {
            knownTrains.Add(created.TrainId, new KnownRestoreTrain(created.TrainId, created.Name, KnownAddress(created)));
        }
        // The retired set in the returned plan holds consist ids read from the durable composition
        // state, not the train ids removed above.
        IEnumerable<Guid> retiredIds = NativeCompositionState.ReadField(operationalData, "nativeComposition", scope.LayoutId)
            .Retired.Select(row => row.ConsistId);
        return plan with { KnownTrains = knownTrains.ToImmutable(), Composed = consists.ToImmutable(), Retired = retiredIds.ToImmutableHashSet() };
    }
    /// <summary>
    /// Roster consists without a train id are skipped. The rest are built against the default
    /// output, and adopted definitions follow them.
    /// </summary>
    private ImmutableArray<SoftwareConsistDefinition> StartingDefinitions(ImmutableArray<SoftwareConsistDefinition> adopted)
    {
        Guid output = LocomotiveConnectionCatalog.ResolveDefaultOutput(
                input.Definition.HardwareConfiguration,
                scope.LayoutId).ConnectionId ?? Guid.Empty;
        return input.Definition.Roster.Consists.Where(row => row.TrainId != Guid.Empty)
            .Select(row => SoftwareConsistFactory.FromPackage(row, 0, output, input.Definition.Roster.Inventory, false))
            .Concat(adopted)
            .ToImmutableArray();
    }
    /// <summary>
    /// Builds definitions only for trains the composition changed or created. Each power unit is
    /// projected from the one unique earlier unit of the same locomotive.
    /// </summary>
    private ImmutableArray<SoftwareConsistDefinition> ComposedDefinitions(NativeCompositionResult composition, ImmutableArray<SoftwareConsistDefinition> adopted)
    {
        ImmutableArray<SoftwareConsistDefinition> starting = StartingDefinitions(adopted);
        Guid bus = LocomotiveConnectionCatalog.ResolveDefaultOutput(input.Definition.HardwareConfiguration, scope.LayoutId).ConnectionId ?? Guid.Empty;
        // Each locomotive id maps to every starting definition that lists it, so HistoricalUnit
        // can tell a unique unit from a reused one.
        Dictionary<Guid, (ConsistPowerUnit Unit, SoftwareConsistDefinition Definition)[]> units = starting
            .SelectMany(definition => definition.PowerUnits.Select(unit => (Unit: unit, Definition: definition)))
            .GroupBy(row => row.Unit.LocoId)
            .ToDictionary(group => group.Key, group => group.ToArray());
        // Keyed by train id, so duplicate train ids among starting definitions make ToDictionary
        // throw.
        Dictionary<Guid, SoftwareConsistDefinition> previous = starting.ToDictionary(row => row.TrainId);
        bool IsComposed(NativeCompositionTrain row) =>
            composition.Changed.Contains(row.TrainId) || composition.Created.Contains(row.TrainId);
        // Exactly one earlier unit is required: a locomotive found under several definitions is
        // reused, one with no entry is missing.
        (ConsistPowerUnit Unit, SoftwareConsistDefinition Definition) HistoricalUnit(Guid locomotiveId) =>
            units.TryGetValue(locomotiveId, out var candidates)
                ? candidates.Length == 1 ? candidates[0] : throw Invalid("native_physical_composition_locomotive_reused")
                : throw Invalid("native_physical_composition_locomotive_missing");
        // The unit takes its position from its index in the composition order and its facing from
        // the composition unit; every other field comes from the existing power unit.
        ConsistPowerUnit ProjectUnit(NativeCompositionUnit unit, int index) =>
            HistoricalUnit(unit.LocomotiveId).Unit with { Position = index, FacingForward = unit.FacingForward };
        // For example, a train with units [A forward, B reversed] gets A at position 0 and B at
        // position 1, each keeping its other fields from its earlier unit.
        ImmutableArray<SoftwareConsistDefinition>.Builder definitions = ImmutableArray.CreateBuilder<SoftwareConsistDefinition>();
        foreach (NativeCompositionTrain train in composition.Trains.Values.Where(IsComposed).OrderBy(row => row.ConsistId))
        {
            ImmutableArray<ConsistPowerUnit> powerUnits = train.Units.Select(ProjectUnit).ToImmutableArray();
            // The output is chosen in order: the train's previous definition, then the definition
            // that held the front locomotive, then the default bus.
            Guid output = previous.TryGetValue(train.TrainId, out var row) ? row.OutputConnectionId
                : train.FrontLocomotive is Guid first
                    ? HistoricalUnit(first).Definition.OutputConnectionId : bus;
            definitions.Add(new SoftwareConsistDefinition(
                train.ConsistId,
                train.TrainId,
                train.VirtualAddress,
                train.Name,
                Guid.Empty,
                output,
                0,
                0,
                powerUnits,
                ConsistFunctionRouter.CreateDefault(powerUnits.Any(unit => unit.IsDpu))));
        }
        return definitions.ToImmutable();
    }
    /// <summary>
    /// Automation is initialised and imported signal rules re-armed before the engine is built over
    /// this world's occupancy, feedback, last tick and block-end locks.
    /// </summary>
    internal SignalEvaluationEngine CreateControlSignals(SimulationExecutionScope execution)
    {
        lock (gate)
        {
            RequireLive();
            InitializeAutomation(execution);
            automation.RearmImportedSignalRules();
            SignalEvaluationEngine engine = new(
                input.Definition,
                execution,
                occupancy,
                feedback,
                lastTick,
                scope.RuntimeId);
            engine.UseBlockEndLocks(blockEndLocks);
            return engine;
        }
    }
    /// <summary>
    /// Reads through the pass tick that is open for this world, if one is open; otherwise it takes
    /// a plain capture.
    /// </summary>
    internal ImmutableArray<FreshOccupiedReport> CaptureFreshOccupiedReports()
    {
        lock (gate)
        {
            RequireLive();
            BlockOccupancyTick tick = NativePhysicalPassScope.OpenTick(this);
            return tick is null ? occupancy.CaptureFreshOccupiedReports() : occupancy.CaptureFreshOccupiedReports(tick);
        }
    }

    /// <summary>
    /// Volatile access lets the observer be swapped or read without the gate lock, because it is
    /// invoked after the lock is released.
    /// </summary>
    internal Action<Guid> DetectorAdvanced { get => Volatile.Read(ref detectorAdvanced); set => Volatile.Write(ref detectorAdvanced, value); }

    /// <summary>
    /// Moves a train into a detector-occupied block when the reading can be pinned on it. Blocks it
    /// held that now read clear are released, so a train occupying [B1, B2] that reaches B3 while
    /// B1 reads clear ends up in [B2, B3].
    /// </summary>
    internal bool ObserveControlDetector(
        Guid trainId, Guid blockId, bool forward, DateTimeOffset now, BlockOccupancyTick pass)
    {
        Guid? partner;
        (ImmutableDictionary<Guid, BlockOccupancyState> blockStates, ImmutableDictionary<Guid, ImmutableArray<string>> claims, ImmutableDictionary<Guid, BridgeOccupancyObservation> bridges) observed;
        HashSet<Guid> left;
        lock (gate)
        {
            RequireLive();
            observed = occupancy.CaptureStationarySnapshot(pass);
            partner = CouplingPartnerLocked(trainId);
            // Refuses when the train is unknown or the block is not known and occupied. It also
            // refuses when another train holds the block, except the coupling partner.
            if (!trains.TryGetValue(trainId, out NativeWorldTrain train)
                || !observed.blockStates.TryGetValue(blockId, out BlockOccupancyState blockState)
                || !blockState.Known
                || !blockState.Occupied
                || trains.Any(pair => pair.Key != trainId
                    && pair.Key != partner
                    && pair.Value.Placement.OccupiedBlockIds.Contains(blockId)))
            {
                return false;
            }

            RetireTrainWorldProof(trainId);
            left = train.Placement.OccupiedBlockIds.Where(id =>
                    id != blockId && observed.blockStates.TryGetValue(id, out BlockOccupancyState state) && state.DetectorReadsClear)
                .ToHashSet();
            SetTrains(trains.SetItem(trainId, train with
            {
                Placement = train.Placement with
                {
                    CurrentBlockId = blockId,
                    OccupiedBlockIds = train.Placement.OccupiedBlockIds.Where(id => !left.Contains(id)).Append(blockId).Distinct().ToImmutableArray(),
                    ForwardCommanded = forward
                },
                LastUpdatedUtc = now
            }));
            revision++;
            requiresSave = true;
        }
        // The observer runs outside the lock. Its exception is traced by type name only and does
        // not undo the move or change the result.
        Action<Guid> observer = DetectorAdvanced;
        if (observer is not null)
        {
            try { observer(trainId); }
            catch (Exception ex) { RuntimeTrace.Write("physical detector-advance observer failed: " + ex.GetType().Name); }
        }
        return true;
    }

    /// <summary>Explicitly places an ordinary train in declared dark territory.</summary>
    internal bool EnterDarkBlock(Guid trainId, Guid entryBlockId, Guid darkBlockId, DateTimeOffset now)
    {
        lock (gate)
        {
            RequireLive();
            if (!trains.TryGetValue(trainId, out NativeWorldTrain train)
                || train.Placement.CurrentBlockId != entryBlockId
                || !input.Definition.Blocks.Any(row => row.BlockId == darkBlockId && row.IsDarkTerritory)
                || trains.Any(pair => pair.Key != trainId && pair.Value.Placement.OccupiedBlockIds.Contains(darkBlockId)))
            {
                return false;
            }

            RetireTrainWorldProof(trainId);
            SetTrains(trains.SetItem(trainId, train with
            {
                Placement = train.Placement with
                {
                    CurrentBlockId = darkBlockId,
                    OccupiedBlockIds = train.Placement.OccupiedBlockIds.Where(id => id != entryBlockId).Append(darkBlockId).Distinct().ToImmutableArray()
                },
                LastUpdatedUtc = now
            }));
            revision++;
            requiresSave = true;
            return true;
        }
    }

    /// <summary>Removes a train from declared dark territory after a real reading in a lit block.</summary>
    internal bool LeaveDarkBlock(Guid trainId, Guid darkBlockId, DateTimeOffset now)
    {
        lock (gate)
        {
            RequireLive();
            if (!trains.TryGetValue(trainId, out NativeWorldTrain train)
                || train.Placement.CurrentBlockId == darkBlockId
                || !train.Placement.OccupiedBlockIds.Contains(darkBlockId)
                || !input.Definition.Blocks.Any(row => row.BlockId == darkBlockId && row.IsDarkTerritory))
            {
                return false;
            }

            RetireTrainWorldProof(trainId);
            SetTrains(trains.SetItem(trainId, train with
            {
                Placement = train.Placement with { OccupiedBlockIds = train.Placement.OccupiedBlockIds.Remove(darkBlockId) },
                LastUpdatedUtc = now
            }));
            revision++;
            requiresSave = true;
            return true;
        }
    }

    /// <summary>
    /// Does not check that the world is live. Returns null when the operational data has no control
    /// snapshot.
    /// </summary>
    internal PhysicalControlSnapshot ReadPhysicalControl()
    {
        lock (gate)
        {
            using JsonDocument document = JsonDocument.Parse(operationalData);
            return document.RootElement.TryGetProperty("nativePhysicalControl", out JsonElement control)
                ? JsonSerializer.Deserialize<PhysicalControlSnapshot>(control, AccountProtocol.Json)
                : null;
        }
    }

    /// <summary>
    /// Rewrites the operational JSON with the snapshot under its property, then records control
    /// positions from it. The root must be a JSON object, or the call throws.
    /// </summary>
    internal void RecordPhysicalControl(PhysicalControlSnapshot snapshot)
    {
        lock (gate)
        {
            RequireLive();
            JsonNode root = JsonNode.Parse(operationalData) as JsonObject ?? throw Invalid("native_physical_history_invalid");
            root["nativePhysicalControl"] = JsonSerializer.SerializeToNode(snapshot, AccountProtocol.Json);
            operationalData = root.ToJsonString(AccountProtocol.Json);
            RecordControlPositions(snapshot);
            revision++;
            requiresSave = true;
        }
    }

    /// <summary>
    /// Pairs the durable composition state with starting trains built from roster and adopted
    /// definitions, and folds the two into the current result.
    /// </summary>
    private (NativeCompositionState Durable, NativeCompositionTrain[] Trains, NativeCompositionResult Result) CurrentComposition()
    {
        NativeCompositionState durable = NativeCompositionState.ReadField(operationalData, "nativeComposition", scope.LayoutId);
        NativeCompositionTrain[] trains = StartingDefinitions(AdoptedDefinitions()).Select(StartingTrain).ToArray();
        return (durable, trains, NativeCompositionFold.Apply(trains, durable));
    }

    /// <summary>
    /// The lead is set only when the roster names one that is among the units and is not already
    /// the first unit. Otherwise it is null.
    /// </summary>
    private NativeCompositionTrain StartingTrain(SoftwareConsistDefinition definition)
    {
        ImmutableArray<NativeCompositionUnit> units = NativePhysicalOperatingEquipment.PackageUnits(input.Definition, definition,
            input.Definition.Roster.Inventory.ToDictionary(item => item.Id));
        Guid? lead = input.Definition.Roster.Consists.FirstOrDefault(row => row.TrainId == definition.TrainId)?.LeadLocomotiveId;
        NativeCompositionTrain train = new(definition.TrainId, definition.ConsistId, definition.Name, definition.VirtualAddress, units)
        {
            Lead = lead is Guid selected && !units.IsEmpty && selected != units[0].LocomotiveId &&
                units.Any(unit => unit.LocomotiveId == selected) ? selected : null
        };
        return train;
    }

    /// <summary>
    /// Every roster binding must refer to rolling stock in the inventory, because the dictionary
    /// indexer throws for a missing id.
    /// </summary>
    private ImmutableArray<SoftwareConsistDefinition> AdoptedDefinitions()
    {
        Dictionary<Guid, RuntimeRollingStock> inventory = input.Definition.Roster.Inventory.ToDictionary(item => item.Id);
        return ImmutableCollectionsMarshal.AsImmutableArray(rosterBindings.Select(row => SoftwareConsistFactory.FromLocomotive(
            inventory[row.RollingStockId], row.TrainId, row.ConsistId, row.OutputConnectionId, row.VirtualAddress)).ToArray());
    }
}
