using System.Collections.Immutable;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

internal sealed partial class NativePhysicalWorld
{
    /// <summary>
    /// Builds the world of one session: a fresh world first, then the saved state (live checkpoint
    /// or imported package state) restored over it. A restore that fails leaves the fresh world in
    /// place with the reason recorded, so the operator can recover instead of losing the session.
    /// </summary>
    private NativePhysicalWorld(
        OrganizationRuntimeLayoutCapture input, NativeSessionScope scope,
        SensorFeedbackStore feedback, BlockOccupancyEngine occupancy,
        DateTimeOffset observedAtUtc)
    {
        gate = new object();
        this.input = input;
        this.scope = scope;
        this.feedback = feedback;
        this.occupancy = occupancy;
        initialOperationsTime = observedAtUtc;
        LayoutRuntimeDefinition definition = input.Definition;
        // Indicator levels share the identity space of nodes, edges and panel cells; these ids
        // tell a known indicator (Unknown level) from a missing one.
        layoutObjects = [
            .. definition.Nodes.Select(node => node.Id),
            .. definition.Edges.Select(edge => edge.Id),
            .. definition.PanelDocument.Panels.SelectMany(panel => panel.Cells).Select(cell => cell.CellId)];
        IReadOnlySet<Guid> contactReferences = NativeVirtualContactReferences.Of(definition);
        HashSet<Guid> railroad = NativeActionMarkers.Bind(definition, contactReferences).OnRailroad
            .Select(marker => marker.MarkerId).ToHashSet();
        (markerContacts, ImmutableArray<string> contactDoubts) = NativeMarkerContacts.For(
            definition.BlockStopGeometry, MarkerIndicatorExists, contactReferences, railroad);
        foreach (string doubt in contactDoubts)
            RuntimeTrace.Write($"physical marker contact: {doubt}");
        // The live checkpoint wins over imported package state; without either the world starts
        // fresh and empty.
        sourceRecord = input.State?.RuntimeState ?? input.ImportedState?.Snapshot.CanonicalRecord;
        rawOperationalData = input.State?.OperationalDataJson is { Length: > 0 } data ? data : "{}";
        operationalData = rawOperationalData;
        savedRevision = input.State?.Revision ?? 0;
        // The source record is copied into history once, before the first accepted save
        // replaces it.
        sourceRetained = sourceRecord is null;
        groundProtections = [];
        positionRecoveries = [];
        restoredTurnouts = ImmutableDictionary<TurnoutIdentity, RestoredTurnoutPlacement>.Empty;
        trains = ImmutableDictionary<Guid, NativeWorldTrain>.Empty;
        try
        {
            rosterBindings = ReadRosterBindings(operationalData);
        }
        catch (Exception exception) when (exception is InvalidDataException or JsonException or ArgumentException)
        {
            rosterBindings = [];
            restoreFailure = exception is InvalidDataException ? exception.Message : "native_physical_saved_state_invalid";
        }
        // The fresh world: the roster's consists, and no train placed.
        SavedConsistRestorePlan fresh;
        try
        {
            fresh = SavedConsistRestoreValidator.Build(
                [], definition.Roster, definition.HardwareConfiguration, scope.LayoutId);
        }
        catch (InvalidDataException exception)
        {
            // A roster that cannot seed a plan still bootstraps its consists; the reason stays
            // recorded so nothing is restored over it.
            fresh = new SavedConsistRestorePlan(ImmutableDictionary<Guid, KnownRestoreTrain>.Empty, [], []);
            restoreFailure ??= exception.Message;
        }
        (registry, consists) = BootstrapConsists(definition, fresh);
        knownTrains = fresh.KnownTrains;
        try
        {
            // Layout defaults: every turnout Unknown, every block as it starts (clear and known,
            // or held until its detector reports).
            SavedPlacementRestorePlan defaults = SavedPlacementRestoreValidator.Build(
                null, null, definition, knownTrains);
            ManualTurnouts = ManualTurnoutRuntime.Restore(definition, scope.RuntimeId, defaults.Turnouts);
            restoredTurnouts = defaults.Turnouts;
            occupancyTicker = occupancy.Attach(defaults.Blocks, lastTick, observedAtUtc);
        }
        catch (InvalidDataException exception)
        {
            ManualTurnouts = new ManualTurnoutRuntime(definition, scope.RuntimeId);
            occupancyTicker = occupancy.AcquireTicker(lastTick);
            restoreFailure ??= exception.Message;
        }
        SetTrains(trains);
        if (restoreFailure is null)
            TryResolveRosterRestoration(observedAtUtc);
        bool restored = sourceRecord is not null && restoreFailure is null;
        try
        {
            if (!restored)
            {
                InitializeFreight(false);
                InitializeIndustry(false);
                InitializeTrackWork(false);
            }
            InitializeInspection(restored);
            InitializeMechanic(restored);
            InitializeDynamicCalibration(restored);
            InitializeCabAssignments(restored);
            InitializeTrainSymbols();
            RestoreBlockEndLocks(restored ? history : null);
        }
        catch (Exception exception) when (exception is InvalidDataException or JsonException or ArgumentException)
        {
            restoreFailure = exception is InvalidDataException ? exception.Message : "native_physical_saved_state_invalid";
            InitializeFreight(false);
            InitializeIndustry(false);
            InitializeTrackWork(false);
            InitializeInspection(false);
            InitializeMechanic(false);
            InitializeDynamicCalibration(false);
            InitializeCabAssignments(false);
        }
        // Restored saved state must be attested by an operator when the layout asks for it.
        attestationRequired = sourceRecord is not null && Policy == "require-attestation";
    }

