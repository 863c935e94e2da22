/*
 * Immutable records hold saved runtime state: consist units, control lamps, counters, flagman
 * timers and device reset failures. A read result carries either a saved layout record with its
 * generation or a refusal reason.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record SavedConsistUnit(
    Guid LocoId,
    int RealDccAddress,
    Guid ConnectionId,
    bool FacingForward,
    int Position,
    bool IsDpu,
    bool WithoutConnection);

internal sealed record SavedControlState(string ControlId, bool IsOn)
{
    /// <summary>
    /// Defaults to an empty string, so a control state built without a lamp still has a non-null
    /// value.
    /// </summary>
    internal string Lamp { get; init; } = "";
}

internal sealed record SavedCounterState(string CounterId, int Value);

internal sealed record SavedDeviceResetFailure(
    string DeviceId, string DeviceKind, Guid ConnectionId, int Address, string Reason);

internal sealed record SavedFlagmanState(
    string FlagmanId,
    bool IsOn,
    int OnElapsedMs,
    bool TriggerHeld,
    bool ManualResetRequested);

internal sealed record SavedLayoutStateRead
{
    /// <summary>
    /// Private, so instances come only from Read or Refused, which keeps the success fields and
    /// Reason apart.
    /// </summary>
    private SavedLayoutStateRead(
        bool succeeded,
        SavedLayoutStateRecord? record,
        AutomationCheckpointLineage? automationLineage,
        long? generation,
        string? reason)
    {
        ReadSucceeded = succeeded;
        Record = record;
        AutomationLineage = automationLineage;
        Generation = generation;
        Reason = reason;
    }

    internal bool ReadSucceeded { get; }

    internal SavedLayoutStateRecord? Record { get; }

    internal AutomationCheckpointLineage? AutomationLineage { get; }

    internal long? Generation { get; }

    internal string? Reason { get; }

    /// <summary>
    /// A failed read cannot rule a checkpoint out, so it counts as possibly existing; a successful
    /// read counts only if it returned a record.
    /// </summary>
    internal bool CheckpointMayExist => !ReadSucceeded || Record is not null;

    internal static SavedLayoutStateRead Read(
        SavedLayoutStateRecord record,
        long generation,
        AutomationCheckpointLineage? automationLineage = null) =>
        new(true, record, automationLineage, generation, null);

    /// <summary>
    /// Record, lineage and generation stay null.
    /// </summary>
    internal static SavedLayoutStateRead Refused(string reason) =>
        new(false, null, null, null, reason);
}
