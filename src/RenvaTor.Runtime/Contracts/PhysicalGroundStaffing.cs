using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>One exact read-only Core selection of schedule-free bounded-locality crew for a persisted shared-ground job.</summary>
public sealed record PhysicalGroundStaffing(
    Guid GroundJobId,
    ImmutableArray<SimulationDispatcherCandidate> Candidates,
    PhysicalGroundCoordinator Assignment,
    string Reason);
