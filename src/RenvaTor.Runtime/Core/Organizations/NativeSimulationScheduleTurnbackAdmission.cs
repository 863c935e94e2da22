/*
 * Bundles a turnback candidate with its owner, run, schedule, train and route ids.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// Record equality compares Routes by set reference, not by contents.
/// </summary>
internal sealed record NativeSimulationScheduleTurnbackAdmission(
    object Owner,
    Guid RunId,
    Guid ScheduleId,
    Guid TrainId,
    NativeSimulationScheduleTurnbackCandidate Candidate,
    ImmutableHashSet<Guid> Routes);
