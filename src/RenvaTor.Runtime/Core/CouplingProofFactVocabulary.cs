/*
 * Defines the fact keys for coupling proofs and the two allowed proof kinds. It maps each fact to
 * its value kind and IsTotal flag, found by exact key.
 */
using System.Collections.Frozen;

namespace RenvaTor.Runtime.Core;

public static class CouplingProofFactVocabulary
{
    public const string ProofKind = "proof.kind";
    public const string TrainId = "train.id";
    public const string TrainCarCount = "train.carCount";
    public const string TrainLocomotiveCount = "train.locomotiveCount";
    public const string TrainLengthMm = "train.lengthMm";
    public const string Couple = "couple";
    public const string Uncouple = "uncouple";

    public enum Kind { Text, Number, Boolean }

    /// <summary>
    /// Couple and Uncouple are values of the proof.kind fact, not keys of Facts.
    /// </summary>
    public static IReadOnlyList<string> ProofKinds { get; } =
        [Couple, Uncouple];

    /// <summary>
    /// Car count and length in millimetres are flagged IsTotal; locomotive count is numeric but not
    /// flagged.
    /// </summary>
    public static FrozenDictionary<string, (Kind Kind, bool IsTotal)> Facts { get; } =
        new Dictionary<string, (Kind Kind, bool IsTotal)>(StringComparer.Ordinal)
        {
            [ProofKind] = (Kind.Text, false),
            [TrainId] = (Kind.Text, false),
            [TrainCarCount] = (Kind.Number, true),
            [TrainLocomotiveCount] = (Kind.Number, false),
            [TrainLengthMm] = (Kind.Number, true)
        }.ToFrozenDictionary(StringComparer.Ordinal);
}
