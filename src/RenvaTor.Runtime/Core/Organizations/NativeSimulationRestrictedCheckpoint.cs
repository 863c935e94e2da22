/*
 * Holds one checkpoint as an immutable positional record that System.Text.Json builds through its
 * constructor. Every parameter after RuleIds defaults to null or zero, so callers and JSON input
 * may leave it out.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// Deserialization throws on any JSON property that matches no member, instead of silently dropping
/// it.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeSimulationRestrictedCheckpoint(
    Guid EncounterId,
    long Generation,
    string TriggerType,
    Guid TargetId,
    Guid? OutgoingEdgeId,
    bool Forward,
    bool Passed,
    bool HistoricalStopCompleted,
    long FormationRevision,
    string? SourceDigest,
    NativeSimulationGoverningSignalSpeed Signal,
    System.Collections.Immutable.ImmutableArray<Guid> RuleIds,
    int? RequestedStep = null,
    Guid? DesignatedTargetId = null,
    long ObservedTick = 0,
    long? StoppedTick = null,
    long? PassedTick = null,
    long CapturedTick = 0,
    bool? TurnoutFeedbackConfirmed = null,
    long? TurnoutObservationRevision = null,
    Guid? PreparedStopSignalNodeId = null,
    Guid? PreparedStopOutgoingEdgeId = null);
