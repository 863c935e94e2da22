/*
 * Classifies an accumulator lookup; only Found lets a lookup keep its row and value.
 */
namespace RenvaTor.Runtime.Core;

internal enum NativeAccumulatorExpressionLookupKind
{
    Ambiguous,
    Found,
    Missing,
}
