/*
 * What is wrong with a flagman trigger, if anything: none, unresolved, disabled or ambiguous.
 */
namespace RenvaTor.Runtime.Core;

internal enum FlagmanTriggerProblem
{
    None = 0,
    Unresolved = 1,
    Disabled = 2,
    Ambiguous = 3,
}
