/*
 * Defines immutable value-compared records for simulation reporting: restricted encounter
 * observations, route observations and restricted report settings. Route observations carry
 * optional signal and automation details as init-only properties that JSON serialization omits
 * when unset.
 */
namespace RenvaTor.Runtime.Contracts;

using System;
using System.Collections.Immutable;
using System.Text.Json.Serialization;

/// <summary>Restricted identity-bound operating encounter projection without secure locator data.</summary>
public sealed record SimulationRestrictedObservation(
    Guid EncounterId,
    long Generation,
    string TriggerType,
    Guid TargetId,
    string Phase,
    bool StopCompleted,
    double? VisibleDistanceMm,
    Guid? ReportingOperatorId,
    ImmutableArray<string> MissingObligations,
    ImmutableArray<string> Sources,
    string StopEvidenceKind = "none");

/// <summary>
/// Snapshot of one route's phase and assigned train; Reason defaults to null when not supplied.
/// </summary>
public sealed record SimulationRouteObservation(
    Guid RouteId,
    string Name,
    string Phase,
    Guid? TrainId,
    string? Reason = null)
{
    /// <summary>
    /// Null signal ids are dropped from serialized JSON, so readers must treat an absent property
    /// as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Guid? EntranceSignalId { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Guid? ExitSignalId { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Guid? AutomationRuleId { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? AutomationClaimKey { get; init; }
    /// <summary>
    /// WhenWritingDefault omits false, so these flags appear in output only when true.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool AutomationReleasePending { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool AutomationSuspended { get; init; }
}
/// <summary>Restricted report-only setting.</summary>
public sealed record SimulationRestrictedReport(
    Guid EncounterId,
    long Generation,
    Guid EdgeId,
    double OffsetMm,
    double? VisibleDistanceMm,
    bool Revoke = false,
    bool Scenario = false,
    bool? Forward = null);
