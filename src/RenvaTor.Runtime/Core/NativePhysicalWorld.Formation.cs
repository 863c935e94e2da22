/*
 * Derives and edits the physical makeup of trains in the native world. PhysicalMakeup matches the
 * locomotive units of a composition result against the operating equipment captured from a world
 * snapshot, and the read methods turn that makeup into engine flags and per-vehicle lengths. The
 * methods that take the gate lock call PhysicalMakeup and PhysicalCouplingObservation, which take
 * no lock of their own. SeparateTrain checks the request and the three revisions, can rebuild the
 * freight body, plans the split, may record a ledger move, and validates the encoded formation
 * before committing.
 */
namespace RenvaTor.Runtime.Core;

using System.IO;
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalWorld
{
    /// <summary>
    /// The vehicle order comes from the captured operating equipment; each locomotive row becomes
    /// the composition unit with that locomotive id, and every other row becomes a bare rolling
    /// stock id, with the train's lead applied last.
    /// </summary>
    private NativeCompositionMakeup PhysicalMakeup(
        Guid trainId,
        NativeCompositionResult composition,
        NativePhysicalWorldSnapshot captured)
    {
        if (!composition.Trains.TryGetValue(trainId, out var train)) {
            throw Invalid("native_composition_train_missing");
        }

        var operating = NativePhysicalOperatingEquipment.Capture(input.Definition, captured, trainId);
        if (operating.Reason is not null) {
            throw Invalid(operating.Reason);
        }

        var units = train.Units.ToDictionary(unit => unit.LocomotiveId);
        var observedUnits = operating.Equipment
            .Where(row => row.IsLocomotive)
            .Select(row => row.RollingStockId)
            .ToHashSet();
        // The count check catches repeated locomotive rows that set equality alone would accept,
        // e.g. units {A, B} against rows A, A, B give equal sets but a count of 3 against 2.
        if (!observedUnits.SetEquals(units.Keys) ||
            operating.Equipment.Count(row => row.IsLocomotive) != units.Count) {
            throw Invalid("simulation_freight_makeup_required");
        }

        return NativeCompositionMakeup.FromSequence(operating.Equipment.Select(row =>
            row.IsLocomotive
                ? new NativeCompositionVehicle(units[row.RollingStockId], null)
                : new NativeCompositionVehicle(null, row.RollingStockId)))
            .WithLead(train.Lead);
    }

    /// <summary>
    /// Returns null instead of throwing when the makeup cannot be built for this train.
    /// </summary>
    internal IReadOnlyList<bool>? CompositionEngines(Guid trainId)
    {
        lock (gate) {
            try {
                // Item3 of the current composition is the result whose train units PhysicalMakeup
                // looks up.
                return [.. PhysicalMakeup(trainId, CurrentComposition().Item3, Capture()).Engines.AsSpan()];
            } catch (InvalidDataException) {
                return null;
            }
        }
    }

    internal IReadOnlyList<double?> CompositionUnitLengths(Guid trainId)
    {
        lock (gate) {
            NativeCompositionMakeup makeup;
            try {
                makeup = PhysicalMakeup(trainId, CurrentComposition().Item3, Capture());
            } catch (InvalidDataException) {
                // A failed makeup yields an empty list here, unlike CompositionEngines, which
                // returns null.
                return [];
            }

            var inventory = input.Definition.Roster.Inventory.ToDictionary(item => item.Id);
            // Lengths follow the makeup order, one entry per vehicle; null means the roster item
            // is absent or has no explicit length.
            // A length is usable only when it is finite and positive.
            return [.. makeup.Sequence.Select(vehicle =>
                inventory.TryGetValue(vehicle.VehicleId, out var item) &&
                double.IsFinite(item.LengthMm) && item.LengthMm > 0
                    ? item.LengthMm
                    : default(double?))];
        }
    }

    /// <summary>
    /// A refusal passed in by the caller takes precedence over the freight edit reason, and the
    /// snapshot is marked editable only when neither supplies a refusal.
    /// </summary>
    internal TrainCompositionSnapshot CapturePhysicalComposition(
        Guid sessionId,
        Guid trainId,
        string? outerRefusal = null)
    {
        lock (gate) {
            if (sessionId == Guid.Empty || !knownTrains.ContainsKey(trainId)) {
                throw Invalid("native_physical_train_missing");
            }
            var (formation, freight, _) = ReadFormationData(operationalData);
            var composition = CurrentComposition().Item1;
            var refusal = outerRefusal ?? FreightEditReason();
            return new TrainCompositionSnapshot(
                sessionId,
                trainId,
                composition.Revision,
                formation.Revision,
                freight.Revision,
                refusal is null,
                refusal) { Coupling = PhysicalCouplingObservation(trainId, composition) };
        }
    }

    /// <summary>
    /// Returns null when the train has no coupling pair or the paired train is not known; the
    /// fourth argument is true when this train holds at least one of the shared blocks.
    /// </summary>
    private TrainCouplingObservation? PhysicalCouplingObservation(
        Guid trainId,
        NativeCompositionState state)
    {
        var pair = state.PairOf(trainId);
        if (pair is null || !knownTrains.TryGetValue(pair.Other(trainId), out var other)) {
            return null;
        }
        return new(
            other.TrainId,
            other.Name,
            pair.Armed,
            pair.Shared.Any(row => row.HolderTrainId == trainId),
            [.. pair.Shared.Select(row => row.BlockId).ToArray()],
            pair.ArmedUntilUtc);
    }

    internal TrainCompositionOutcome SeparateTrain(
        Guid sessionId,
        Guid trainId,
        TrainCompositionRequest request,
        PhysicalFreightPosition? position,
        Guid operatorId,
        DateTimeOffset now,
        IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition> points,
        ImmutableArray<NativePhysicalManualRouteBlock> routeBlocks)
    {
        lock (gate) {
            RequireLive();
            UsageJson.RequireUtc(now);
            ArgumentNullException.ThrowIfNull(request);
            ArgumentNullException.ThrowIfNull(points);
            var refusal = FreightEditReason();
            if (refusal is not null) {
                throw Invalid(refusal);
            }
            // An empty session or operator id, a missing confirmation and an unknown train are all
            // reported with the same confirmation code.
            if (sessionId == Guid.Empty || operatorId == Guid.Empty ||
                !request.Confirmed || !knownTrains.ContainsKey(trainId)) {
                throw Invalid("simulation_freight_confirmation_required");
            }
            if (request.SeparateAt is not { } through ||
                request.NewId is not { } leadingId || leadingId == Guid.Empty) {
                throw Invalid("native_composition_separate_at_invalid");
            }

            var (formation, freight, _) = ReadFormationData(operationalData);
            var composition = CurrentComposition().Item1;
            // The caller must have seen the current composition, formation and freight revisions,
            // so a split built on stale data is refused.
            if (request.ExpectedRevision != composition.Revision ||
                request.ExpectedFormationRevision != formation.Revision ||
                request.ExpectedFreightRevision != freight.Revision) {
                throw Invalid("native_composition_revision_changed");
            }

            NativePhysicalFreightBody? body = null;
            // A freight body is rebuilt only when a position is given, and that requires a
            // measured train length; geometry failures are rethrown under their own message.
            if (position is not null) {
                var length = NativePhysicalOperatingEquipment.MeasuredLengthMm(input.Definition, Capture(), trainId)
                             ?? throw Invalid("simulation_train_length_required");
                try {
                    body = Geometry().Reconstruct(position.EdgeId, position.OffsetMm,
                        position.ForwardAlongEdge, length, points);
                } catch (InvalidDataException exception) {
                    throw Invalid(exception.Message);
                }
            }

            var split = PlanSplit(trainId, through, leadingId, request.TailLengthMm,
                request.NewTrainName, request.MarkAsSet, body, null);
            var nextFreight = freight;
            // A ledger move is added only when the split leaves a non-empty body without engines,
            // and the ledger is capped at 128 moves.
            if (split.Engineless && !split.LeavingBody.IsEmpty) {
                if (freight.Moves.Length >= 128) {
                    throw Invalid("simulation_freight_capacity_exceeded");
                }
                nextFreight = WithLedgerMove(freight, SplitMove(sessionId, operatorId, split));
            }
            // Validation runs on the encoded formation before CommitSplit, so a failure here
            // throws before anything is committed.
            var nextFormation = EncodeChange(split.Composition, split.Formation, nextFreight, null);
            ValidatePhysicalFormationData(nextFormation, split.Registered(consists));
            CommitSplit(split, nextFormation, now);
            // Freight state is replaced only when a ledger move produced a new freight object.
            if (!ReferenceEquals(nextFreight, freight)) {
                freightState = nextFreight;
            }

            // The created train takes the caller's new id and is flagged as existing for this
            // session only.
            return new TrainCompositionOutcome("separate", trainId) {
                CreatedTrainId = leadingId,
                CreatedTrainSessionOnly = true,
                CreatedTrainEngineless = split.Engineless,
                CreatedTrainIsSet = split.IsSet
            };
        }
    }
}
