using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.App.Services;

/// <summary>User-visible consequence of a reported switch attestation.</summary>
public sealed record SwitchAttestResult(bool Accepted, string Reason, Guid? MatchedRequestId)
{
    public static SwitchAttestResult NotAccepted(string reason) => new(false, reason, null);
}

/// <summary>
/// One switch-request event returned by the pull path. Equality is value equality.
/// </summary>
public sealed record SwitchRequestItem(
    Guid RequestId,
    string NodeGuid,
    string TargetPosition,
    string State,
    string RequestedByRole,
    string? RouteId,
    DateTimeOffset? ExpiresAt)
{
    /// <summary>The host's own lifecycle tokens; shared here so the pull path and its consumer never hand-copy the strings.</summary>
    public const string PendingState = "pending";
    public const string TimedOutState = "timed_out";

    public bool IsPending => string.Equals(State, PendingState, StringComparison.OrdinalIgnoreCase);
    public bool IsTimedOut => string.Equals(State, TimedOutState, StringComparison.OrdinalIgnoreCase);
    public bool IsBoardActionable => IsPending || IsTimedOut;
}

public sealed class UnavailableSwitchAttestationClient : ISwitchAttestationClient
{
    public static UnavailableSwitchAttestationClient Instance { get; } = new();

    public Task<SwitchAttestResult> AttestAsync(string nodeGuid, string position, Guid? requestId, string roleCode, bool secondPair = false, CancellationToken ct = default)
        => Task.FromResult(SwitchAttestResult.NotAccepted("switch_attestation_unavailable"));

    public Task<IReadOnlyList<SwitchRequestItem>> GetSwitchRequestsAsync(CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<SwitchRequestItem>>(Array.Empty<SwitchRequestItem>());
}
