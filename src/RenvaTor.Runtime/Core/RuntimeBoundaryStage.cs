/*
 * Four stages numbered 0 to 3 alphabetically, so Acquired is the default value.
 */
namespace RenvaTor.Runtime.Core;

public enum RuntimeBoundaryStage
{
    Acquired,
    Begin,
    End,
    Refused,
}
