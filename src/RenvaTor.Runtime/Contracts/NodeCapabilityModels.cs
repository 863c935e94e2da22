/*
 * Immutable records describe a node's capability probe outcome, a render benchmark report, the
 * receipt for a submitted report, and an organization acquisition result, each pairing a success
 * flag or reason with its data.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Scores, memory, latency and timestamps are nullable, so a failed or partial probe can still be
/// reported.
/// </summary>
public sealed record NodeCapabilitySnapshot(
    bool Success,
    string? ErrorMessage,
    Guid NodeId,
    string NodeName,
    string ConfigTier,
    string State,
    long Run,
    DateTimeOffset? StartedAtUtc,
    DateTimeOffset? CompletedAtUtc,
    double? CpuScore,
    double? GpuScore,
    int? MemoryMb,
    double? NetworkLatencyMs,
    bool HasHardware,
    ImmutableArray<NodeCapabilityProbeResult> Probes,
    ImmutableArray<NodeWorkloadPlacement> Workloads,
    bool AssignmentApplied,
    string AssignmentReason,
    NodeCapabilityReportState Report);

/// <summary>
/// FramesPerSecond may be null while Frames is always set.
/// </summary>
public sealed record NodeRenderReport(
    double? FramesPerSecond,
    int Frames,
    string Backend,
    string Reason);

public sealed record NodeCapabilityReceipt(
    bool Accepted,
    long Run,
    string Reason);

/// <summary>
/// ErrorMessage defaults to null, so successful results can omit it.
/// </summary>
public sealed record OrganizationAcquisitionResult(
    bool Success,
    UserAccountSnapshot Account,
    OrganizationAcquisitionSnapshot Acquisition,
    string? ErrorMessage = null);