    /// <summary>
    /// The calibration state the snapshot shows; unreadable stored data shows as an empty state at
    /// the current world revision instead of failing the whole capture.
    /// </summary>
    private NativeDynamicCalibrationState ReadCalibrationForSnapshot()
    {
        try { return NativeDynamicCalibrationState.Read(operationalData, scope.LayoutId); }
        catch (Exception exception) when (exception is InvalidDataException or JsonException)
        { return NativeDynamicCalibrationState.Empty(scope.LayoutId, revision); }
    }

    /// <summary>
    /// Adds the placements of stock converted from an older freight ledger to a restore plan; a
    /// train the saved state already places keeps its saved placement.
    /// </summary>
    private SavedPlacementRestorePlan WithConvertedPlacements(SavedPlacementRestorePlan plan)
    {
        if (convertedPlacements.IsDefaultOrEmpty) return plan;
        ImmutableDictionary<Guid, RestoredTrainPlacement>.Builder placed = plan.Trains.ToBuilder();
        foreach (RestoredTrainPlacement row in convertedPlacements)
            placed.TryAdd(row.TrainId, row);
        return plan with { Trains = placed.ToImmutable() };
    }

    /// <summary>
    /// The leaving part of a split as a session-only composed train. An engineless cut records
    /// the train it was left by and carries the leaving body; a powered train gets no left-by
    /// value and an empty body.
    /// </summary>
    private NativeComposedTrain SplitLeavingTrain(Guid newId, string name, NativeCompositionMakeup leaving,
        bool engineless, bool markAsSet, Guid newConsist, ImmutableArray<NativeSimulationTrackSpan> leavingBody,
        int virtualAddress, string? newName, Guid sourceTrainId)
        => new(newId, newConsist, true, name, virtualAddress, leaving.Locomotives)
        {
            NameOrigin = TrainCouplingDecider.NewTrainOrigin(newName),
            LeftBy = engineless ? sourceTrainId : null,
            IsSet = markAsSet,
            Body = engineless ? leavingBody : []
        };

    /// <summary>Whether the train is bound to a consist that can be driven.</summary>
    private bool PoweredTrain(Guid trainId) =>
        consists.Values.Any(row => row.Binding.Definition.TrainId == trainId
            && TrainDrivability.Refusal(row.Binding.Definition) is null);

    /// <summary>
    /// Two bodies are the same when, ignoring spans shorter than 1e-6 mm and joining spans that
    /// continue one another on the same edge, they cover the same edges in the same order with
    /// ends within 1e-6 mm.
    /// </summary>
    private static bool SameCanonicalBody(
        IReadOnlyList<NativeSimulationTrackSpan> left, IReadOnlyList<NativeSimulationTrackSpan> right)
    {
        const double tolerance = 0.000001;
        static List<NativeSimulationTrackSpan> Canonical(IReadOnlyList<NativeSimulationTrackSpan> spans)
        {
            List<NativeSimulationTrackSpan> rows = [];
            foreach (NativeSimulationTrackSpan span in spans ?? [])
            {
                if (Math.Abs(span.ToMm - span.FromMm) <= tolerance) continue;
                if (rows.Count > 0 && rows[^1].EdgeId == span.EdgeId
                    && Math.Abs(rows[^1].ToMm - span.FromMm) <= tolerance
                    && (rows[^1].ToMm > rows[^1].FromMm) == (span.ToMm > span.FromMm))
                    rows[^1] = new NativeSimulationTrackSpan(span.EdgeId, rows[^1].FromMm, span.ToMm);
                else
                    rows.Add(span);
            }
            return rows;
        }
        List<NativeSimulationTrackSpan> a = Canonical(left), b = Canonical(right);
        return a.Count == b.Count && a.Zip(b).All(pair => pair.First.EdgeId == pair.Second.EdgeId
            && Math.Abs(pair.First.FromMm - pair.Second.FromMm) <= tolerance
            && Math.Abs(pair.First.ToMm - pair.Second.ToMm) <= tolerance);
    }

