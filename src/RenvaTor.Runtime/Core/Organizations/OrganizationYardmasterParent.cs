/*
 * An immutable value record that carries a job, a train, an assignment generation, a leg count and
 * optional stops.
 */
using System;
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// If Stops is omitted it stays a default ImmutableArray, so check IsDefault before reading its
/// Length or items.
/// </summary>
internal readonly record struct OrganizationYardmasterParent(
    Guid JobId,
    Guid TrainId,
    long AssignmentGeneration,
    int LegCount,
    ImmutableArray<SimulationConductorStop> Stops = default);
