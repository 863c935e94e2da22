/*
 * Expands one train in a physical world snapshot into a movement fact and a rule scope for each
 * block it sits on. Worlds looks the train up and works out the projected speed, length and speed
 * steps once. A local Add function then builds the facts and scope per block, putting the current
 * block first and the other occupied blocks after it. Projected turns a speed plan into mph with a
 * provenance, or into nothing.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

internal static class NativeTrainMovementFactsBuilder
{
    internal static ImmutableArray<(NativeTrainMovementFacts Facts, NativeRuleScope Scope)> Worlds(
        NativeTrainMovementEvaluationPhase phase, NativePhysicalWorldSnapshot state,
        LayoutRuntimeDefinition definition, Guid organizationId, PhysicalTrainFacts train, NativeManualSpeedPlan plan,
        long controlGeneration, long profileGeneration, Guid intentId, Guid runtimeId, Guid sessionId,
        Guid? actorId, string actorOrigin, string sourceTenure, string selectedRuleSourceDigest,
        NativeRouteOperatingRuleRequestBuilder? geography, DateOnly operatingDate,
        int? previousAcknowledgedSpeedStep, string? reevaluationCause = null,
        NativeManualSpeedPlan? requestIdentity = null, NativeTrainMotionContext? motion = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(plan);
        // A train absent from the snapshot yields an empty array, not an error.
        if (!state.Trains.TryGetValue(train.TrainId, out NativeWorldTrain world))
            return [];
        Guid? currentBlock = world.Placement.CurrentBlockId == Guid.Empty
            ? null : world.Placement.CurrentBlockId;
        // Occupied ids drop empty ids, the current block and duplicates, so each block gets one
        // entry, kept in first-seen order.
        Guid[] remainders = [.. world.Placement.OccupiedBlockIds.Where(id => id != Guid.Empty && id != currentBlock).Distinct()];
        (decimal? projected, NativeTrainMovementSpeedProvenance? provenance) = Projected(plan, motion);
        // The requested step comes from requestIdentity when it is given, while the candidate step
        // is always the plan's own. With an identity step of 40 and a plan step of 32, requested
        // is 40 and candidate is 32.
        int requestedStep = requestIdentity?.RequestedSpeedStep ?? plan.RequestedSpeedStep;
        int candidateStep = plan.RequestedSpeedStep;
        (decimal? length, NativeTrainMovementLengthSource? lengthSource) =
            NativePhysicalOperatingEquipment.CaptureLength(definition, state, train.TrainId);
        BlockDesignations designations = BlockDesignations.For(definition);
        ImmutableArray<(NativeTrainMovementFacts, NativeRuleScope)>.Builder output = ImmutableArray.CreateBuilder<(NativeTrainMovementFacts, NativeRuleScope)>();
        void Add(Guid block, NativeTrainMovementBlockRelation relation)
        {
            if (block == Guid.Empty) return;
            // Observed speed is passed as null. A blank consist hash becomes null, and so does a
            // scale ratio below 1 or NaN, so the constructor's text and ratio rules pass. Other
            // text arguments go through unchanged and can still make the constructor throw.
            NativeTrainMovementFacts facts = new(phase, train.TrainId, train.ConsistId, block, relation,
                intentId, runtimeId, sessionId, controlGeneration, train.FormationGeneration, projected, provenance, null,
                designations.SpeedLimit(block).Mph, length, lengthSource, requestedStep, candidateStep,
                previousAcknowledgedSpeedStep, plan.LeadFacingForward,
                string.IsNullOrWhiteSpace(plan.ConsistHash) ? null : plan.ConsistHash,
                plan.ScaleRatio >= 1d ? (decimal)plan.ScaleRatio : null, profileGeneration, actorId, actorOrigin,
                sourceTenure, selectedRuleSourceDigest, reevaluationCause, currentBlockId: currentBlock);
            // The geography scope is used when geography exists and returns one. Otherwise a scope
            // is built from the organization, layout, date and this block.
            NativeRuleScope scope = geography?.ScopeFor(block, operatingDate) ??
                new NativeRuleScope(organizationId, definition.LayoutId, operatingDate, elementInstanceId: block);
            output.Add((facts, scope));
        }
        if (currentBlock is not null) Add(currentBlock.Value, NativeTrainMovementBlockRelation.Current);
        foreach (Guid block in remainders) Add(block, NativeTrainMovementBlockRelation.Occupied);
        return output.ToImmutable();
    }

    private static (decimal? Speed, NativeTrainMovementSpeedProvenance? Provenance) Projected(
        NativeManualSpeedPlan plan, NativeTrainMotionContext? motion)
    {
        // Every early exit returns both values as null, keeping the constructor's rule that speed
        // and provenance appear together.
        if (plan.Reason is not null || !plan.CanDispatch)
            return (null, null);
        NativeTrainMotionResolution motionResolution = NativeTrainMotion.Project(plan, motion, plan.Speeds);
        if (!motionResolution.Speed.IsResolved)
            return (null, null);
        // Only the three calibration sources map to a provenance. Any other resolved source gives
        // no speed at all.
        NativeTrainMovementSpeedProvenance? provenance = motionResolution.Speed.Source switch
        {
            SpeedResolutionSource.LinearFallback => NativeTrainMovementSpeedProvenance.LinearFallback,
            SpeedResolutionSource.StaticCalibration => NativeTrainMovementSpeedProvenance.StaticCalibration,
            SpeedResolutionSource.DynamicCalibration => NativeTrainMovementSpeedProvenance.DynamicCalibration,
            _ => null
        };
        if (provenance is null)
            return (null, null);
        double miles = plan.ScaleMilesPerHour(motionResolution.Speed);
        // An infinite, NaN or negative scaled speed yields no speed, so a NaN from
        // ScaleMilesPerHour gives (null, null).
        return double.IsFinite(miles) && miles >= 0d ? ((decimal)miles, provenance) : (null, null);
    }
}
