/*
 * Holds the result of a manual step request as an immutable record: the requested and allowed
 * step, the reason, speed data, optional distances, a stop flag and the path. Further details are
 * init-only properties, set in object initializers or `with` expressions.
 */
using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

internal sealed record NativePhysicalManualSafetyDecision(
    int RequestedStep,
    int AllowedStep,
    bool AllowedForward,
    string Reason,
    SpeedResolution Speed,
    double? ProjectedStoppingMm,
    double? AvailableDistanceMm,
    bool RequiresStop,
    ImmutableArray<NativePhysicalManualPathSegment> Path)
{
    internal NativeTurnoutSpeedDecision TurnoutSpeed { get; init; }
    internal NativePhysicalTurnoutSpeedAdmission TurnoutAdmission { get; init; }

    internal NativeCivilSpeedDecision CivilSpeed { get; init; }

    /// <summary>
    /// Defaults to an empty array, not a default ImmutableArray, so callers can enumerate it
    /// without an IsDefault check when nothing is assigned.
    /// </summary>
    internal ImmutableArray<NativePhysicalCivilScope> CivilScopes { get; init; } =
        ImmutableArray<NativePhysicalCivilScope>.Empty;

    internal ImmutableArray<NativePhysicalRestrictedAdmission> Restricted { get; init; } =
        ImmutableArray<NativePhysicalRestrictedAdmission>.Empty;
    /// <summary>
    /// The nullable values stay null unless an initializer sets them.
    /// </summary>
    internal Guid? CouplingCutId { get; init; }
    internal string BoundaryReason { get; init; }
    internal Guid? BoundaryNodeId { get; init; }
    internal double? CouplingDistanceMm { get; init; }
    internal Guid? CallOnSignalId { get; init; }
    internal NativePhysicalTrackPoint CouplingAllowanceEnd { get; init; }
    internal double? MarkerRoomSpeedMph { get; init; }
}