    /// <summary>
    /// A freight change may not lay its result over another train: no block of the resulting
    /// footprint may be held by a train other than this one, its own standing stock or the cut it
    /// picks up, nor by a route bound to such a train; and the new body may not overlap standing
    /// stock of another train on the track.
    /// </summary>
    private void RefuseConflicts(Guid trainId, NativeWorldTrain placed,
        ImmutableArray<NativeSimulationTrackSpan> body,
        ImmutableArray<NativeEnginelessTrain> engineless, Guid? returningCut,
        IReadOnlySet<Guid> footprintBlocks,
        ImmutableArray<NativePhysicalManualRouteBlock> routeBlocks)
    {
        HashSet<Guid> own = [trainId, .. engineless.Select(row => row.TrainId)];
        if (returningCut is { } cut) own.Add(cut);
        if (trains.Any(pair => !own.Contains(pair.Key)
                && pair.Value.Placement.OccupiedBlockIds.Any(footprintBlocks.Contains)))
            throw Invalid("native_physical_freight_cut_occupied");
        if (!routeBlocks.IsDefault && routeBlocks.Any(row => footprintBlocks.Contains(row.BlockId)
                && row.Subject.IsBound && row.Subject.TrainId is { } holder && !own.Contains(holder)))
            throw Invalid("native_physical_freight_cut_occupied");
        foreach (NativeEnginelessTrain standing in EnginelessUnlocked().Where(row => !own.Contains(row.TrainId)))
            if (standing.Footprint.Any(span => body.Any(mine => mine.EdgeId == span.EdgeId
                    && Math.Max(Math.Min(span.FromMm, span.ToMm), Math.Min(mine.FromMm, mine.ToMm))
                        < Math.Min(Math.Max(span.FromMm, span.ToMm), Math.Max(mine.FromMm, mine.ToMm)) - 0.000001)))
                throw Invalid("native_physical_freight_cut_occupied");
    }

    /// <summary>The freight geometry of this layout, built on first use.</summary>
    private NativePhysicalFreightGeometry Geometry() =>
        freightGeometry ??= new NativePhysicalFreightGeometry(input.Definition);

    /// <summary>
    /// Standing engineless stock protects every block it stands in and fouls every turnout its
    /// body reaches. A body that cannot be measured still protects its blocks.
    /// </summary>
    private FreightTrackProtection ProtectionFrom()
    {
        ImmutableArray<NativeEnginelessTrain> standing = EnginelessUnlocked();
        HashSet<Guid> fouled = [];
        foreach (NativeEnginelessTrain cut in standing.Where(row => !row.Footprint.IsDefaultOrEmpty))
        {
            try { fouled.UnionWith(Geometry().Occupancy(cut.Footprint).FouledTurnoutNodeIds); }
            catch (InvalidDataException) { }
        }
        return FreightTrackProtection.Capture(
            standing.SelectMany(row => row.BlockIds.IsDefault ? [] : row.BlockIds).Distinct(), fouled);
    }

    private void InitializeFreight(bool restored)
    {
        if (!restored)
        {
            // A fresh session starts at revision 1 with no moves, and the saved revisions match.
            freightState = NativeSimulationFreightState.Empty(scope.LayoutId);
            savedFormationRevision = 1;
            savedFreightRevision = 1;
            freightProtection = occupancy.SetFreightProtection(ProtectionFrom());
            return;
        }
        NativeSimulationFreightState freight = ReadFormationData(operationalData).Freight;
        ValidatePhysicalFreight(freight);
        freightState = freight;
        savedFormationRevision = ReadSavedFormationRevision(operationalData);
        savedFreightRevision = ReadSavedFreightRevision(operationalData);
        freightProtection = occupancy.SetFreightProtection(ProtectionFrom());
    }

