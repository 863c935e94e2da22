using NorraTia.Domain.Enums.RenvaTor;
using NorraTia.RenvaTor.Contracts;

namespace NorraTia.App.Services;

/// <summary>
/// Confirmed is true only through Success. IsEmergencyStopNotConfirmed is true only through
/// NotConfirmed, which never carries a FunctionDispatch.
/// </summary>
public sealed record OpsRelayOutcome(
    bool Confirmed,
    string? FailureReason,
    bool IsEmergencyStopNotConfirmed,
    FunctionDispatchAggregate? FunctionDispatch = null)
{
    public static OpsRelayOutcome Success(FunctionDispatchAggregate? functionDispatch = null) =>
        new(true, null, false, functionDispatch);

    /// <summary>
    /// A refusal or other failure whose command may or may not have been
    /// delivered to the rails. Callers must check
    /// <see cref="IsEmergencyStopNotConfirmed"/> and must never present this
    /// as merely "not sent".
    /// </summary>
    public static OpsRelayOutcome Failure(string reason, FunctionDispatchAggregate? functionDispatch = null) =>
        new(false, reason, false, functionDispatch);

    /// <summary>
    /// Emergency Stop was sent but not confirmed.
    /// </summary>
    public static OpsRelayOutcome NotConfirmed(string reason) =>
        new(false, reason, true);
}

/// <summary>
/// Full session-relay surface used when the caller needs per-call errors and
/// the device-level access read model.
/// </summary>
public interface IOpsRelayConnection : IAsyncDisposable
{
    OpsConnectionState State { get; }

    event EventHandler<OpsConnectionState> StateChanged;
    event EventHandler<OpsSessionActivity> ActivityReceived;
    event EventHandler<OpsLayoutState> StateReceived;

    /// <summary>Last layout received for this session.</summary>
    OpsLayoutState LayoutState { get; }

    /// <summary>Device-level access — independent of the active session and its connection state.</summary>
    event EventHandler<OpsSessionAccess>? AccessChanged
    {
        // These default accessors discard subscribers, so an implementation that does not override
        // them never raises AccessChanged.
        add { }
        remove { }
    }

    /// <summary>
    /// Without an override, Access always reads Disconnected.
    /// </summary>
    OpsSessionAccess Access => OpsSessionAccess.Disconnected;

    /// <summary>Force an immediate access refresh.</summary>
    Task RequestAccessAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    Task<OpsSessionActionResult> ConnectAsync(
        Guid sessionId,
        AuthorityLevel authority,
        CancellationToken cancellationToken = default);

    Task DisconnectAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Failures come back as an outcome rather than an exception. Check IsEmergencyStopNotConfirmed
    /// before treating a failure as undelivered.
    /// </summary>
    Task<OpsRelayOutcome> InvokeRelayAsync(string method, object?[] args, CancellationToken cancellationToken = default);

    /// <summary>Ask the engine to publish an immediate full layout snapshot.</summary>
    Task RequestStateSnapshotAsync(CancellationToken cancellationToken = default);
}
