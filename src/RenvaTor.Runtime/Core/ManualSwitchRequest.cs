/*
 * Immutable request to move one turnout to a target position, carrying who directed it, a creation
 * timestamp, a time-to-live and its state.
 */
using System;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

internal sealed record ManualSwitchRequest(
    Guid RequestId,
    TurnoutIdentity TurnoutId,
    TurnoutPosition TargetPosition,
    Guid? RouteId,
    string DirectedBy,
    long CreatedTimestamp,
    TimeSpan TimeToLive,
    ManualSwitchRequestState State)
{
    /// <summary>
    /// These four init-only properties match ManualSwitchActor's by name and type.
    /// </summary>
    internal DispatcherAssignmentLease Dispatcher { get; init; }
    internal Guid? AutomationRuleId { get; init; }
    internal string AutomationClaimKey { get; init; }
    internal string SourceKind { get; init; }
}