    private long ReadSavedFreightRevision(string json)
    {
        using var document = JsonDocument.Parse(json);
        // A missing freight ledger reads as revision 0, below the default revision 1 that
        // ReadFormationData uses.
        return document.RootElement.TryGetProperty("nativeFreight", out var value)
            ? NativeSimulationFreightState.Read(value.GetRawText(), scope.LayoutId).Revision
            : 0;
    }

    /// <summary>Freight edits are refused exactly when formation edits are.</summary>
    private string? FreightEditReason() => FormationEditReason();

    /// <summary>
    /// The ledger must be valid for this layout, and every car it names must still be a car of
    /// the roster.
    /// </summary>
    private void ValidatePhysicalFreight(NativeSimulationFreightState freight)
    {
        NativeSimulationFreightState.Validate(freight, scope.LayoutId);
        Dictionary<Guid, RuntimeRollingStock> inventory = input.Definition.Roster.Inventory
            .GroupBy(item => item.Id).ToDictionary(group => group.Key, group => group.First());
        if (freight.Cuts.Any(cut => cut.CarIds.Any(id =>
                !inventory.TryGetValue(id, out RuntimeRollingStock? item) || item.IsLocomotive)))
            throw Invalid("simulation_formation_source_changed");
    }

    /// <summary>
    /// Takes the ground protections and the trains awaiting ground acceptance from the conductor
    /// jobs that have ground work.
    /// </summary>
    internal void ApplyGroundProtection(IEnumerable<OrganizationConductorJobState> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        lock (gate)
        {
            OrganizationConductorJobState[] activeRows = [.. rows.Where(row => row.GroundWork is not null)];
            groundProtections = [.. activeRows
                .Where(row => row.GroundWork!.Protection is not null)
                .Select(row => (row.GroundWork!.GroundJobId, row.GroundWork.Protection!))];
            groundAcceptanceTrains = [.. activeRows
                .Where(row => row.GroundWork!.Orders.Any(order => order.Stage is "performed" or "clear"))
                .Select(row => row.TrainId)];
        }
    }

    /// <summary>
    /// A protection exempts a move only when job, owner and order all match the caller; every
    /// omitted argument is null and matches only a null field.
    /// </summary>
    private string? GroundEquipmentRefusal(IEnumerable<Guid> equipment, Guid? jobId = null,
        Guid? actor = null, Guid? orderId = null)
    {
        HashSet<Guid> ids = equipment.ToHashSet();
        return !groundProtections.IsDefault && groundProtections.Any(row =>
                row.Ground.EquipmentIds.Any(ids.Contains) &&
                !(row.JobId == jobId &&
                  row.Ground.OwnerOperatorId == actor &&
                  row.Ground.OrderId == orderId))
            ? "simulation_ground_protection_active" : null;
    }

    /// <summary>The other train of this train's coupling pair; callers hold the gate.</summary>
    private Guid? CouplingPartnerLocked(Guid trainId) =>
        NativeCompositionState.ReadField(operationalData, "nativeComposition", scope.LayoutId)
            .PairOf(trainId)?.Other(trainId);

    /// <summary>
    /// The coupling partner of a train: its id, whether the pair is armed, the partner's body and
    /// blocks, and the end of this train that meets it.
    /// </summary>
    internal (Guid TrainId, bool Front, ImmutableArray<NativeSimulationTrackSpan> Spans,
        ImmutableArray<Guid> Blocks, NativeCompositionEnd ProofEnd)? CouplingPartner(Guid trainId)
    {
        lock (gate)
        {
            NativeCouplingPair? pair;
            try
            {
                pair = NativeCompositionState.ReadField(operationalData, "nativeComposition", scope.LayoutId)
                    .PairOf(trainId);
            }
            catch (Exception exception) when (exception is InvalidDataException or JsonException)
            {
                return null;
            }
            if (pair is null) return null;
            Guid partnerId = pair.Other(trainId);
            ImmutableArray<Guid> blocks = trains.TryGetValue(partnerId, out NativeWorldTrain? partner)
                ? partner.Placement.OccupiedBlockIds
                : pair.WayBlockIds;
            return (partnerId, pair.Armed, PartnerBody(pair, partnerId),
                blocks.IsDefault ? [] : blocks, pair.EndOf(trainId));
        }
    }

    /// <summary>The refusal, if any, of moving the train onto the given blocks against its coupling
    /// partners; null when the move is allowed.</summary>
    internal string? CouplingRouteRefusal(Guid trainId, IEnumerable<Guid> blocks)
        => CouplingRouteRefusal(trainId, blocks, out _);

