/*
 * Records carrying a physical operations outcome: a success flag, an optional snapshot and an
 * error message, where the snapshot combines control state, session, revision counters and
 * simulation operations.
 */
using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

public sealed record PhysicalOperationsResult(
    bool Success,
    PhysicalOperationsSnapshot? Operations,
    string ErrorMessage);

public sealed record PhysicalOperationsSnapshot(
    PhysicalControlSnapshot Control,
    Guid? OperatingSessionId,
    string Profile,
    string Status,
    long Revision,
    long SavedRevision,
    SimulationOperationsSnapshot Operations,
    string Reason)
{
    public long CompletedTick { get; init; }
    /// <summary>
    /// Starts as Empty rather than default, so callers can enumerate it even when no initializer
    /// sets it.
    /// </summary>
    public ImmutableArray<PhysicalGroundStaffing> GroundStaffing { get; init; } =
        ImmutableArray<PhysicalGroundStaffing>.Empty;
}
