/*
 * Holds one checked snapshot of a train's movement state against a single block and turns it into
 * the record that rule expressions evaluate. The constructor tests every argument in one combined
 * condition and throws InvalidDataException before any property is set, so any instance that
 * exists has passed all the rules. WorldSpeedMph and WorldSpeedProvenance choose observed or
 * projected speed by phase. ToContext uses them to fill train, block and command sub-records. The
 * private Valid helpers supply the range and text rules the constructor applies.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

internal sealed class NativeTrainMovementFacts
{
    internal const int SchemaVersion = 1;

    internal NativeTrainMovementEvaluationPhase Phase { get; }
    internal Guid TrainId { get; }
    internal Guid ConsistId { get; }
    internal Guid BlockId { get; }
    internal Guid? CurrentBlockId { get; }
    internal NativeTrainMovementBlockRelation BlockRelation { get; }
    internal Guid IntentId { get; }
    internal Guid RuntimeId { get; }
    internal Guid SessionId { get; }
    internal long ControlGeneration { get; }
    internal long FormationGeneration { get; }
    internal decimal? ProjectedSpeedMph { get; }
    internal NativeTrainMovementSpeedProvenance? ProjectedSpeedProvenance { get; }
    internal decimal? ObservedSpeedMph { get; }
    internal decimal? BlockSpeedLimitMph { get; }
    internal decimal? LengthMm { get; }
    internal NativeTrainMovementLengthSource? LengthSource { get; }
    internal int? RequestedSpeedStep { get; }
    internal int? CandidateSpeedStep { get; }
    internal int? PreviousAcknowledgedSpeedStep { get; }
    internal bool? LeadFacing { get; }
    internal string? ConsistHash { get; }
    internal decimal? ScaleRatio { get; }
    internal long? ProfileGeneration { get; }
    internal Guid? ActorId { get; }
    internal string? ActorOrigin { get; }
    internal string? SourceTenure { get; }
    internal string? SelectedRuleSourceDigest { get; }
    internal string? ReevaluationCause { get; }

    internal NativeTrainMovementFacts(NativeTrainMovementEvaluationPhase phase, Guid trainId,
        Guid consistId, Guid blockId, NativeTrainMovementBlockRelation blockRelation, Guid intentId,
        Guid runtimeId, Guid sessionId, long controlGeneration,
        long formationGeneration, decimal? projectedSpeedMph = null,
        NativeTrainMovementSpeedProvenance? projectedSpeedProvenance = null, decimal? observedSpeedMph = null,
        decimal? blockSpeedLimitMph = null, decimal? lengthMm = null, NativeTrainMovementLengthSource? lengthSource = null,
        int? requestedSpeedStep = null, int? candidateSpeedStep = null, int? previousAcknowledgedSpeedStep = null,
        bool? leadFacing = null, string? consistHash = null, decimal? scaleRatio = null,
        long? profileGeneration = null, Guid? actorId = null, string? actorOrigin = null,
        string? sourceTenure = null, string? selectedRuleSourceDigest = null,
        string? reevaluationCause = null, Guid? currentBlockId = null)
    {
        // Comparisons such as projectedSpeedMph < 0m are false when the value is null, so absent
        // optional values pass and only present ones are range-checked. Speed and its provenance
        // must be both present or both absent, and so must length and its source. A projection may
        // not carry ObservedPhysical provenance. A RetainedCommandProjection phase needs a
        // non-blank reevaluation cause, and every other phase must have none, so ObservedPhysical
        // with cause "retry" throws.
        bool invalid = !Enum.IsDefined(phase) || trainId == Guid.Empty || consistId == Guid.Empty || blockId == Guid.Empty
            || intentId == Guid.Empty || runtimeId == Guid.Empty || sessionId == Guid.Empty
            || actorId == Guid.Empty || currentBlockId == Guid.Empty
            || !Enum.IsDefined(blockRelation) || controlGeneration < 0 || formationGeneration < 0
            || profileGeneration is < 0 || projectedSpeedMph < 0m
            || observedSpeedMph < 0m || blockSpeedLimitMph < 0m
            || lengthMm is <= 0m
            || (projectedSpeedMph is null) != (projectedSpeedProvenance is null)
            || (projectedSpeedProvenance == NativeTrainMovementSpeedProvenance.ObservedPhysical)
            || (lengthMm is null) != (lengthSource is null)
            || !ValidStep(requestedSpeedStep) || !ValidStep(candidateSpeedStep)
            || !ValidStep(previousAcknowledgedSpeedStep) || scaleRatio < 1m
            || phase == NativeTrainMovementEvaluationPhase.RetainedCommandProjection
                && string.IsNullOrWhiteSpace(reevaluationCause)
            || phase != NativeTrainMovementEvaluationPhase.RetainedCommandProjection && reevaluationCause is not null
            || !ValidText(consistHash, maximum: 512) || !ValidText(actorOrigin) || !ValidText(sourceTenure)
            || !ValidText(reevaluationCause) || !ValidDigest(selectedRuleSourceDigest);
        // The message is a fixed code that names no field, so callers learn only that some rule
        // failed.
        if (invalid)
            throw new InvalidDataException("train_movement_facts_invalid");
        (Phase, TrainId, ConsistId, BlockId, CurrentBlockId, BlockRelation, IntentId, RuntimeId, SessionId) =
            (phase, trainId, consistId, blockId, currentBlockId, blockRelation, intentId, runtimeId, sessionId);
        (ControlGeneration, FormationGeneration, ProjectedSpeedMph, ProjectedSpeedProvenance, ObservedSpeedMph) =
            (controlGeneration, formationGeneration, projectedSpeedMph, projectedSpeedProvenance, observedSpeedMph);
        (BlockSpeedLimitMph, LengthMm, LengthSource, RequestedSpeedStep, CandidateSpeedStep) =
            (blockSpeedLimitMph, lengthMm, lengthSource, requestedSpeedStep, candidateSpeedStep);
        (PreviousAcknowledgedSpeedStep, LeadFacing, ConsistHash, ScaleRatio) =
            (previousAcknowledgedSpeedStep, leadFacing, consistHash, scaleRatio);
        (ProfileGeneration, ActorId, ActorOrigin, SourceTenure, SelectedRuleSourceDigest, ReevaluationCause) =
            (profileGeneration, actorId, actorOrigin, sourceTenure, selectedRuleSourceDigest, reevaluationCause);
    }

    /// <summary>
    /// The ObservedPhysical phase reads only the observed speed, and every other phase reads only
    /// the projected speed, so the other value is ignored even when it is set.
    /// </summary>
    internal decimal? WorldSpeedMph() => Phase switch
    {
        NativeTrainMovementEvaluationPhase.ObservedPhysical => ObservedSpeedMph, _ => ProjectedSpeedMph
    };

    /// <summary>
    /// ObservedPhysical provenance comes only from here, since the constructor rejects it as a
    /// projected provenance. An observed phase with no observed speed reports no provenance,
    /// matching WorldSpeedMph returning null.
    /// </summary>
    internal NativeTrainMovementSpeedProvenance? WorldSpeedProvenance() => Phase switch
    {
        NativeTrainMovementEvaluationPhase.ObservedPhysical when ObservedSpeedMph is not null
            => NativeTrainMovementSpeedProvenance.ObservedPhysical,
        NativeTrainMovementEvaluationPhase.ObservedPhysical => null,
        _ => ProjectedSpeedProvenance
    };

    /// <summary>
    /// Keys are added only for values that are present, so a rule finds a missing key rather than a
    /// null, and aliased keys share one value object.
    /// </summary>
    internal NativeRuleExpressionContext ToContext(DateTimeOffset operatingTimeUtc)
    {
        // Lookups ignore case, so "ID" finds "id". "length_mm" and "LengthMm" still differ by the
        // underscore and stay two keys.
        Dictionary<string, NativeRuleExpressionValue> train = new(StringComparer.OrdinalIgnoreCase)
        {
            ["id"] = NativeRuleExpressionValue.String(TrainId.ToString("D")),
            ["consistId"] = NativeRuleExpressionValue.String(ConsistId.ToString("D"))
        };
        if (WorldSpeedMph() is { } speed)
        {
            NativeRuleExpressionValue value = NativeRuleExpressionValue.Number(speed);
            train["speed"] = value;
            train["speed_mph"] = value;
        }
        if (LengthMm is { } length)
        {
            NativeRuleExpressionValue value = NativeRuleExpressionValue.Number(length);
            train["length_mm"] = value;
            train["LengthMm"] = value;
        }
        // An explicit current block wins. Without one, this fact's own BlockId is used when its
        // relation is Current; for an Occupied block no current-block key is written.
        if (CurrentBlockId is { } currentBlock)
        {
            NativeRuleExpressionValue value = NativeRuleExpressionValue.String(currentBlock.ToString("D"));
            train["currentBlock"] = value;
            train["current_block_id"] = value;
        }
        else if (BlockRelation == NativeTrainMovementBlockRelation.Current)
        {
            NativeRuleExpressionValue value = NativeRuleExpressionValue.String(BlockId.ToString("D"));
            train["currentBlock"] = value;
            train["current_block_id"] = value;
        }
        Dictionary<string, NativeRuleExpressionValue> block = new(StringComparer.OrdinalIgnoreCase)
        {
            ["id"] = NativeRuleExpressionValue.String(BlockId.ToString("D"))
        };
        if (BlockSpeedLimitMph is { } speedLimit)
            block["speedLimit"] = NativeRuleExpressionValue.Number(speedLimit);
        Dictionary<string, NativeRuleExpressionValue> command = new(StringComparer.OrdinalIgnoreCase)
        {
            ["phase"] = NativeRuleExpressionValue.String(Phase.ToString())
        };
        if (RequestedSpeedStep is { } requested)
            command["requestedSpeedStep"] = NativeRuleExpressionValue.Number(requested);
        if (CandidateSpeedStep is { } candidate)
            command["candidateSpeedStep"] = NativeRuleExpressionValue.Number(candidate);
        if (PreviousAcknowledgedSpeedStep is { } previous)
            command["previousAcknowledgedSpeedStep"] = NativeRuleExpressionValue.Number(previous);
        // Provenance follows the phase-chosen world speed, while the raw projected and observed
        // speeds below are written separately whatever the phase.
        if (WorldSpeedProvenance() is { } provenance)
            command["speedProvenance"] = NativeRuleExpressionValue.String(provenance.ToString());
        if (ProjectedSpeedMph is { } projected)
            command["projectedSpeedMph"] = NativeRuleExpressionValue.Number(projected);
        if (ObservedSpeedMph is { } observed)
            command["observedSpeedMph"] = NativeRuleExpressionValue.Number(observed);
        // The root record has exactly three fields, train, block and command, each holding one of
        // the dictionaries built above.
        NativeRuleExpressionValue record = NativeRuleExpressionValue.Record(
        [
            new KeyValuePair<string, NativeRuleExpressionValue>("train", NativeRuleExpressionValue.Record(train)),
            new KeyValuePair<string, NativeRuleExpressionValue>("block", NativeRuleExpressionValue.Record(block)),
            new KeyValuePair<string, NativeRuleExpressionValue>("command", NativeRuleExpressionValue.Record(command))
        ]);
        return NativeRuleExpressionContext.Create(record, operatingTimeUtc);
    }

    /// <summary>
    /// Accepts null or a step from 0 to 128 inclusive; `and` binds tighter than `or`, so the
    /// pattern reads null or (&gt;= 0 and &lt;= 128).
    /// </summary>
    private static bool ValidStep(int? step) => step is null or >= 0 and <= 128;

    /// <summary>
    /// Null passes. Otherwise the text must have 1 to maximum characters (128 by default, 512 for
    /// the consist hash), no leading or trailing whitespace and no control characters, so " east"
    /// and "a\tb" both fail.
    /// </summary>
    private static bool ValidText(string? value, int maximum = 128) => value is null || value.Length is > 0
        && value.Length <= maximum && value == value.Trim() && !value.Any(char.IsControl);

    /// <summary>
    /// Null passes. Otherwise the value must be exactly 64 lowercase hex characters, the hex width
    /// of a 32-byte value, so any uppercase letter fails.
    /// </summary>
    private static bool ValidDigest(string? value) => value is null || value.Length == 64 && value.All(char.IsAsciiHexDigitLower);
}
