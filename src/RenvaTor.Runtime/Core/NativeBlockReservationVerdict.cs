/*
 * Describes the outcome of a block-reservation gate (the gate, whether it admitted, a reason, an
 * optional TcMessage number and whether it can be bypassed) and the facts that gate observed. A
 * gate evaluator fills the facts through init-only properties, then ToContext nests them into a
 * rule-expression record under four keys: reservation, block, blocks and train. Nullable facts
 * left unset project as Null rather than false, so rules can tell an unknown fact from a negative
 * one.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// A block-reservation non-admission gate's native verdict, projected from its
/// own fact topology (every decline is a predicate over fresh runtime reservation/block/train
/// state).
/// </summary>
internal sealed record BlockReservationVerdict(
    string Gate,
    bool Admitted,
    string Reason,
    int? TcMessage,
    bool Bypassable);

/// <summary>
/// The truthful fresh state a governed block-reservation gate evaluator observed,
/// projected into the native block/reservation/train context by <c>ToContext()</c>.
/// </summary>
internal sealed record BlockReservationFacts
{
    internal bool Bypass { get; init; }

    internal bool? RequiresDecoder { get; init; }

    internal bool HeldByRequestingTrain { get; init; }

    internal bool OccupiedByRequestingTrain { get; init; }

    internal bool OccupiedByOtherTrain { get; init; }

    internal bool? StreetMismatch { get; init; }

    internal bool? TrainAdmitted { get; init; }

    internal bool DarkHeldByOtherTrain { get; init; }

    internal bool HeldByOtherTrain { get; init; }

    internal bool ClaimedByOtherRoute { get; init; }

    /// <summary>
    /// This is the only fact projected under "blocks" (plural), not "block", so rules must address
    /// it as blocks.allLocked.
    /// </summary>
    internal bool? AllLocked { get; init; }

    internal bool? Decommissioned { get; init; }

    internal bool? EntryLocked { get; init; }

    internal bool? EntryLockedByOther { get; init; }

    /// <summary>
    /// A null Condition projects as Null; any other string, including an empty one, projects as a
    /// string value.
    /// </summary>
    internal string? Condition { get; init; }

    internal bool? DecoderAvailable { get; init; }

    /// <summary>
    /// The key names here are the paths rule expressions read, so renaming a key or moving a fact
    /// to another group changes which fact a rule sees. For example, Bypass appears as
    /// reservation.bypass and DecoderAvailable as train.decoderAvailable.
    /// </summary>
    internal NativeRuleExpressionContext ToContext() =>
        NativeRuleExpressionContext.Create(
            NativeRuleExpressionValue.Record(
            [
                new("reservation", NativeRuleExpressionValue.Record(
                [
                    new("bypass", ToValue(Bypass)),
                    new("requiresDecoder", ToValue(RequiresDecoder)),
                ])),
                new("block", NativeRuleExpressionValue.Record(
                [
                    new("heldByRequestingTrain", ToValue(HeldByRequestingTrain)),
                    new("occupiedByRequestingTrain", ToValue(OccupiedByRequestingTrain)),
                    new("occupiedByOtherTrain", ToValue(OccupiedByOtherTrain)),
                    new("streetMismatch", ToValue(StreetMismatch)),
                    new("trainAdmitted", ToValue(TrainAdmitted)),
                    new("darkHeldByOtherTrain", ToValue(DarkHeldByOtherTrain)),
                    new("heldByOtherTrain", ToValue(HeldByOtherTrain)),
                    new("claimedByOtherRoute", ToValue(ClaimedByOtherRoute)),
                    new("decommissioned", ToValue(Decommissioned)),
                    new("entryLocked", ToValue(EntryLocked)),
                    new("entryLockedByOther", ToValue(EntryLockedByOther)),
                    new("condition", Condition is null
                        ? NativeRuleExpressionValue.Null
                        : NativeRuleExpressionValue.String(Condition)),
                ])),
                new("blocks", NativeRuleExpressionValue.Record(
                [
                    new("allLocked", ToValue(AllLocked)),
                ])),
                new("train", NativeRuleExpressionValue.Record(
                [
                    new("decoderAvailable", ToValue(DecoderAvailable)),
                ])),
            ]));

    /// <summary>
    /// Non-nullable facts pass through the implicit bool-to-bool? conversion, so they always become
    /// a Boolean value. Only an unset nullable fact becomes Null.
    /// </summary>
    internal static NativeRuleExpressionValue ToValue(bool? value) =>
        value is { } truthValue
            ? NativeRuleExpressionValue.Boolean(truthValue)
            : NativeRuleExpressionValue.Null;
}
