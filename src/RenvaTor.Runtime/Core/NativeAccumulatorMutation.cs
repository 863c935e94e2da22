/*
 * Describes one requested change to an accumulator as a kind, a target key and a decimal operand.
 * The factories pick the kind, and Reset always carries an operand of 0.
 */
namespace RenvaTor.Runtime.Core;

internal sealed class NativeAccumulatorMutation
{
    private NativeAccumulatorMutation(
        NativeAccumulatorMutationKind kind,
        NativeAccumulatorKey key,
        decimal operand)
    {
        ArgumentNullException.ThrowIfNull(key);
        // An enum variable can hold any integer through a cast, so this rejects values outside the
        // four named kinds.
        if (kind is not (NativeAccumulatorMutationKind.Set
                         or NativeAccumulatorMutationKind.Add
                         or NativeAccumulatorMutationKind.Subtract
                         or NativeAccumulatorMutationKind.Reset))
        {
            throw new ArgumentException("Accumulator mutation is invalid.", nameof(kind));
        }
        Kind = kind;
        Key = key;
        Operand = operand;
    }

    internal NativeAccumulatorMutationKind Kind { get; }
    internal NativeAccumulatorKey Key { get; }
    internal decimal Operand { get; }

    internal static NativeAccumulatorMutation Set(NativeAccumulatorKey key, decimal operand)
        => new(NativeAccumulatorMutationKind.Set, key, operand);

    internal static NativeAccumulatorMutation Add(NativeAccumulatorKey key, decimal operand)
        => new(NativeAccumulatorMutationKind.Add, key, operand);

    internal static NativeAccumulatorMutation Subtract(NativeAccumulatorKey key, decimal operand)
        => new(NativeAccumulatorMutationKind.Subtract, key, operand);

    internal static NativeAccumulatorMutation Reset(NativeAccumulatorKey key)
        => new(NativeAccumulatorMutationKind.Reset, key, 0m);
}
