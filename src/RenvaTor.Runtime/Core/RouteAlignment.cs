namespace RenvaTor.Runtime.Core;

/// <summary>
/// One route's point alignment in progress: the interlocking that started it, the exact claim it
/// aligns for (compared by reference, so any change to the claim makes the alignment stale), the
/// powered-turnout batch it writes, the input epochs the route was cleared against, and the
/// movement version it was admitted under. Completion settles when the alignment's writes end.
/// </summary>
internal sealed class RouteAlignment
{
    public RouteAlignment(
        InterlockingRouteRuntime source,
        Guid routeId,
        Guid candidateId,
        RouteClaimState claim,
        PoweredTurnoutBatch batch,
        IReadOnlyList<KeyValuePair<SensorInputKey, Guid>> inputs,
        long movementVersion,
        bool completingHeld,
        DispatcherAssignmentLease? dispatcher,
        NativePhysicalRouteAdmission? operatingAdmission,
        Task completion,
        CancellationToken cancellation)
    {
        Source = source;
        RouteId = routeId;
        CandidateId = candidateId;
        Claim = claim;
        Batch = batch;
        Inputs = inputs;
        MovementVersion = movementVersion;
        CompletingHeld = completingHeld;
        Dispatcher = dispatcher;
        OperatingAdmission = operatingAdmission;
        Completion = completion;
        Cancellation = cancellation;
    }

    internal InterlockingRouteRuntime Source { get; }

    internal Guid RouteId { get; }

    internal Guid CandidateId { get; }

    internal RouteClaimState Claim { get; }

    internal PoweredTurnoutBatch Batch { get; }

    /// <summary>The sensor inputs and their epochs the route was found clear against.</summary>
    internal IReadOnlyList<KeyValuePair<SensorInputKey, Guid>> Inputs { get; }

    internal long MovementVersion { get; }

    /// <summary>True when the alignment completes a route already held pending manual points.</summary>
    internal bool CompletingHeld { get; }

    internal DispatcherAssignmentLease? Dispatcher { get; }

    internal NativePhysicalRouteAdmission? OperatingAdmission { get; }

    internal Task Completion { get; }

    internal CancellationToken Cancellation { get; }
}
