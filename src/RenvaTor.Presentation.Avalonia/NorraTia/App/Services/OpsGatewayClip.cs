/*
 * Defines the contract a realtime operations session must fulfil: it connects to a session at an
 * authority level, sends layout commands, and raises events for connection changes, activity and
 * layout-state snapshots. Optional capabilities have default bodies, so an implementation that
 * does not override them reports no radio, no access and a server-projected authority policy.
 * SessionEndTokens turns end-reason tokens into display sentences, and SessionEndResult carries
 * the outcome of ending a session through its Ok and Fail factories.
 */
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.Services;

/// <summary>Read/command boundary for a realtime operations session. Optional capabilities
/// default to unavailable.</summary>
public interface IOpsSessionRealtime : IAsyncDisposable
{
    OpsConnectionState State { get; }
    event EventHandler<OpsConnectionState>? StateChanged;

    event EventHandler<OpsSessionActivity>? ActivityReceived;

    event EventHandler<OpsLayoutState>? StateReceived;

    OpsLayoutState LayoutState { get; }

    Task<OpsSessionActionResult> ConnectAsync(Guid sessionId, AuthorityLevel authority, CancellationToken cancellationToken = default);
    Task<OpsSessionActionResult> LeaveAsync(CancellationToken cancellationToken = default);

    Task ThrowTurnoutAsync(Guid turnoutNodeId, TurnoutPosition position, CancellationToken cancellationToken = default);
    Task SetThrottleAsync(Guid trainId, int speed, Direction direction, CancellationToken cancellationToken = default);
    Task<OpsSessionActionResult> SetFunctionAsync(Guid trainId, int functionNumber, bool isOn, CancellationToken cancellationToken = default);
    Task AlignTurntableAsync(Guid turntableNodeId, int positionIndex, CancellationToken cancellationToken = default);

    Task EmergencyStopAsync(Guid? trainId, CancellationToken cancellationToken = default);

    Task RequestStateAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Default interface members like this one are reachable only through an IOpsSessionRealtime
    /// reference, not through the implementing class's own type, unless that class declares them.
    /// </summary>
    public OpsAuthorityCompositionPolicy AuthorityCompositionPolicy => OpsAuthorityCompositionPolicy.ServerProjected;

    /// <summary>Default fails closed with an unavailable turn, never a fabricated reply.</summary>
    public Task<DispatcherRadioTurn> SendTypedRadioTransmissionAsync(
        string trainSymbol,
        string transmission,
        CancellationToken cancellationToken = default)
        => Task.FromResult(DispatcherRadioTurn.Unavailable());
    /// <summary>
    /// The empty accessors discard every subscription, so handlers attached here never run unless
    /// an implementation overrides the event.
    /// </summary>
    public event EventHandler<OpsSessionAccess>? AccessChanged { add { } remove { } }
    /// <summary>
    /// Stays Disconnected by default, and RequestAccessAsync does nothing, so a default implementer
    /// never reports gaining access.
    /// </summary>
    public OpsSessionAccess Access => OpsSessionAccess.Disconnected;
    public Task RequestAccessAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
}

/// <summary>Session end reason tokens and their recorded sentences.</summary>
public static class SessionEndTokens
{
    /// <summary>
    /// Has no recorded sentence: RecordedSentence returns null for it, as it does for null and for
    /// any unknown token.
    /// </summary>
    public const string NotOffered = "session_end_not_offered";
    public const string EndedByHolder = "ended_by_holder";
    public const string EndedByOwnerOrAdmin = "ended_by_owner_or_admin";
    public const string EndedByLayoutOwner = "ended_by_layout_owner";
    /// <summary>
    /// Example: RecordedSentence("ended_by_holder") returns "Ended by the station holding it.",
    /// while RecordedSentence(null) returns null.
    /// </summary>
    public static string? RecordedSentence(string? token) => token switch
    {
        EndedByHolder => "Ended by the station holding it.",
        EndedByOwnerOrAdmin => "Ended by an organization Owner or Admin.",
        EndedByLayoutOwner => "Ended by the layout's owner.",
        _ => null
    };
}

/// <summary>Outcome of ending a session, including whether the host lease was revoked and
/// participants were notified.</summary>
public sealed record SessionEndResult(
    bool Success,
    string? Reason,
    string? Error,
    bool HostLeaseRevoked = false,
    bool ParticipantsNotified = false,
    Guid SessionId = default,
    Guid OpsSessionId = default)
{
    /// <summary>
    /// Always sets Error to null, and the session ids fall back to Guid.Empty when they are
    /// omitted.
    /// </summary>
    public static SessionEndResult Ok(
        string? reason,
        bool hostLeaseRevoked,
        bool participantsNotified,
        Guid sessionId = default,
        Guid opsSessionId = default) => new(true, reason, null, hostLeaseRevoked, participantsNotified, sessionId, opsSessionId);

    /// <summary>
    /// Leaves HostLeaseRevoked and ParticipantsNotified false and both ids Guid.Empty.
    /// </summary>
    public static SessionEndResult Fail(string? reason, string? error) => new(false, reason, error);
}
