using System;
using System.Collections.Generic;

namespace NorraTia.App.Services;

/// <summary>
/// Pure presentation policy for the preflight checklist surface. Kept free of
/// Avalonia and of any platform adapter so the decision logic is unit-testable without an
/// Avalonia headless harness.
///
/// * The startup gate probes automatically only on Museum posture — museum exhibits must
///   auto-present hardware state, while maintenance posture requests it explicitly.
/// * Any required-check failure stops the sequence; optional/advisory checks
///   surface as warnings without stopping it.
/// </summary>
public static class ChecklistGate
{
    /// <summary>True when the hardware/status probe should run automatically on launch.</summary>
    public static bool ShouldAutoPresent(KioskPosture posture) => posture == KioskPosture.Museum;

    /// <summary>
    /// True when flow can proceed: every required check has finished and none failed.
    /// Only a finished worst status of Failed stops the checklist; Warning (advisory)
    /// does not.
    /// </summary>
    public static bool CanProceed(PreflightStatus worstStatus, bool checksComplete) =>
        checksComplete && worstStatus != PreflightStatus.Failed;

    /// <summary>
    /// The most severe status across a set of per-check statuses, ordered
    /// Failed > Warning > Running > Pending > Passed. Empty input is Passed.
    /// </summary>
    public static PreflightStatus WorstOf(IEnumerable<PreflightStatus> statuses)
    {
        // A null sequence throws rather than being treated like empty input, which would yield
        // Passed.
        ArgumentNullException.ThrowIfNull(statuses);

        // Starting at Passed (rank 0) is what makes empty input return Passed; any higher-ranked
        // status replaces it.
        var worst = PreflightStatus.Passed;
        foreach (var status in statuses)
        {
            // Strict comparison keeps the current worst on ties. Statuses outside the five named
            // ones rank 0, so they never displace Passed.
            if (Severity(status) > Severity(worst))
            {
                worst = status;
            }
        }

        // The loop does not stop early at Failed, so the whole sequence is always enumerated.
        return worst;
    }

    /// <summary>
    /// This ranking decides what WorstOf returns. Example: Passed, Running, Warning rank 0, 2, 3,
    /// so Warning is returned. Any unlisted value falls to 0, the same rank as Passed.
    /// </summary>
    private static int Severity(PreflightStatus status) => status switch
    {
        PreflightStatus.Failed => 4,
        PreflightStatus.Warning => 3,
        PreflightStatus.Running => 2,
        PreflightStatus.Pending => 1,
        _ => 0,
    };
}

/// <summary>
/// Result of a single hardware write. On failure it carries an operator-facing Error.
/// </summary>
public sealed record HardwareWriteResult(bool Success, string? Error)
{
    /// <summary>Successful write.</summary>
    public static HardwareWriteResult Ok() => new(true, null);

    /// <summary>Failed write.</summary>
    public static HardwareWriteResult Fail(string error) => new(false, error);
}

/// <summary>
/// Result of a single live-connection-state read. Success means the Rows are
/// authoritative state keyed by connection id; Failure carries a Reason and an empty
/// Rows map so callers keep the last known overlay rather than blanking it.
/// </summary>
public sealed record HardwareConnectionRuntimeRead(
    bool Success,
    IReadOnlyDictionary<Guid, HardwareConnectionLiveState> Rows,
    string Message,
    string? Reason = null)
{
    /// <summary>Failed or absent read; Rows is always empty so callers keep the last known overlay.</summary>
    public static HardwareConnectionRuntimeRead Refused(string reason, string message) => new(
        Success: false,
        Rows: new Dictionary<Guid, HardwareConnectionLiveState>(),
        Message: message,
        Reason: reason);
}

/// <summary>
/// Live-state row for one hardware connection. State is one of the runtime vocabulary
/// values; Detail is the operator/developer-facing reason; IsLive is the run-state.
/// IsInFlight and TransportHeld let edit surfaces grey out mid-transition editing.
/// </summary>
public sealed record HardwareConnectionLiveState(
    Guid ConnectionId,
    string State,
    string Detail,
    bool IsLive,
    bool IsInFlight,
    bool TransportHeld);

/// <summary>
/// Outcome of a microNode snapshot read. Success carries the snapshot; Failure carries a
/// Reason so the caller can keep an existing snapshot rather than blanking the lights.
/// </summary>
public sealed record MicroNodeStatusRead(
    bool Success,
    global::RenvaTor.Runtime.Contracts.MicroNodes.MicroNodeHostSnapshot Snapshot,
    string Reason);
