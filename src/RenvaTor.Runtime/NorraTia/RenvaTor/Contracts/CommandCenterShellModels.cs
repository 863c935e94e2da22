/*
 * Enums for the command center's shell state and for a command's deadline basis, evidence,
 * lifecycle and deduplication, plus a record that sums up one function dispatch.
 * IsAuthoritativeComplete checks the record's counts and flags together, so a Complete outcome is
 * not enough on its own.
 */
namespace NorraTia.RenvaTor.Contracts;

public enum CommandCenterShellState
{
    NoLayout,
    NoRunningSession,
    SessionStarting,
    ActiveSimulation,
    ActivePhysical,
    Degraded,
    AmbiguousSession,
    SessionEnded
}

public enum CommandDeadlineBasis
{
    Admission,
    TurnoutAnswer,
    RouteTurnouts,
    ConnectionAcknowledgement
}

public enum CommandEvidenceKind
{
    Committed,
    HostAccepted,
    TurnoutPositionConfirmed,
    RouteLinedAndLocked
}

public enum CommandLifecycleState
{
    Requested,
    Pending,
    Confirmed,
    Refused,
    Failed,
    TimedOut
}

public enum CommandDeduplication
{
    SameRequestOnce,
    LatestWinsPerCab,
    NeverDeduplicated
}

public enum FunctionDispatchOutcome
{
    Refused = 0,
    Pending,
    Partial,
    Complete
}

public sealed record FunctionDispatchAggregate(
    FunctionDispatchOutcome Outcome,
    int AttemptedCount,
    int SynchronouslyDispatchedCount,
    int PendingCount,
    int TerminalConfirmedCount,
    int RefusedOrFailedCount,
    bool LatestRequest,
    string RoutingTarget,
    int? FunctionNumber,
    bool? RequestedOn)
{
    /// <summary>
    /// For example, Outcome Complete with LatestRequest true, Attempted 3, Confirmed 3, Pending 0
    /// and RefusedOrFailed 0 gives true; zero attempts gives false even when Outcome is Complete.
    /// </summary>
    public bool IsAuthoritativeComplete =>
        Outcome == FunctionDispatchOutcome.Complete &&
        LatestRequest &&
        PendingCount == 0 &&
        RefusedOrFailedCount == 0 &&
        AttemptedCount > 0 &&
        TerminalConfirmedCount == AttemptedCount;
}
