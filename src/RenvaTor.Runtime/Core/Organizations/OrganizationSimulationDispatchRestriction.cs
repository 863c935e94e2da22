/*
 * Immutable value carrying a stop flag, optional mph cap, reason, and flags defaulting to an
 * independent hold with a route present.
 */
using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record OrganizationSimulationDispatchRestriction(
    bool Stop,
    int? MaximumSpeedMph,
    string Reason,
    NativeSimulationGoverningSignalSpeed? GoverningSpeed = null,
    bool IndependentHold = true,
    bool RouteMissing = false)
{
    /// <summary>
    /// Starts as an empty array, not a default one, so it can be enumerated without being set.
    /// </summary>
    internal ImmutableArray<Guid> CallOnBlocks { get; init; } = [];
}
