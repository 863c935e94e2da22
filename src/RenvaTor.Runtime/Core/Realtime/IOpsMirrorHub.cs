namespace RenvaTor.Runtime.Core.Realtime;

/// <summary>
/// Everything the ops mirror needs from the realtime hub client (FULFILLMENT-CLOUD-OPS-MIRROR-DESIGN.md
/// Hub owner). The SignalR client (Microsoft.AspNetCore.SignalR.Client) never crosses this boundary: a
/// macOS suite project's own local AOT publish (the suite's required per-RID run, same constraint as the
/// precedent core slice - BUILD.md) can never bind "just" that one NuGet package's native client, and
/// the composition binds the FIRST non-zero connect REASON - not only a thrown exception - onto the
/// named unavailability itself, so a NuGet-synthesized client that resolves cleanly but never
/// handshakes still RECORDS that reason rather than going silent. Reasons: non-SignalR
/// fallback client, FULFILLMENT-LO2-ZERO-AUTHORITY-FIELD-BRINGUP-SLICE.md (live failure this contract
/// guards against: without the non-zero reason binding the byte above, the same
/// failure mode recurred despite an earlier pinned Control-layout fallback that was the wrong shape).
/// </summary>
internal interface IOpsMirrorHub : IAsyncDisposable
{
    /// <summary>
    /// The current connection state; StateChanged reports each transition.
    /// </summary>
    OpsHubConnectionState State { get; }

    /// <summary>
    /// Raised on every change to State.
    /// </summary>
    event Action<OpsHubConnectionState> StateChanged;

    /// <summary>A <c>SendCoreAsync</c> invocation whose method is one the cloud's own ops hub does not
    /// declare (reasons: FULFILLMENT-CLOUD-OPS-MIRROR-DESIGN.md &quot;non-mirrored&quot;) - surfaced for
    /// the presentation's own contract check rather than silently dropped.</summary>
    event Action<string> UnmirroredInvocation;

    /// <summary>Completes once a connection is established, including an already-connected no-op.</summary>
    Task EnsureConnectedAsync(CancellationToken cancellationToken = default);

    /// <summary>Fire-and-forget invoke; false when no connection is established (reasons:
    /// CONFIG-CC-SHADOW-CLOUD-02 "if no connection is up, returns false without throwing").</summary>
    Task<bool> InvokeAsync(string method, object[] arguments, CancellationToken cancellationToken = default);

    /// <summary>
    /// Result-carrying remote invocation keeping its own four named terminal outcomes distinguishable
    /// (FULFILLMENT-CLOUD-OPS-MIRROR-COMMAND-PATH-DESIGN.md "Command Results": completed / hub_error /
    /// timeout / invalid_request). <c>Completed.Result</c> is the decoded hub-method return value, or null
    /// for a void hub method; <c>Failed.Error</c> is the hub's own error payload, verbatim and
    /// untransformed.
    /// </summary>
    Task<OpsHubInvokeOutcome> InvokeWithResultAsync(
        string method, object[] arguments, CancellationToken cancellationToken = default);
}

/// <summary>
/// The hub methods the ops mirror knows by name.
/// </summary>
internal enum OpsMirrorCommand
{
    /// <summary>
    /// The member names match hub method names, so renaming a member changes which method the hub
    /// invokes.
    /// </summary>
    JoinOpsSession,
    LeaveOpsSession,
    LeaveHostedOpsSession,
    ClaimHostLease,
    ClaimHostLeaseV2,
    GetHostLeaseProtocolVersion,
    RegisterAsLayoutHost,
    RefreshOpsSessionAdmission,
    RequestStateSnapshot,
    PublishDispatchPlaneSnapshot,
    GetOpsSessionAccess,
    SendDispatcherRadioTransmission,
    HostNotifyThrowTurnout,
    HostNotifySetThrottle,
    HostNotifySetFunction,
    BindCrewThrottleAsCurrentHost,
    ReassignCrewAsCurrentHost,
    RelaySetThrottle,
    RelaySetFunction,
    RelayThrowTurnout,
    RelayAlignTurntable,
    RelayEmergencyStop,
    InvocationResult,
}
