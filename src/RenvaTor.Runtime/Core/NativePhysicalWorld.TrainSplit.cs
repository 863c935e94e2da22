/*
 * Splits one placed train into a kept train that retains the original id and a new leaving train,
 * then records the change. PlanSplit checks composition, placement, identity reuse and measured
 * length, divides the physical makeup, decides which half keeps the identity and, when a laid body
 * is given, cuts its track spans. It then trial-registers both definitions in a scratch address
 * registry and returns a PhysicalSplit with the next formation, assigning no fields itself.
 * CommitSplit applies such a plan to the live registry, consists, known trains, placements and
 * facing evidence, and stores an encoded string such as EncodeChange produces, which writes
 * composition, formation, ledger and optional reports into the operational JSON. SplitMove and
 * WithLedgerMove build and append the matching "setout-cars" freight ledger move.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>Core-owned physical-world truth. It captures and replaces only its own collaborator sections.</summary>
internal sealed partial class NativePhysicalWorld
{
    /// <summary>
    /// Builds a split plan or throws an Invalid error code; `at` is handed to makeup.Separate, and
    /// tailLengthMm, when given, replaces the summed unit length of the part after `at`.
    /// </summary>
    private PhysicalSplit PlanSplit(Guid trainId, int at, Guid newId, double? tailLengthMm, string? newName, bool markAsSet, NativePhysicalFreightBody? laid, Guid? conductorJobId)
    {
        var (formation, freight, _) = this.ReadFormationData(this.operationalData);
        var (composition, trains, current) = this.CurrentComposition();
        // A train that is already part of a coupling pair cannot be split.
        if (composition.PairOf(trainId) is not null)
        {
            throw Invalid("native_composition_train_coupling");
        }

        // The train needs a world entry whose placement occupies at least one block.
        if (!this.trains.TryGetValue(trainId, out var world) || world.Placement.OccupiedBlockIds.IsDefaultOrEmpty)
        {
            throw Invalid("simulation_placement_required");
        }

        var snapshot = this.Capture();
        var makeup = this.PhysicalMakeup(trainId, current, snapshot);
        Organizations.NativeCompositionMakeup retained;
        Organizations.NativeCompositionMakeup leaving;
        // Separate reports a bad split index as InvalidDataException, which is turned into an
        // Invalid error with the same message.
        try
        {
            (retained, leaving) = makeup.Separate(at);
        }
        catch (InvalidDataException exception)
        {
            throw Invalid(exception.Message);
        }

        var retainedIdentity = retained.AsSplitPart(true, makeup.LeadControllingLocomotive);
        var leavingIdentity = leaving.AsSplitPart(false, makeup.LeadControllingLocomotive);
        // When the retained half does not keep the identity, the roles swap: the leaving half
        // keeps trainId and the retained half becomes the new train.
        var retainedKeepsIdentity = TrainCouplingDecider.KeepsIdentity(retainedIdentity, leavingIdentity);
        var requestedLeaving = retainedKeepsIdentity ? leaving : retained;
        var (keptMakeup, leavingMakeup) = (retainedKeepsIdentity ? retained : leaving, requestedLeaving);
        // Only an engineless leaving part may be marked as set, and only such a part goes through
        // the passenger equipment check as a non-pickup.
        var engineless = leavingMakeup.Locomotives.IsEmpty;
        if (markAsSet && !engineless)
        {
            throw Invalid("native_composition_set_requires_cars");
        }

        if (engineless)
        {
            var refusal = PassengerEquipmentRefusal(leavingMakeup.Cars, trainId, conductorJobId, pickup: false);
            if (refusal is not null)
            {
                throw Invalid(refusal);
            }
        }

        var unitsById = this.input.Definition.Roster.Inventory.ToDictionary(item => item.Id);
        // Despite its name, this is the length of the part after `at`, and it becomes the detached
        // length; null, NaN, infinite, zero or anything up to 1e-6 mm is rejected.
        var retainedLength = tailLengthMm ?? UnitLength(leaving.Sequence.Select(item => item.VehicleId), unitsById);
        if (retainedLength is not { } retainedMm || !double.IsFinite(retainedMm) || retainedMm <= 0.000001)
        {
            throw Invalid("simulation_train_length_required");
        }

        // newId must be unused as known train, consist key, freight cut id, current train row,
        // composition train or retired train.
        if (this.knownTrains.ContainsKey(newId)
            || this.consists.ContainsKey(newId)
            || freight.Moves.Any(move => move.CutId == newId)
            || trains.Any(row => row.TrainId == newId)
            || composition.Trains.Any(row => row.TrainId == newId)
            || composition.Retired.Any(row => row.TrainId == newId))
        {
            throw Invalid("native_composition_identity_reused");
        }

        var measured = Organizations.NativePhysicalOperatingEquipment.MeasuredLengthMm(this.input.Definition, snapshot, trainId);
        // The tail must be shorter than the measured train by more than 1e-6 mm, so both parts end
        // with positive length; for example measured 48000 and tail 12000 give retained 36000 and
        // detached 12000.
        if (measured is not { } measuredMm || retainedMm >= measuredMm - 0.000001)
        {
            throw Invalid("simulation_train_length_required");
        }

        var occupied = world.Placement.OccupiedBlockIds;
        var retainedBody = System.Collections.Immutable.ImmutableArray<Organizations.NativeSimulationTrackSpan>.Empty;
        var detachedBody = System.Collections.Immutable.ImmutableArray<Organizations.NativeSimulationTrackSpan>.Empty;
        // Defaults for the case without a laid body; the laid branch replaces them with the
        // lengths the geometry split reports.
        var retainedLengthMm = measuredMm - retainedMm;
        var detachedLengthMm = retainedMm;
        System.Collections.Immutable.ImmutableArray<Guid> tailBlocks;
        System.Collections.Immutable.ImmutableArray<Guid> retainedBlocks;
        Guid retainedCurrent;
        Guid detachedCurrent;
        // With a laid body, the spans are cut at the tail length and each part gets the occupied
        // blocks it touches.
        if (laid is not null)
        {
            var geometry = this.Geometry();
            NativePhysicalFreightSplit split;
            try
            {
                split = geometry.Split(laid.Spans, retainedMm);
            }
            catch (InvalidDataException exception)
            {
                throw Invalid(exception.Message);
            }

            // The laid body must overlap at least one block the train currently occupies.
            if (!laid.TouchedBlockIds.Any(occupied.Contains))
            {
                throw Invalid("native_physical_freight_position_mismatch");
            }

            var retainedTouched = geometry.Occupancy(split.Retained).TouchedBlockIds;
            // Tail blocks are the occupied blocks touched by the detached spans; retained blocks
            // are all other occupied blocks plus those the retained spans touch, so a block under
            // the cut can land in both lists.
            tailBlocks = geometry.Occupancy(split.Detached).TouchedBlockIds.Where(occupied.Contains).ToImmutableArray();
            var tail = tailBlocks;
            retainedBlocks = occupied.Where(block => !tail.Contains(block) || retainedTouched.Contains(block)).Order().ToImmutableArray();
            if (tailBlocks.IsEmpty || !retainedBlocks.Any(retainedTouched.Contains))
            {
                throw Invalid("native_physical_freight_position_mismatch");
            }

            // The current block stays when it is still retained; otherwise the front block of the
            // retained spans takes over.
            retainedCurrent = retainedBlocks.Contains(world.Placement.CurrentBlockId)
                ? world.Placement.CurrentBlockId
                : FrontBlock(split.Retained, retainedBlocks);
            detachedCurrent = FrontBlock(split.Detached, tailBlocks);
            (retainedBody, detachedBody) = (split.Retained, split.Detached);
            retainedLengthMm = split.RetainedLengthMm;
            detachedLengthMm = split.DetachedLengthMm;
        }
        else if (occupied.Length != 1 || occupied[0] != world.Placement.CurrentBlockId)
        {
            throw Invalid("uncouple_train_spans_blocks_by_placement");
        }
        else
        {
            tailBlocks = occupied;
            retainedBlocks = occupied;
            retainedCurrent = detachedCurrent = world.Placement.CurrentBlockId;
        }

        if (retainedCurrent == System.Guid.Empty || detachedCurrent == System.Guid.Empty)
        {
            throw Invalid("simulation_block_location_required");
        }

        // NewTrainName receives the leaving identity first and the kept identity second, whichever
        // half each one is.
        var name = TrainCouplingDecider.NewTrainName(retainedKeepsIdentity ? leavingIdentity : retainedIdentity, retainedKeepsIdentity ? retainedIdentity : leavingIdentity, newName, unitsById);
        var keptBlocks = retainedKeepsIdentity ? retainedBlocks : tailBlocks;
        var keptCurrent = retainedKeepsIdentity ? retainedCurrent : detachedCurrent;
        var leavingBlocks = retainedKeepsIdentity ? tailBlocks : retainedBlocks;
        var leavingCurrent = retainedKeepsIdentity ? detachedCurrent : retainedCurrent;
        var keptSpan = retainedKeepsIdentity ? retainedLengthMm : detachedLengthMm;
        var leavingSpan = retainedKeepsIdentity ? detachedLengthMm : retainedLengthMm;
        // When the retained half leaves, its spans are reversed and each span's ends swapped, so
        // [(A,0,100),(B,0,50)] becomes [(B,50,0),(A,100,0)].
        var leavingBody = retainedKeepsIdentity
            ? detachedBody
            : System.Runtime.InteropServices.ImmutableCollectionsMarshal.AsImmutableArray(
                retainedBody.Reverse().Select(span => new Organizations.NativeSimulationTrackSpan(span.EdgeId, span.ToMm, span.FromMm)).ToArray());
        var newConsist = Guid.NewGuid();
        // Passed as the address argument of the trial fold only; the final fold uses the address
        // the scratch registry assigns.
        var newCab = engineless ? 0 : 1;
        // The retained body goes to the fold only when the kept part has no locomotives.
        var foldBody = keptMakeup.Locomotives.IsEmpty
            ? retainedBody
            : System.Collections.Immutable.ImmutableArray<Organizations.NativeSimulationTrackSpan>.Empty;
        // This trial split exists only to derive definitions for address registration; it is
        // rebuilt below with the real address.
        var candidateSplit = Organizations.NativeCompositionFold.Split(trains, composition, trainId, keptMakeup.Locomotives, this.SplitLeavingTrain(newId, name, leavingMakeup, engineless, markAsSet, newConsist, leavingBody, newCab, newName, trainId), foldBody, keptMakeup.LeadControllingLocomotive);
        var definitions = this.AdoptedDefinitions();
        var candidateDefinitions = this.ComposedDefinitions(Organizations.NativeCompositionFold.Apply(trains, candidateSplit), definitions)
            .ToDictionary(row => row.TrainId);
        // The scratch registry covers 9800 to 9899 and is seeded with real decoder addresses and
        // every live binding except this train's, so the trial leaves this.registry untouched.
        var candidateRegistry = new ConsistAddressRegistry(9800, 9899);
        candidateRegistry.SetKnownRealDecoderAddresses(SavedConsistRestoreValidator.Build(
            System.Collections.Immutable.ImmutableArray<SavedConsistState>.Empty,
            this.input.Definition.Roster,
            this.input.Definition.HardwareConfiguration,
            this.scope.LayoutId).KnownRealDecoderAddresses);
        foreach (var binding in this.registry.Snapshot().Where(binding => binding.RegistrationId != world.RegistrationId))
        {
            candidateRegistry.Register(binding.Definition);
        }

        // The kept train asks for the virtual address its current consist already holds, and the
        // new train is registered with VirtualAddress 0, after which the address the registry
        // returns is used.
        var kept = candidateRegistry.Register(candidateDefinitions[trainId] with { VirtualAddress = this.consists.Values.Single(item => item.Binding.RegistrationId == this.trains[trainId].RegistrationId).Binding.Definition.VirtualAddress });
        var keptOutcome = candidateRegistry.Register(candidateDefinitions[newId] with { VirtualAddress = 0 });
        // The kept train's failure reason takes precedence, then the new train's, then a generic
        // code.
        if (!kept.Success || !keptOutcome.Success)
        {
            throw Invalid(kept.Reason ?? keptOutcome.Reason ?? "native_physical_composition_address_changed");
        }

        var leavingAddress = keptOutcome.Binding.Definition.VirtualAddress;
        // Blocks in both lists are where the two parts still meet; when the leaving part has
        // engines, these blocks become a coupling pair between the two trains.
        var sharedBlocks = tailBlocks.Intersect(retainedBlocks).Order().ToArray();
        var providedSplit = Organizations.NativeCompositionFold.Split(trains, composition, trainId, keptMakeup.Locomotives, this.SplitLeavingTrain(newId, name, leavingMakeup, engineless, markAsSet, newConsist, leavingBody, leavingAddress, newName, trainId), foldBody, keptMakeup.LeadControllingLocomotive);
        if (sharedBlocks.Length != 0 && !engineless)
        {
            (var lead, var rear) = retainedKeepsIdentity
                ? (Organizations.NativeCompositionEnd.Rear, Organizations.NativeCompositionEnd.Lead)
                : (Organizations.NativeCompositionEnd.Lead, Organizations.NativeCompositionEnd.Rear);
            var pairs = providedSplit.Pairs.Append(new Organizations.NativeCouplingPair(
                trainId,
                newId,
                false,
                lead,
                rear,
                System.Collections.Immutable.ImmutableArray<Guid>.Empty,
                sharedBlocks.Select(block => new Organizations.NativeSharedBlock(block, trainId)).ToImmutableArray(),
                null)
            {
                // Bodies are attached only for a laid split, each train id paired with the span
                // list of the half it now owns.
                Bodies = laid is null
                    ? System.Collections.Immutable.ImmutableArray<Organizations.NativeCouplingBody>.Empty
                    : retainedKeepsIdentity
                        ? System.Runtime.InteropServices.ImmutableCollectionsMarshal.AsImmutableArray(
                        new[]
                        {
                            new Organizations.NativeCouplingBody(trainId, retainedBody),
                            new Organizations.NativeCouplingBody(newId, detachedBody),
                        })
                        : System.Runtime.InteropServices.ImmutableCollectionsMarshal.AsImmutableArray(
                        new[]
                        {
                            new Organizations.NativeCouplingBody(trainId, detachedBody),
                            new Organizations.NativeCouplingBody(newId, retainedBody),
                        }),
            }).ToArray();
            providedSplit = Organizations.NativeCompositionFold.WithPairs(trains, providedSplit, pairs);
        }

        // Definitions are recomputed from the final split so they carry the pair, and the kept
        // definition takes the address confirmed by the scratch registration.
        var candidateDefinitionsWithSplit = this.ComposedDefinitions(
            Organizations.NativeCompositionFold.Apply(trains, providedSplit),
            definitions).ToDictionary(row => row.TrainId);
        var keptDefinition = candidateDefinitionsWithSplit[trainId] with { VirtualAddress = kept.Binding.Definition.VirtualAddress };
        var leavingDefinition = candidateDefinitionsWithSplit[newId];
        // The checked increment throws OverflowException at the revision limit; the old row for
        // trainId is replaced by kept and new rows, ordered by train id.
        var nextFormation = formation with
        {
            Revision = checked(formation.Revision + 1),
            Trains = formation.Trains
                .Where(row => row.TrainId != trainId)
                .Append(new Organizations.NativeSimulationTrainFormation(trainId, keptMakeup.Cars, keptSpan))
                .Append(new Organizations.NativeSimulationTrainFormation(newId, leavingMakeup.Cars, leavingSpan))
                .OrderBy(row => row.TrainId)
                .ToImmutableArray(),
        };
        Organizations.NativeSimulationFormationState.Validate(nextFormation, this.scope.LayoutId);
        return new PhysicalSplit(trainId, newId, name, engineless, markAsSet, providedSplit, nextFormation,
            keptDefinition, leavingDefinition, keptBlocks, keptCurrent, leavingBlocks, leavingCurrent, retainedBody, detachedBody, leavingBody,
            [.. leavingMakeup.Sequence.Select(item => item.VehicleId)], leavingSpan);
    }

    private void CommitSplit(PhysicalSplit plan, string encoded, DateTimeOffset now)
    {
        // Registers into the live registry, kept train first, then the leaving train, throwing on
        // either failure.
        var kept = this.registry.Register(plan.KeptDefinition);
        if (!kept.Success)
        {
            throw Invalid(kept.Reason ?? "native_physical_composition_address_changed");
        }

        var leaving = this.registry.Register(plan.LeavingDefinition);
        if (!leaving.Success)
        {
            throw Invalid(leaving.Reason ?? "native_physical_composition_address_changed");
        }

        // ImmutableDictionary.Add throws if the leaving consist id is already present, while
        // SetItem overwrites the kept entry.
        this.consists = this.consists
            .SetItem(plan.KeptDefinition.ConsistId, new NativeWorldConsist(kept.Binding, false, System.Collections.Immutable.ImmutableArray<string>.Empty))
            .Add(plan.LeavingDefinition.ConsistId, new NativeWorldConsist(leaving.Binding, false, System.Collections.Immutable.ImmutableArray<string>.Empty));
        var leavingAddress = KnownAddress(plan.LeavingDefinition);
        this.knownTrains = this.knownTrains.Add(plan.NewId, new KnownRestoreTrain(plan.NewId, plan.Name, leavingAddress));
        var keptPlacement = this.trains[plan.TrainId].Placement;
        // The new train inherits facing, forward command and nothing else from the kept placement;
        // the kept train only has its current and occupied blocks replaced.
        this.SetTrains(this.trains
            .SetItem(plan.TrainId, new NativeWorldTrain(keptPlacement with { CurrentBlockId = plan.KeptCurrent, OccupiedBlockIds = plan.KeptBlocks }, plan.KeptDefinition.ConsistId, kept.Binding.RegistrationId, now))
            .Add(plan.NewId, new NativeWorldTrain(new RestoredTrainPlacement(
                plan.NewId,
                plan.Name,
                leavingAddress,
                plan.LeavingCurrent,
                plan.LeavingBlocks,
                keptPlacement.Facing,
                keptPlacement.ForwardCommanded,
                plan.LeavingDefinition.OutputConnectionId),
                plan.LeavingDefinition.ConsistId,
                leaving.Binding.RegistrationId,
                now)));
        // Facing evidence for the new train is seeded from the kept train's facing at its new
        // current block.
        this.facingEvidence = this.facingEvidence.SetItem(plan.NewId, new PhysicalFacingEvidence(plan.LeavingCurrent, keptPlacement.Facing, now, true));
        this.RetireTrainWorldProof(plan.TrainId);
        this.RetireTrainWorldProof(plan.NewId);
        // State is stored and the revision bumped only after every collection has been updated,
        // and freight protection is recomputed last so it sees the new trains.
        this.operationalData = encoded;
        this.revision++;
        this.requiresSave = true;
        this.freightProtection = this.occupancy.SetFreightProtection(this.ProtectionFrom());
    }

    /// <summary>
    /// The move ends at the last span of the leaving body; an empty body would throw here.
    /// </summary>
    private Contracts.SimulationFreightMove SplitMove(System.Guid sessionId, System.Guid operatorId, PhysicalSplit plan)
    {
        var end = plan.LeavingBody[^1];
        return new(this.freightState.Moves.Length + 1L, sessionId, this.lastTick, operatorId, "setout-cars", plan.TrainId, plan.NewId, plan.LeavingVehicles, plan.LeavingLengthMm,
            end.EdgeId, end.ToMm);
    }

    /// <summary>
    /// The sequence is reassigned from the given ledger's length, overriding whatever number
    /// SplitMove used, and the result is validated against the layout before it is returned.
    /// </summary>
    private Organizations.NativeSimulationFreightState WithLedgerMove(Organizations.NativeSimulationFreightState freight, Contracts.SimulationFreightMove move)
    {
        var next = freight with
        {
            SchemaVersion = 4,
            Revision = checked(freight.Revision + 1),
            Moves = freight.Moves.Add(move with { Sequence = checked(freight.Moves.Length + 1) }),
        };
        Organizations.NativeSimulationFreightState.Validate(next, this.scope.LayoutId);
        return next;
    }

    /// <summary>
    /// Parses the current operational data and replaces only the four native sections, leaving
    /// every other property as it was; a null reports argument keeps any existing reports section.
    /// </summary>
    private string EncodeChange(Organizations.NativeCompositionState composition, Organizations.NativeSimulationFormationState formation, Organizations.NativeSimulationFreightState ledger, NativePhysicalFreightReportState? reports)
    {
        var node = System.Text.Json.Nodes.JsonNode.Parse(this.operationalData) as System.Text.Json.Nodes.JsonObject
            ?? throw Invalid("native_physical_formation_state_invalid");
        node["nativeFormation"] = System.Text.Json.JsonSerializer.SerializeToNode(formation, Contracts.AccountProtocol.Json);
        node["nativeComposition"] = composition.Write();
        node["nativeFreight"] = System.Text.Json.JsonSerializer.SerializeToNode(ledger, Contracts.AccountProtocol.Json);
        if (reports is not null)
        {
            node["nativePhysicalFreightReports"] = System.Text.Json.JsonSerializer.SerializeToNode(reports, Contracts.AccountProtocol.Json);
        }

        var encoded = node.ToJsonString(Contracts.AccountProtocol.Json);
        // The limit is 8 MiB, 8388608 bytes of UTF-8, checked on the final string.
        if (System.Text.Encoding.UTF8.GetByteCount(encoded) > 8 * 1024 * 1024)
        {
            throw Invalid("native_physical_formation_state_capacity");
        }

        return encoded;
    }

    /// <summary>
    /// Uses the first power unit's real DCC address, or -1 when there are no power units or the
    /// array is default.
    /// </summary>
    private static int KnownAddress(SoftwareConsistDefinition definition) => definition.PowerUnits.IsDefaultOrEmpty ? -1 : definition.PowerUnits[0].RealDccAddress;
}
