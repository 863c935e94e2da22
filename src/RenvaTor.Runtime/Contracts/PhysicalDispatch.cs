using System;
using System.Numerics;

namespace RenvaTor.Runtime.Contracts;

public sealed record PhysicalDispatchResult(
    bool Success,
    PhysicalDispatchSnapshot Dispatch,
    string? ErrorMessage)
{
    /// <summary>
    /// Quick-start report for this dispatch; null unless one was produced.
    /// </summary>
    public PhysicalQuickStartReport? QuickStart { get; init; }
}

/// <summary>
/// Counts of trains stopped and not stopped; NotStoppedReason may be null.
/// </summary>
public sealed record PhysicalQuickStartReport(
    int TrainsStopped,
    int TrainsNotStopped,
    string? NotStoppedReason);

/// <summary>
/// Physical-route identity for dispatch diagnostics.
/// </summary>
public sealed record PhysicalDispatchRoute(
    Guid RouteId,
    string Name,
    string Phase,
    Guid? TrainId,
    bool CanRequest,
    bool CanRelease,
    string Reason)
{
    /// <summary>
    /// Init-only, outside the positional constructor, so both signal ids stay null unless set in an
    /// object initializer.
    /// </summary>
    public Guid? EntranceSignalId { get; init; }
    public Guid? ExitSignalId { get; init; }
}
