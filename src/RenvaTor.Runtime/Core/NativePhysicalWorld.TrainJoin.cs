/*
 * Arms, disarms and completes the coupling of two trains. ArmJoin checks revisions, finds a
 * coupling way between the two reported bodies and judges whether they can physically couple. If
 * they can, it records an armed pair that expires after a set lifetime. Disarm drops that arm.
 * JoinTrains needs an armed pair matching the same primary and secondary; it re-judges the pair
 * against its stored way, merges both makeups into one surviving train and rewrites formation,
 * composition, registry and train state. Every entry point holds the gate lock, requires a live
 * world and UTC time, and clears or sets pairEndings for the trains it touches.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Organizations;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RenvaTor;
using NorraTia.Domain.RenvaTor;

namespace RenvaTor.Runtime.Core;

internal sealed partial class NativePhysicalWorld
{
    /// <summary>
    /// Stale revisions and frozen freight throw, while train-level refusals return a null outcome
    /// with a verdict and a reason string, so callers can show why arming failed without an
    /// exception.
    /// </summary>
    internal (TrainCompositionOutcome Outcome, TrainCoupleVerdict Verdict, string? Reason) ArmJoin(
        Guid primaryId, Guid secondaryId, TrainCompositionRequest request,
        ImmutableArray<NativeSimulationTrackSpan> primaryBody,
        ImmutableArray<NativeSimulationTrackSpan> secondaryBody,
        IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition> points,
        ImmutableArray<NativePhysicalManualRouteBlock> routeBlocks,
        DateTimeOffset now)
    {
        lock (gate)
        {
            RequireLive(); UsageJson.RequireUtc(now);
            var frozen = FreightEditReason();
            if (frozen is not null) throw Invalid(frozen);
            var (formation, freight, _) = ReadFormationData(operationalData);
            var (composition, components, result) = CurrentComposition();
            // All three revisions must equal the ones the caller read, so a composition, formation
            // or freight edit made in between rejects the arm instead of acting on outdated state.
            if (request.ExpectedRevision != composition.Revision
                || request.ExpectedFormationRevision != formation.Revision
                || request.ExpectedFreightRevision != freight.Revision)
                throw Invalid("native_composition_revision_changed");
            // Placeholder verdict for early refusals where no physical check has run: a
            // TrainNotFound status with no consequences.
            var none = NativeCoupleVerdict.Read(NorraTia.Domain.RenvaTor.Coupling.CoupleEligibilityResult.Blocked(
                CoupleEligibilityStatus.TrainNotFound), []);
            // Passing the same id twice is reported as not found, so a train can never be paired
            // with itself.
            if (primaryId == secondaryId
                || !trains.TryGetValue(primaryId, out var primaryTrain)
                || !trains.TryGetValue(secondaryId, out var secondaryTrain))
                return (null, none, "native_composition_couple_train_not_found");
            if (primaryBody.IsDefaultOrEmpty || secondaryBody.IsDefaultOrEmpty)
                return (null, none, "native_composition_position_required");
            // A train already in any pair, armed or not, cannot be armed again.
            if (composition.PairOf(primaryId) is not null || composition.PairOf(secondaryId) is not null)
                return (null, none, "native_composition_train_coupling");
            // Returns the two coupling ends and the blocks between them, or null; the out flag
            // separates trains standing side by side from trains simply not on one line.
            var way = FindCouplingWay(
                primaryId, secondaryId, primaryBody, secondaryBody, points, out var parallel);
            if (way is null)
            {
                var status = parallel ? CoupleEligibilityStatus.Parallel : CoupleEligibilityStatus.NotOnLine;
                return (null, NativeCoupleVerdict.Read(
                    NorraTia.Domain.RenvaTor.Coupling.CoupleEligibilityResult.Blocked(status), []),
                    parallel ? NativeCoupleVerdict.StatusReason(status) : "native_composition_arm_not_on_line");
            }
            // One snapshot feeds both makeups so they describe the same instant.
            var snapshot = Capture();
            var primaryMakeup = PhysicalMakeup(primaryId, result, snapshot);
            var secondaryMakeup = PhysicalMakeup(secondaryId, result, snapshot);
            // Union drops duplicates and Order sorts by Guid, e.g. way {B,C}, primary {A,B},
            // secondary {C,D} gives one entry each for A, B, C and D.
            var wayBlocks = way.Value.Way.Union(primaryTrain.Placement.OccupiedBlockIds)
                .Union(secondaryTrain.Placement.OccupiedBlockIds).Order().ToImmutableArray();
            var verdict = PhysicalVerdict(primaryId, secondaryId, primaryMakeup, secondaryMakeup, way.Value.PrimaryEnd,
                way.Value.SecondaryEnd, wayBlocks, routeBlocks, out var consequences);
            var armVerdict = NativeCoupleVerdict.Read(verdict, consequences);
            if (verdict.Status is not CoupleEligibilityStatus.Compatible)
                return (null, armVerdict, NativeCoupleVerdict.StatusReason(verdict.Status));
            // Trial join only; the merged result is discarded, and an InvalidDataException message
            // becomes the refusal reason.
            try { primaryMakeup.Join(way.Value.PrimaryEnd, secondaryMakeup, way.Value.SecondaryEnd); }
            catch (InvalidDataException failure) { return (null, armVerdict, failure.Message); }
            // Armed ways are capped at 64 blocks, counting both trains' own blocks.
            if (wayBlocks.Length > 64)
                return (null, armVerdict, "native_composition_arm_way_too_long");
            var bodies = ImmutableArray.Create(new NativeCouplingBody(primaryId, primaryBody));
            if (!secondaryBody.IsDefaultOrEmpty) bodies = bodies.Add(new NativeCouplingBody(secondaryId, secondaryBody));
            // Stores the pair as armed with no shared data, the found ends and way, the reported
            // bodies, and an expiry of now plus ArmLifetime.
            WritePairs(components, composition, composition.Pairs.Append(new NativeCouplingPair(
                primaryId, secondaryId, true, way.Value.PrimaryEnd, way.Value.SecondaryEnd, wayBlocks, [],
                now + TrainCompositionProtocol.ArmLifetime) { Bodies = bodies }));
            // Clears any earlier ending reason so the fresh arm is not reported as ended.
            pairEndings.Remove(primaryId); pairEndings.Remove(secondaryId);
            return (new TrainCompositionOutcome("arm-join", primaryId), armVerdict, null);
        }
    }

    internal void Disarm(Guid trainId, DateTimeOffset now)
    {
        lock (gate)
        {
            RequireLive();
            UsageJson.RequireUtc(now);
            // PairOf finds the pair through either train id, so disarming works from the primary
            // or the secondary.
            var (composition, components, _) = CurrentComposition();
            var pair = composition.PairOf(trainId);
            if (pair is not { Armed: true }) throw Invalid("native_composition_not_armed");
            // A pair without shared data is removed outright; otherwise it is kept but unarmed,
            // with its way and expiry cleared so the shared data survives.
            WritePairs(components, composition, pair.Shared.IsDefaultOrEmpty
                ? composition.Pairs.Where(row => row != pair)
                : composition.Pairs.Select(row => row == pair
                    ? row with { Armed = false, WayBlockIds = [], ArmedUntilUtc = null } : row));
            // Both trains get the same ending reason, whichever id was passed in.
            pairEndings[pair.PrimaryTrainId] = "native_composition_arm_disarmed";
            pairEndings[pair.SecondaryTrainId] = "native_composition_arm_disarmed";
        }
    }

    internal TrainCompositionOutcome JoinTrains(
        Guid sessionId,
        Guid primaryId,
        TrainCompositionRequest request,
        PhysicalFreightPosition position,
        Guid operatorId,
        DateTimeOffset now,
        IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition> points,
        ImmutableArray<NativePhysicalManualRouteBlock> routeBlocks)
    {
        lock (gate)
        {
            RequireLive();
            UsageJson.RequireUtc(now);
            ArgumentNullException.ThrowIfNull(request);
            ArgumentNullException.ThrowIfNull(position);
            ArgumentNullException.ThrowIfNull(points);
            var frozen = FreightEditReason();
            if (frozen is not null) throw Invalid(frozen);
            // Joining needs a session, an operator, a secondary train and an explicit
            // confirmation; a missing one fails before any state is read.
            if (sessionId == Guid.Empty || request.SecondaryTrainId is not { } secondaryId ||
                operatorId == Guid.Empty || !request.Confirmed)
                throw Invalid("simulation_freight_confirmation_required");
            var (formation, freight, _) = ReadFormationData(operationalData);
            var (composition, components, result) = CurrentComposition();
            if (request.ExpectedRevision != composition.Revision ||
                request.ExpectedFormationRevision != formation.Revision ||
                request.ExpectedFreightRevision != freight.Revision)
                throw Invalid("native_composition_revision_changed");
            // The armed pair must match the roles exactly: calling with primary and secondary
            // swapped is rejected.
            var pair = composition.PairOf(primaryId);
            if (pair is not { Armed: true } || pair.PrimaryTrainId != primaryId || pair.SecondaryTrainId != secondaryId)
                throw Invalid("native_composition_not_armed");
            if (!trains.TryGetValue(primaryId, out var primaryTrain) ||
                !trains.TryGetValue(secondaryId, out var secondaryTrain))
                throw Invalid("native_composition_couple_train_not_found");
            var snapshot = Capture();
            var primaryMakeup = PhysicalMakeup(primaryId, result, snapshot);
            var secondaryMakeup = PhysicalMakeup(secondaryId, result, snapshot);
            // Re-judged against the way blocks stored at arm time, not a newly found way, so
            // changes since arming, such as route blocks, can still stop the join.
            var verdict = PhysicalVerdict(primaryId, secondaryId, primaryMakeup, secondaryMakeup,
                pair.PrimaryEnd, pair.SecondaryEnd, pair.WayBlockIds, routeBlocks, out _);
            if (verdict.Status is not CoupleEligibilityStatus.Compatible)
                throw Invalid(NativeCoupleVerdict.StatusReason(verdict.Status));

            var definitions = input.Definition.Roster.Inventory.ToDictionary(item => item.Id);
            // The decider picks which train id lives on; the two boolean pairs differ only in the
            // last flag, which is true for the primary.
            var survivorId = TrainCouplingDecider.Survivor(
                TrainCouplingDecider.TrainFacts.From(
                    primaryId, NameOriginOf(primaryId, composition), primaryMakeup.Sequence.Select(item => item.VehicleId),
                    definitions, false, true),
                TrainCouplingDecider.TrainFacts.From(
                    secondaryId, NameOriginOf(secondaryId, composition), secondaryMakeup.Sequence.Select(item => item.VehicleId),
                    definitions, false, false));
            var survivorIsPrimary = survivorId == primaryId;
            var absorbedId = survivorIsPrimary ? secondaryId : primaryId;
            var survivor = survivorIsPrimary ? primaryTrain : secondaryTrain;
            var survivorMakeup = survivorIsPrimary ? primaryMakeup : secondaryMakeup;
            // When the secondary survives and both pair ends are the same end, the combined makeup
            // and later the occupied spans are reversed.
            var reversedPrimary = !survivorIsPrimary && pair.PrimaryEnd == pair.SecondaryEnd;
            var combined = ComposeOrInvalid(
                () => primaryMakeup.Join(pair.PrimaryEnd, secondaryMakeup, pair.SecondaryEnd));
            var absorbedMakeup = survivorIsPrimary ? secondaryMakeup : primaryMakeup;
            // The survivor's lead controlling locomotive is kept if it has one, else the absorbed
            // train's.
            var orientedCombined = (reversedPrimary ? combined.Reversed() : combined).WithLead(
                survivorMakeup.LeadControllingLocomotive ?? absorbedMakeup.LeadControllingLocomotive);
            var primaryLength = NativePhysicalOperatingEquipment.MeasuredLengthMm(input.Definition, snapshot, primaryId);
            var secondaryLength = NativePhysicalOperatingEquipment.MeasuredLengthMm(input.Definition, snapshot, secondaryId);
            // Both measured lengths are required; their sum is the length of the merged body.
            if (primaryLength is not { } primaryFeet || secondaryLength is not { } secondaryFeet)
                throw Invalid("simulation_train_length_required");
            var totalLength = primaryFeet + secondaryFeet;
            if (totalLength > 1_000_000) throw Invalid("simulation_formation_member_limit");
            var low = position.EdgeId;
            var distance = position.OffsetMm;
            var forward = position.ForwardAlongEdge;
            // When the primary couples at its rear, the start point is first walked forward by the
            // secondary's length. Any leftover above 0.000001 means the walk could not cover it
            // and the position is rejected.
            if (pair.PrimaryEnd is NativeCompositionEnd.Rear)
            {
                var head = new NativePhysicalManualGraph(input.Definition).Walk(low, distance, forward, secondaryFeet, points);
                if (head.RemainingMm > 0.000001) throw Invalid(head.Reason ?? "native_physical_freight_position_mismatch");
                (low, distance, forward) = (head.EdgeId, head.OffsetMm, head.AlongMovement);
            }
            NativePhysicalFreightBody occupied;
            // Rebuilds the whole merged body from the start point; geometry errors become Invalid
            // failures.
            try { occupied = Geometry().Reconstruct(low, distance, forward, totalLength, points); }
            catch (InvalidDataException invalid) { throw Invalid(invalid.Message); }
            // The rebuilt body must touch at least one block occupied by each train, tying the
            // reported position to where both trains actually stand.
            if (!occupied.TouchedBlockIds.Any(primaryTrain.Placement.OccupiedBlockIds.Contains) ||
                !occupied.TouchedBlockIds.Any(secondaryTrain.Placement.OccupiedBlockIds.Contains))
                throw Invalid("native_physical_freight_position_mismatch");
            var definitionsForDecoders = AdoptedDefinitions();
            var survivorDefinition = consists.Values.Single(row => row.Binding.Definition.TrainId == survivorId)
                .Binding.Definition;
            var absorbedDefinition = consists.Values.Single(row => row.Binding.Definition.TrainId == absorbedId)
                .Binding.Definition;
            // A fresh virtual address is reserved only when the survivor has no locomotives, the
            // merged train gains some, and the survivor has no positive address.
            int? preAssigned = null;
            if (survivorMakeup.Locomotives.IsEmpty && !orientedCombined.Locomotives.IsEmpty &&
                survivorDefinition.VirtualAddress <= 0)
            {
                // Provisional fold with placeholder address 1, used only to derive the survivor's
                // definition for the registration below.
                var reserved = NativeCompositionFold.Join(
                    components, composition, survivorId, absorbedId, orientedCombined.Locomotives, 1,
                    orientedCombined.LeadControllingLocomotive);
                var addressRegistry = new ConsistAddressRegistry(9800, 9899);
                // Known real decoder addresses are loaded so the chosen address avoids them.
                addressRegistry.SetKnownRealDecoderAddresses(SavedConsistRestoreValidator.Build(
                    [], input.Definition.Roster, input.Definition.HardwareConfiguration,
                    scope.LayoutId).KnownRealDecoderAddresses);
                // Every other train's binding is registered in the scratch registry; the two
                // joining trains are left out because their definitions are being replaced.
                foreach (var binding in registry.Snapshot().Where(
                             row => row.Definition.TrainId != primaryId && row.Definition.TrainId != secondaryId))
                    addressRegistry.Register(binding.Definition);
                // Registering with VirtualAddress 0 lets the scratch registry choose an address
                // within its range.
                var assigned = addressRegistry.Register(ComposedDefinitions(
                    NativeCompositionFold.Apply(components, reserved), definitionsForDecoders)
                    .Single(row => row.TrainId == survivorId) with { VirtualAddress = 0 });
                if (!assigned.Success)
                    throw Invalid(assigned.Reason ?? "native_physical_composition_address_changed");
                preAssigned = assigned.Binding.Definition.VirtualAddress;
            }
            // Real fold: a null preAssigned leaves the survivor's address handling to the fold,
            // and the definition then falls back to the survivor's existing address.
            var nextComposition = NativeCompositionFold.Join(
                components, composition, survivorId, absorbedId, orientedCombined.Locomotives,
                preAssigned, orientedCombined.LeadControllingLocomotive);
            var definition = ComposedDefinitions(
                    NativeCompositionFold.Apply(components, nextComposition), definitionsForDecoders)
                .Single(row => row.TrainId == survivorId) with
                { VirtualAddress = preAssigned ?? survivorDefinition.VirtualAddress };

            // Replaces both trains' formation rows with one survivor row holding the merged cars
            // and total length, kept in train-id order; the revision bump is checked against
            // overflow.
            var nextFormation = formation with
            {
                Revision = checked(formation.Revision + 1),
                Trains = formation.Trains.Where(row => row.TrainId != primaryId && row.TrainId != secondaryId)
                    .Append(new NativeSimulationTrainFormation(
                        survivorId, orientedCombined.Cars, totalLength))
                    .OrderBy(row => row.TrainId).ToImmutableArray()
            };
            NativeSimulationFormationState.Validate(nextFormation, scope.LayoutId);
            // Only the nativeFormation and nativeComposition properties are replaced; other
            // operational data is carried over unchanged.
            var formationNode = JsonNode.Parse(operationalData) as JsonObject
                ?? throw Invalid("native_physical_formation_state_invalid");
            formationNode["nativeFormation"] = JsonSerializer.SerializeToNode(nextFormation, AccountProtocol.Json);
            formationNode["nativeComposition"] = nextComposition.Write();
            var nextData = formationNode.ToJsonString(AccountProtocol.Json);
            // The rewritten data may not exceed 8,388,608 bytes (8 MiB) of UTF-8.
            if (Encoding.UTF8.GetByteCount(nextData) > 8_388_608)
                throw Invalid("native_physical_formation_state_capacity");
            var nextDefinitions = consists.Values.Select(row => row.Binding.Definition)
                .Where(row => row.TrainId != primaryId && row.TrainId != secondaryId)
                .Append(definition).ToArray();
            // Validated against the consist definitions as they will be after the join, with the
            // survivor's new definition in place of both old ones.
            ValidatePhysicalFormationData(nextData, nextDefinitions);
            var blocks = primaryTrain.Placement.OccupiedBlockIds.Union(secondaryTrain.Placement.OccupiedBlockIds)
                .Order().ToImmutableArray();
            // In the reversed case, span order and each span's From/To are swapped so the front
            // block is found at the survivor's leading end.
            var frontBlock = FrontBlock(
                reversedPrimary ? occupied.Spans.Reverse().Select(span =>
                    new NativeSimulationTrackSpan(span.EdgeId, span.ToMm, span.FromMm)).ToImmutableArray() : occupied.Spans,
                blocks);
            if (frontBlock == Guid.Empty) throw Invalid("simulation_block_location_required");
            // State changes start here: all earlier steps only read world state or used local
            // copies.
            registry.Unregister(absorbedDefinition.ConsistId);
            var registered = registry.Register(definition);
            if (!registered.Success) throw Invalid(registered.Reason ?? "native_physical_composition_address_changed");
            consists = consists.Remove(absorbedDefinition.ConsistId).SetItem(
                definition.ConsistId,
                new NativeWorldConsist(registered.Binding, false, ImmutableArray<string>.Empty));
            // The absorbed train is dropped from known trains, trains and facing evidence. The
            // survivor keeps its placement fields but gets the merged blocks, the new front block,
            // the new consist and registration.
            knownTrains = knownTrains.Remove(absorbedId);
            SetTrains(trains.Remove(absorbedId).SetItem(survivorId, new NativeWorldTrain(
                survivor.Placement with { CurrentBlockId = frontBlock, OccupiedBlockIds = blocks },
                definition.ConsistId, registered.Binding.RegistrationId, now)));
            facingEvidence = facingEvidence.Remove(absorbedId);
            // World proofs of both trains are retired, since neither body matches what those
            // proofs described.
            RetireTrainWorldProof(primaryId);
            RetireTrainWorldProof(secondaryId);
            pairEndings.Remove(primaryId);
            pairEndings.Remove(secondaryId);
            // Committing the data bumps the world revision, marks it for saving and rebuilds
            // freight protection from the new occupancy.
            operationalData = nextData;
            revision++;
            requiresSave = true;
            freightProtection = occupancy.SetFreightProtection(ProtectionFrom());
            return new TrainCompositionOutcome("join", survivorId) { AbsorbedTrainId = absorbedId };
        }
    }

    /// <summary>
    /// Runs a merge and turns an InvalidDataException into the same Invalid failure used for other
    /// join refusals.
    /// </summary>
    private T ComposeOrInvalid<T>(Func<T> join)
    {
        try { return join(); }
        catch (InvalidDataException failure) { throw Invalid(failure.Message); }
    }
}
