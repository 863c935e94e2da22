/*
 * Names the facts that reservation rules may read and, in Facts, lists for each name the value
 * kinds an expression may get for it. Each key of Facts is one of this class's constants; Holds,
 * Fails and Unknown are the three constants left out.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using ExpressionValueKind = RenvaTor.Runtime.Core.NativeRuleExpressionValueKind;

namespace RenvaTor.Runtime.Core;

internal static class BlockReservationFactVocabulary
{
    internal const string Bypass = "reservation.bypass";
    internal const string RequiresDecoder = "reservation.requiresDecoder";
    internal const string HeldByRequestingTrain = "block.heldByRequestingTrain";
    internal const string OccupiedByRequestingTrain = "block.occupiedByRequestingTrain";
    internal const string OccupiedByOtherTrain = "block.occupiedByOtherTrain";
    internal const string StreetMismatch = "block.streetMismatch";
    internal const string TrainAdmitted = "block.trainAdmitted";
    internal const string DarkHeldByOtherTrain = "block.darkHeldByOtherTrain";
    internal const string HeldByOtherTrain = "block.heldByOtherTrain";
    internal const string ClaimedByOtherRoute = "block.claimedByOtherRoute";
    /// <summary>
    /// Uses the plural prefix "blocks." rather than "block.", so a lookup spelled "block.allLocked"
    /// finds no entry.
    /// </summary>
    internal const string AllLocked = "blocks.allLocked";
    internal const string Decommissioned = "block.decommissioned";
    internal const string EntryLocked = "block.entryLocked";
    internal const string EntryLockedByOther = "block.entryLockedByOther";
    internal const string Condition = "block.condition";
    internal const string DecoderAvailable = "train.decoderAvailable";
    /// <summary>
    /// These three strings are not keys of Facts, so looking them up there finds nothing.
    /// </summary>
    internal const string Holds = "holds";
    internal const string Fails = "fails";
    internal const string Unknown = "unknown";

    /// <summary>
    /// Lookups are ordinal, so case and spelling must match exactly, and the dictionary is built
    /// once and frozen, so no entry can be added later. Seven facts accept only Boolean, Condition
    /// accepts String or Null, and the other eight accept Boolean or Null, so those may carry a
    /// null value.
    /// </summary>
    internal static FrozenDictionary<string, ExpressionValueKind[]> Facts { get; } =
        new Dictionary<string, ExpressionValueKind[]>(StringComparer.Ordinal)
        {
            [Bypass] = [ExpressionValueKind.Boolean],
            [RequiresDecoder] = [ExpressionValueKind.Boolean, ExpressionValueKind.Null],
            [HeldByRequestingTrain] = [ExpressionValueKind.Boolean],
            [OccupiedByRequestingTrain] = [ExpressionValueKind.Boolean],
            [OccupiedByOtherTrain] = [ExpressionValueKind.Boolean],
            [StreetMismatch] = [ExpressionValueKind.Boolean, ExpressionValueKind.Null],
            [TrainAdmitted] = [ExpressionValueKind.Boolean, ExpressionValueKind.Null],
            [DarkHeldByOtherTrain] = [ExpressionValueKind.Boolean],
            [HeldByOtherTrain] = [ExpressionValueKind.Boolean],
            [ClaimedByOtherRoute] = [ExpressionValueKind.Boolean],
            [AllLocked] = [ExpressionValueKind.Boolean, ExpressionValueKind.Null],
            [Decommissioned] = [ExpressionValueKind.Boolean, ExpressionValueKind.Null],
            [EntryLocked] = [ExpressionValueKind.Boolean, ExpressionValueKind.Null],
            [EntryLockedByOther] = [ExpressionValueKind.Boolean, ExpressionValueKind.Null],
            [Condition] = [ExpressionValueKind.String, ExpressionValueKind.Null],
            [DecoderAvailable] = [ExpressionValueKind.Boolean, ExpressionValueKind.Null],
        }.ToFrozenDictionary(StringComparer.Ordinal);
}
