/*
 * Four counter operations: increment, decrement, reset or set.
 */
namespace RenvaTor.Runtime.Core;

internal enum CounterOperation
{
    Increment = 0,
    Decrement = 1,
    Reset = 2,
    Set = 3,
}
