/*
 * Three session activity kinds; with no explicit values, RouteLocked is zero and the default.
 */
namespace RenvaTor.Runtime.Core;

public enum SessionActivityKind
{
    RouteLocked,
    TrainStarted,
    TurnoutWriteAccepted,
}