    /// <summary>
    /// Checks each separation partner in turn and returns the first refusal; otherwise reports, as
    /// "D" formatted consist ids (the holders the interlocking knows), the partners the move
    /// touches, or null when none.
    /// </summary>
    internal string? CouplingRouteRefusal(Guid trainId, IEnumerable<Guid> blocks, out IReadOnlySet<string>? beside)
    {
        ArgumentNullException.ThrowIfNull(blocks);
        beside = null;
        lock (gate)
        {
            // An unknown train has no partners, so nothing refuses the move.
            if (!trains.TryGetValue(trainId, out NativeWorldTrain? own)) return null;
            HashSet<Guid> body = [.. blocks];
            HashSet<string> touching = new(StringComparer.Ordinal);
            foreach ((NativeCouplingPair pair, NativeWorldTrain partner, Guid partnerId) in Separations(trainId, own))
            {
                HashSet<Guid> shared = [.. own.Placement.OccupiedBlockIds.Intersect(partner.Placement.OccupiedBlockIds)];
                var refusal = NativeCouplingRoutes.Refusal(
                    pair, trainId, shared, body,
                    () => PartnerSideOf(pair, own, partner, partnerId),
                    out bool contacts);
                if (refusal is not null) return refusal;
                if (contacts) touching.Add(partner.ConsistId.ToString("D"));
            }
            beside = touching.Count == 0 ? null : touching;
            return null;
        }
    }

    /// <summary>
    /// The trains a movement may separate from: its coupling partner, then any engineless stock
    /// it left standing in blocks it still occupies.
    /// </summary>
    private IEnumerable<(NativeCouplingPair Pair, NativeWorldTrain Partner, Guid PartnerId)> Separations(
        Guid trainId, NativeWorldTrain own)
    {
        NativeCouplingPair? pair = NativeCompositionState.ReadField(operationalData, "nativeComposition", scope.LayoutId)
            .PairOf(trainId);
        if (pair is not null && trains.TryGetValue(pair.Other(trainId), out NativeWorldTrain? partner))
            yield return (pair, partner, pair.Other(trainId));
        foreach (NativeEnginelessTrain standing in EnginelessUnlocked().Where(row =>
                     row.LeftBy == trainId && row.BlockIds.Any(own.Placement.OccupiedBlockIds.Contains)))
        {
            if (!trains.TryGetValue(standing.TrainId, out NativeWorldTrain? stock)) continue;
            // The placement holds no body of the moving train, so the nearer end of the standing
            // stock cannot be measured; like a tie, that reads as its lead end.
            yield return (new NativeCouplingPair(
                trainId, standing.TrainId, false, NativeCompositionEnd.Rear,
                NativeCompositionEnd.Lead, [], [], null), stock, standing.TrainId);
        }
    }

    /// <summary>The blocks on the partner's side of the coupling, judged from its body.</summary>
    private IReadOnlySet<Guid> PartnerSideOf(
        NativeCouplingPair pair, NativeWorldTrain train, NativeWorldTrain partner, Guid partnerId)
    {
        HashSet<Guid> partnerBlocks = [.. partner.Placement.OccupiedBlockIds];
        HashSet<Guid> trainBlocks = [.. train.Placement.OccupiedBlockIds];
        return NativeCouplingRoutes.PartnerSide(
            Geometry().CouplingGraph, [.. PartnerBody(pair, partnerId)], pair.EndOf(partnerId),
            partnerBlocks, trainBlocks);
    }

    /// <summary>
    /// The partner's armed body when the pairing carries one, else the footprint of the standing
    /// stock, else nothing.
    /// </summary>
    private ImmutableArray<NativeSimulationTrackSpan> PartnerBody(NativeCouplingPair pair, Guid partnerId)
    {
        ImmutableArray<NativeSimulationTrackSpan> body = pair.BodyOf(partnerId);
        if (!body.IsDefaultOrEmpty) return body;
        NativeEnginelessTrain? standing = EnginelessUnlocked().FirstOrDefault(row => row.TrainId == partnerId);
        return standing is null || standing.Footprint.IsDefault ? [] : standing.Footprint;
    }

    /// <summary>
    /// Sums unit lengths; any unknown length, an empty list or a total above 1,000,000 mm gives
    /// null.
    /// </summary>
    private static double? UnitLength(IEnumerable<double?> lengths)
    {
        double total = 0;
        foreach (double? length in lengths)
        {
            if (length is not { } value || !double.IsFinite(value) || value <= 0) return null;
            total += value;
        }
        return total is > 0 and <= 1_000_000 ? total : null;
    }
}
