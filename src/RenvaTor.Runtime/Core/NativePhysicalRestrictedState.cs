/*
 * Immutable snapshot of one train's encounter with a signal. Positional members fix identity,
 * revision, direction, stage and aspect, while init-only properties carry optional turnout,
 * designation, trigger and position data. Because it is a record, changes can only be made by a
 * `with` expression that yields a new copy.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

internal sealed record NativePhysicalRestrictedState(
    Guid TrainId,
    Guid SessionId,
    Guid EncounterId,
    long Revision,
    Guid SignalId,
    Guid IncomingEdgeId,
    Guid OutgoingEdgeId,
    bool Forward,
    string Stage,
    string Aspect,
    string AspectName,
    decimal? SignalMaximumSpeedMph,
    bool? SignalIsStop,
    bool? SignalIsAbsolute,
    bool? SignalHeld,
    string? SignalSystemCode,
    string? CatalogDigest,
    ImmutableArray<PhysicalRestrictedReportEvent> Reports)
{
    /// <summary>
    /// Defaults to an empty array rather than an uninitialised ImmutableArray, so callers can
    /// enumerate it without first checking IsDefault.
    /// </summary>
    public ImmutableArray<Guid> ReleasedRuleIds { get; init; } = ImmutableArray<Guid>.Empty;
    public ImmutableArray<NativeSignalTurnoutTraversal> TurnoutPath { get; init; } =
        ImmutableArray<NativeSignalTurnoutTraversal>.Empty;
    public bool TurnoutHeadExited { get; init; }
    public Guid? ProtectedBlockId { get; init; }
    public Guid? DesignatedRunId { get; init; }
    public int? DesignatedLegIndex { get; init; }
    public Guid? DesignatedEdgeId { get; init; }
    public double? DesignatedOffsetMm { get; init; }
    /// <summary>
    /// Falls back to this trigger when an initializer leaves it unset.
    /// </summary>
    public string TriggerType { get; init; } = "SignalAspectChanged";
    public string? ContextPhase { get; init; }
    public string? ContextJson { get; init; }
    public DateTimeOffset? PassedAtUtc { get; init; }
    public long? FormationRevision { get; init; }
    public Guid? PositionBlockId { get; init; }
    public Guid? PositionEntryEdgeId { get; init; }
    /// <summary>
    /// Unlike the other position members this is non-nullable, so an unset value reads as
    /// Guid.Empty.
    /// </summary>
    public Guid PositionEdgeId { get; init; }
    public double? PositionOffsetMm { get; init; }
    public bool? PositionForwardAlongEdge { get; init; }
}
