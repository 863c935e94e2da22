/*
 * Immutable records carry hardware learn session data: a start request with session id, mode,
 * duration and filters, a snapshot of session state and candidates, and timestamped activity
 * entries that format themselves as text lines.
 */
namespace NorraTia.App.Services;

public sealed record HardwareLearnSnapshot(
    bool Available,
    bool Active,
    Guid? LearnSessionId,
    string Mode,
    int DurationSeconds,
    DateTimeOffset? StartedAt,
    DateTimeOffset? ExpiresAt,
    string? EndReason,
    string? Error,
    IReadOnlyList<Guid> ConnectionFilter,
    IReadOnlyList<string> KindFilter,
    IReadOnlyList<string> SupportedKinds,
    IReadOnlyList<string> UnsupportedKinds,
    IReadOnlyList<HardwareLearnCandidate> Candidates,
    string? LimitReason = null,
    IReadOnlyList<HardwareLearnActivityEntry>? Activity = null,
    int EventCount = 0,
    int ElapsedSeconds = 0)
{
    /// <summary>
    /// Activity defaults to null, so this gives callers an empty list to iterate instead of null.
    /// </summary>
    public IReadOnlyList<HardwareLearnActivityEntry> ActivityLines =>
        Activity ?? Array.Empty<HardwareLearnActivityEntry>();

    /// <summary>
    /// Only Error carries information here; the optional trailing members keep their defaults, so
    /// LimitReason and Activity stay null and both counts stay zero.
    /// </summary>
    public static HardwareLearnSnapshot Unavailable(string error) =>
        new(
            Available: false,
            Active: false,
            LearnSessionId: null,
            Mode: "passive",
            DurationSeconds: 0,
            StartedAt: null,
            ExpiresAt: null,
            EndReason: null,
            Error: error,
            ConnectionFilter: Array.Empty<Guid>(),
            KindFilter: Array.Empty<string>(),
            SupportedKinds: Array.Empty<string>(),
            UnsupportedKinds: Array.Empty<string>(),
            Candidates: Array.Empty<HardwareLearnCandidate>());
}

public sealed record HardwareLearnActivityEntry(
    long Sequence,
    DateTimeOffset At,
    Guid ConnectionId,
    string ProtocolId,
    string Kind,
    string ProtocolAddress,
    string Evidence)
{
    /// <summary>
    /// At is written in 24-hour time at its own offset, with two spaces before ProtocolId and
    /// before Evidence, e.g. "09:05:30  p k a  e".
    /// </summary>
    public string Text => $"{At:HH:mm:ss}  {ProtocolId} {Kind} {ProtocolAddress}  {Evidence}";
}

public sealed record HardwareLearnStartRequest(
    Guid LearnSessionId,
    string Mode,
    int DurationSeconds,
    IReadOnlyList<Guid> ConnectionIds,
    IReadOnlyList<string> KindFilters);
