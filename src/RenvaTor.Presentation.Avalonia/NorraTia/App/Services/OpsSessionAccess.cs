/*
 * Immutable records describe one session: its admission state, role, per-action permissions and
 * assigned trains, plus timestamped activity entries; Disconnected supplies the value for when no
 * session exists.
 */
namespace NorraTia.App.Services;

public sealed record OpsSessionActivity(string Kind, string Message, DateTimeOffset TimestampUtc);

public sealed record OpsAssignedTrain(Guid TrainId, string DisplayName);

/// Who this session is and what it is allowed to do.
public sealed record OpsSessionAccess(
    Guid SessionId,
    int AdmissionGeneration,
    bool IsAdmitted,
    string? RoleCode,
    bool CanSetThrottle,
    bool CanSetFunction,
    bool CanThrowTurnout,
    bool CanAlignTurntable,
    bool CanControlSignals,
    bool CanEmergencyStop,
    IReadOnlyList<OpsAssignedTrain> AssignedTrains)
{
    /// <summary>
    /// One shared instance: empty session id, generation 0, not admitted, no role, every permission
    /// false and no trains.
    /// </summary>
    public static OpsSessionAccess Disconnected { get; } =
        new(Guid.Empty, 0, false, null, false, false, false, false, false, false, Array.Empty<OpsAssignedTrain>());
}
