/*
 * Names the four kinds of change an accumulator mutation can make.
 */
namespace RenvaTor.Runtime.Core;

internal enum NativeAccumulatorMutationKind
{
    Add,
    Reset,
    Set,
    Subtract,
}
