namespace RenvaTor.Runtime.Core;

/// <summary>
/// Raised when route evidence was taken at one dispatcher assignment revision and the issuer has
/// since moved on; the observer may take a fresh snapshot and try again.
/// </summary>
internal sealed class DispatcherAuthorityChangedException(
    InterlockingRouteRuntime owner,
    DispatcherAssignmentIssuer issuer,
    long observedRevision,
    long currentRevision)
    : InvalidOperationException(DispatcherAssignmentLease.ChangedReason)
{
    internal InterlockingRouteRuntime Owner { get; } = owner;
    internal DispatcherAssignmentIssuer Issuer { get; } = issuer;
    internal long ObservedRevision { get; } = observedRevision;
    internal long CurrentRevision { get; } = currentRevision;
}
